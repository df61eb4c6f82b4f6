/*
 * Registers a repeating time-triggered background task under its class name. When it runs, it
 * holds a deferral and starts a one-second periodic timer. Each tick raises the instance's
 * Progress by 10 and writes a status string to the static Message. Once Progress reaches 100, the
 * timer stops, Message reports the outcome and the deferral is completed, which lets the system
 * end the task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Windows.ApplicationModel.Background;
using Windows.System.Threading;

namespace ThunderboltControlApp.BackgroundTasks
{
    public sealed class MyBackgroundTask : BackgroundTask
    {
        volatile bool _cancelRequested = false;
        IBackgroundTaskInstance _taskInstance = null;
        BackgroundTaskDeferral _deferral = null;

        public static string Message { get; set; }

        public sealed override void Register()
        {
            var taskName = GetType().Name;

            // AllTasks lists existing registrations, so checking by Name keeps repeated Register
            // calls from adding a second registration.
            var taskRegistered = BackgroundTaskRegistration.AllTasks.Any(t => t.Value.Name == taskName);

            if (!taskRegistered)
            {
                var builder = new BackgroundTaskBuilder();
                builder.Name = taskName;
                // The trigger fires every 15 minutes rather than once, and the UserPresent
                // condition holds a run back until a user is present.
                builder.SetTrigger(new TimeTrigger(15, false));
                builder.AddCondition(new SystemCondition(SystemConditionType.UserPresent));
                builder.Register();
            }
        }

        public sealed override Task RunAsyncInternal(IBackgroundTaskInstance taskInstance)
        {
            if (taskInstance == null)
            {
                // With no instance, no deferral is taken and no timer is started.
                return null;
            }

            // The deferral keeps the task alive after this method returns. Only the timer callback
            // releases it.
            _deferral = taskInstance.GetDeferral();

            return Task.Run(() =>
            {
                _taskInstance = taskInstance;
                _ = ThreadPoolTimer.CreatePeriodicTimer(SampleTimerCallback, TimeSpan.FromSeconds(1));
            });
        }
        public sealed override void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            return;
        }

        private void SampleTimerCallback(ThreadPoolTimer timer)
        {
            // Starting from Progress 0, ticks one to ten raise it to 100. The eleventh tick fails
            // the check, cancels the timer and completes the deferral.
            if ((_cancelRequested == false) && (_taskInstance.Progress < 100))
            {
                _taskInstance.Progress += 10;
                Message = string.Format("Background Task {0} running", _taskInstance.Task.Name);
            }
            else
            {
                timer.Cancel();

                if (_cancelRequested)
                {
                    Message = string.Format("Background Task {0} canceled", _taskInstance.Task.Name);
                }
                else
                {
                    Message = string.Format("Background Task {0} finished", _taskInstance.Task.Name);
                }

                _deferral?.Complete();
            }
        }
    }
}
