/*
 * Base for background tasks that are selected by name. Match compares a name with the concrete
 * class name. RunAsync attaches the instance's Canceled event to OnCanceled and then hands control
 * to the subclass's RunAsyncInternal.
 */
using Windows.ApplicationModel.Background;
using System.Threading.Tasks;

namespace ThunderboltControlApp.BackgroundTasks
{
    public abstract class BackgroundTask
    {
        public bool Match(string name)
        {
            // The runtime type's simple name is used, so a task is matched only when its
            // registration carries exactly its class name.
            return name == GetType().Name;
        }
        public abstract void Register();
        public Task RunAsync(IBackgroundTaskInstance taskInstance)
        {
            // Subscribing before the work starts means a cancellation raised during
            // RunAsyncInternal still reaches OnCanceled.
            SubscribeToEvents(taskInstance);
            return RunAsyncInternal(taskInstance);
        }
        public void SubscribeToEvents(IBackgroundTaskInstance taskInstance)
        {
            taskInstance.Canceled += OnCanceled;
        }

        public abstract Task RunAsyncInternal(IBackgroundTaskInstance taskInstance);
        public abstract void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);
    }
}
