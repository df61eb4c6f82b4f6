// Part of the Windows Runtime stand-in's host: one run of the app, from Application.Start to
// Exit(): its UI thread's dispatcher and window, the app object, and whether it launched and ended.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Windows.StandIn
{
    internal sealed class AppRun
    {
        private static readonly object _lock = new object();
        private static AppRun _pending;
        private static volatile AppRun _current;

        private readonly LaunchActivatedEventArgs _firstLaunch;

        internal AppRun(LaunchActivatedEventArgs firstLaunch)
        {
            _firstLaunch = firstLaunch ?? new LaunchActivatedEventArgs();
        }

        /// <summary>The latest run that started (null before Application.Start).</summary>
        internal static AppRun Current => _current;

        internal CoreDispatcher Dispatcher { get; private set; }

        internal Window Window { get; private set; }

        internal Application App { get; private set; }

        internal bool Started { get; private set; }

        internal volatile bool ExitRequested;

        /// <summary>Completes after the first OnLaunched returned.</summary>
        internal TaskCompletionSource<bool> Launched { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes when the UI thread stopped: after Exit(), or with the exception no handler handled.</summary>
        internal TaskCompletionSource<bool> Exited { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal bool IsRunning => Started && !Exited.Task.IsCompleted;

        /// <summary>The run the host prepared for the next Application.Start (with its launch arguments).</summary>
        internal static void SetPending(AppRun run)
        {
            lock (_lock)
            {
                _pending = run;
            }
        }

        internal static AppRun TakePendingOrCreate()
        {
            lock (_lock)
            {
                var run = _pending ?? new AppRun(null);
                _pending = null;
                return run;
            }
        }

        /// <summary>Application.Start: the calling thread becomes the UI thread and pumps until Exit().</summary>
        internal void Run(ApplicationInitializationCallback callback)
        {
            Started = true;
            Dispatcher = new CoreDispatcher();
            Window = new Window(Dispatcher);
            Dispatcher.UnhandledException = exception => App != null && App.RaiseUnhandledException(exception);
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new CoreDispatcherSynchronizationContext(Dispatcher));
            _current = this;
            try
            {
                callback(new ApplicationInitializationCallbackParams());
                App = Application.Current;
                Dispatcher.Enqueue(CoreDispatcherPriority.Normal, () => App.InvokeLaunched(_firstLaunch), () => Launched.TrySetResult(true));
                Dispatcher.Run();
                Launched.TrySetException(new InvalidOperationException("The app exited before it launched."));
                Exited.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Dispatcher.Stop();
                Launched.TrySetException(ex);
                Exited.TrySetException(ex);
                throw;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        internal void Exit()
        {
            ExitRequested = true;
            Dispatcher?.Stop();
        }
    }
}
