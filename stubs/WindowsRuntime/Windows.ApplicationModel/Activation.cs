// Stand-in of Windows.ApplicationModel.Activation: the arguments Windows gives the app when it
// launches it, activates it (a toast click) or activates it in the background. Tests build them
// and pass them to Windows.StandIn.Host.
using Windows.ApplicationModel.Background;

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind
    {
        Launch = 0,
        ToastNotification = 1010,
    }

    public enum ApplicationExecutionState
    {
        NotRunning = 0,
        Running = 1,
        Suspended = 2,
        Terminated = 3,
        ClosedByUser = 4,
    }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }

        ApplicationExecutionState PreviousExecutionState { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.Launch;

        public ApplicationExecutionState PreviousExecutionState { get; init; } = ApplicationExecutionState.NotRunning;

        /// <summary>The launch's arguments (empty for a launch from the Start menu).</summary>
        public string Arguments { get; init; } = "";

        /// <summary>True when Windows prelaunches the app without showing it.</summary>
        public bool PrelaunchActivated { get; init; }
    }

    public sealed class ToastNotificationActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.ToastNotification;

        public ApplicationExecutionState PreviousExecutionState { get; init; } = ApplicationExecutionState.Running;

        /// <summary>The clicked toast's launch arguments.</summary>
        public string Argument { get; init; } = "";
    }

    public sealed class BackgroundActivatedEventArgs
    {
        public BackgroundActivatedEventArgs(IBackgroundTaskInstance taskInstance)
        {
            TaskInstance = taskInstance;
        }

        public IBackgroundTaskInstance TaskInstance { get; }
    }
}
