// Stand-in of Windows.UI.Xaml.Application: the app object Windows drives. Start is the launch:
// it makes the calling thread the UI thread (its dispatcher and SynchronizationContext), creates
// the app through the callback, calls OnLaunched and pumps the dispatcher until Exit(). Windows'
// other calls (activation, background activation, entering the background, suspend, resume) come
// from Windows.StandIn.Host.
using System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.StandIn;

namespace Windows.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams
    {
        internal ApplicationInitializationCallbackParams()
        {
        }
    }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public delegate void EnteredBackgroundEventHandler(object sender, EnteredBackgroundEventArgs e);

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public sealed class UnhandledExceptionEventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public string Message => Exception.Message;

        /// <summary>True keeps the app running; false ends it.</summary>
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        /// <summary>
        /// Runs the app on the calling thread, which becomes the UI thread, and returns after Exit()
        /// (or throws the exception that no UnhandledException handler handled).
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            AppRun.TakePendingOrCreate().Run(callback);
        }

        public event SuspendingEventHandler Suspending;

        public event EventHandler<object> Resuming;

        public event EnteredBackgroundEventHandler EnteredBackground;

        public event UnhandledExceptionEventHandler UnhandledException;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        protected virtual void OnActivated(IActivatedEventArgs args)
        {
        }

        protected virtual void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
        }

        /// <summary>Ends the app: the UI thread stops pumping and Start returns.</summary>
        public void Exit()
        {
            AppRun.Current?.Exit();
        }

        internal void InvokeLaunched(LaunchActivatedEventArgs args) => OnLaunched(args);

        internal void InvokeActivated(IActivatedEventArgs args) => OnActivated(args);

        internal void InvokeBackgroundActivated(BackgroundActivatedEventArgs args) => OnBackgroundActivated(args);

        internal void RaiseSuspending(SuspendingEventArgs args) => Suspending?.Invoke(this, args);

        internal void RaiseResuming() => Resuming?.Invoke(this, null);

        internal void RaiseEnteredBackground(EnteredBackgroundEventArgs args) => EnteredBackground?.Invoke(this, args);

        /// <summary>Answers whether a handler marked the exception handled.</summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            var args = new UnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }
}
