// Part of the Windows Runtime stand-in's host: the instance of a background task that Windows
// (a test) runs by activating the app in the background with it (Host.ActivateInBackgroundAsync).
// Completion completes when the task is done: after OnBackgroundActivated returned and every
// deferral taken from GetDeferral was completed. Cancel raises Canceled, as Windows does when it
// cancels a task.
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;

namespace Windows.StandIn
{
    public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        private readonly DeferralTracker _deferrals = new DeferralTracker();

        /// <param name="task">The registration the task runs for (BackgroundTaskRegistration.AllTasks), if any.</param>
        /// <param name="triggerDetails">What triggered it, e.g. an AppServiceTriggerDetails.</param>
        public BackgroundTaskInstance(BackgroundTaskRegistration task = null, object triggerDetails = null)
        {
            Task = task;
            TriggerDetails = triggerDetails;
        }

        public Guid InstanceId { get; } = Guid.NewGuid();

        public uint Progress { get; set; }

        public BackgroundTaskRegistration Task { get; }

        public object TriggerDetails { get; }

        public event BackgroundTaskCanceledEventHandler Canceled;

        /// <summary>Completes when the task is done (its activation returned and its deferrals completed).</summary>
        public Task Completion => _deferrals.Completion;

        public BackgroundTaskDeferral GetDeferral()
        {
            return new BackgroundTaskDeferral(_deferrals.Take());
        }

        /// <summary>Cancels the task: raises Canceled on the calling thread.</summary>
        public void Cancel(BackgroundTaskCancellationReason reason)
        {
            Canceled?.Invoke(this, reason);
        }

        internal void ActivationReturned()
        {
            _deferrals.HandlersReturned();
        }
    }
}
