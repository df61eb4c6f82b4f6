// Windows' side of the Windows Runtime stand-in: the entry points by which Windows drives an app,
// for tests and examples to play Windows. Not Windows API.
//
//  - StartApp(main[, launch]) runs the program's Main (which calls Application.Start) on a new
//    thread, which becomes the UI thread, and completes after the first OnLaunched returned. While
//    that app runs, StartApp again returns the same launch, so many tests can share one app.
//  - RunOnUiAsync(...) runs test code on the UI thread and hands back its result or exception
//    (an exception there does not go to Application.UnhandledException). WaitForIdleAsync
//    completes once the UI thread has run everything queued before it.
//  - LaunchAsync, ActivateAsync, ActivateInBackgroundAsync, EnterBackgroundAsync, SuspendAsync,
//    ResumeAsync and BackAsync call the app's handler on the UI thread, as Windows does, and
//    complete after it returned; EnterBackgroundAsync and SuspendAsync also wait until every
//    deferral taken was completed. An exception from these handlers goes to
//    Application.UnhandledException; if no handler handles it, the app ends (Exited faults with it).
//  - SendAppServiceRequestAsync raises an app service connection's RequestReceived on a
//    thread-pool thread, as Windows does.
//  - ExitRequested / Exited tell whether Application.Exit() was called and when the app ended.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Windows.StandIn
{
    public static class Host
    {
        private static readonly object _lock = new object();
        private static AppRun _started;

        /// <summary>
        /// Starts the app: runs main (the program's Main, which calls Application.Start) on a new
        /// background thread and completes after the first OnLaunched (with launch, else a plain
        /// launch) returned. When an app already runs, returns its launch and starts nothing.
        /// </summary>
        public static Task StartApp(Action main, LaunchActivatedEventArgs launch = null)
        {
            lock (_lock)
            {
                var current = AppRun.Current;
                if (current != null && current.IsRunning)
                {
                    return current.Launched.Task;
                }
                if (_started != null && !_started.Exited.Task.IsCompleted)
                {
                    return _started.Launched.Task;
                }
                var run = new AppRun(launch);
                _started = run;
                AppRun.SetPending(run);
                var thread = new Thread(() =>
                {
                    try
                    {
                        main();
                    }
                    catch (Exception ex)
                    {
                        // Application.Start already ended the run with it; an exception before Start ends it here.
                        run.Launched.TrySetException(ex);
                        run.Exited.TrySetException(ex);
                    }
                    if (!run.Started)
                    {
                        var error = new InvalidOperationException("The app's Main returned without calling Application.Start.");
                        run.Launched.TrySetException(error);
                        run.Exited.TrySetException(error);
                    }
                });
                thread.IsBackground = true;
                thread.Name = "UI thread";
                thread.Start();
                return run.Launched.Task;
            }
        }

        /// <summary>The running app (null before it started).</summary>
        public static Application App => AppRun.Current?.App;

        /// <summary>The app's window, from any thread (Window.Current is the UI thread's only).</summary>
        public static Window Window => AppRun.Current?.Window;

        /// <summary>The UI thread's dispatcher.</summary>
        public static CoreDispatcher Dispatcher => AppRun.Current?.Dispatcher;

        /// <summary>True once the app called Window.Current.Activate().</summary>
        public static bool IsWindowActivated => AppRun.Current?.Window?.IsActivated == true;

        /// <summary>True once the app called Application.Exit().</summary>
        public static bool ExitRequested => AppRun.Current?.ExitRequested == true;

        /// <summary>Completes when the app ended: after Exit(), or faulted with the exception that ended it.</summary>
        public static Task Exited => _Run().Exited.Task;

        public static Task RunOnUiAsync(Action action)
        {
            return RunOnUiAsync(() =>
            {
                action();
                return Task.FromResult(true);
            });
        }

        public static Task<T> RunOnUiAsync<T>(Func<T> func)
        {
            return RunOnUiAsync(() => Task.FromResult(func()));
        }

        public static Task RunOnUiAsync(Func<Task> func)
        {
            return RunOnUiAsync(async () =>
            {
                await func();
                return true;
            });
        }

        /// <summary>Runs func on the UI thread (its awaits resume there) and hands back its result or exception.</summary>
        public static Task<T> RunOnUiAsync<T>(Func<Task<T>> func)
        {
            var run = _Run();
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = run.Dispatcher.Enqueue(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    result.TrySetResult(await func());
                }
                catch (Exception ex)
                {
                    result.TrySetException(ex);
                }
            });
            _FailWhenEnded(run, result, queued);
            return result.Task;
        }

        /// <summary>Completes once the UI thread ran everything queued before (at any higher priority).</summary>
        public static Task WaitForIdleAsync()
        {
            var run = _Run();
            var idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = run.Dispatcher.Enqueue(CoreDispatcherPriority.Idle, () => idle.TrySetResult(true));
            _FailWhenEnded(run, idle, queued);
            return idle.Task;
        }

        /// <summary>Launches the running app again: OnLaunched(args).</summary>
        public static Task LaunchAsync(LaunchActivatedEventArgs args)
        {
            return _RaiseAsync(app => app.InvokeLaunched(args));
        }

        /// <summary>Activates the app, e.g. with a ToastNotificationActivatedEventArgs: OnActivated(args).</summary>
        public static Task ActivateAsync(IActivatedEventArgs args)
        {
            return _RaiseAsync(app => app.InvokeActivated(args));
        }

        /// <summary>
        /// Activates the app in the background with the task instance: OnBackgroundActivated.
        /// Completes after the handler returned; taskInstance.Completion completes when the task is done.
        /// </summary>
        public static Task ActivateInBackgroundAsync(BackgroundTaskInstance taskInstance)
        {
            return _RaiseAsync(app =>
            {
                try
                {
                    app.InvokeBackgroundActivated(new BackgroundActivatedEventArgs(taskInstance));
                }
                finally
                {
                    taskInstance.ActivationReturned();
                }
            });
        }

        /// <summary>Sends the app a request on the connection (RequestReceived, on a thread-pool thread).</summary>
        public static Task SendAppServiceRequestAsync(AppServiceConnection connection, ValueSet message)
        {
            return Task.Run(() => connection.RaiseRequestReceived(new AppServiceRequest(message)));
        }

        /// <summary>Raises EnteredBackground; completes after its handlers returned and their deferrals completed.</summary>
        public static async Task EnterBackgroundAsync()
        {
            var deferrals = new DeferralTracker();
            await _RaiseAsync(app =>
            {
                try
                {
                    app.RaiseEnteredBackground(new EnteredBackgroundEventArgs(deferrals));
                }
                finally
                {
                    deferrals.HandlersReturned();
                }
            });
            await _WhileRunning(deferrals.Completion);
        }

        /// <summary>Raises Suspending; completes after its handlers returned and their deferrals completed.</summary>
        public static async Task SuspendAsync()
        {
            var deferrals = new DeferralTracker();
            await _RaiseAsync(app =>
            {
                try
                {
                    app.RaiseSuspending(new SuspendingEventArgs(new SuspendingOperation(deferrals, DateTimeOffset.Now.AddSeconds(5))));
                }
                finally
                {
                    deferrals.HandlersReturned();
                }
            });
            await _WhileRunning(deferrals.Completion);
        }

        /// <summary>Raises Resuming.</summary>
        public static Task ResumeAsync()
        {
            return _RaiseAsync(app => app.RaiseResuming());
        }

        /// <summary>Presses the system back button: raises BackRequested and answers whether a handler handled it.</summary>
        public static async Task<bool> BackAsync()
        {
            var handled = false;
            await _RaiseAsync(_ => handled = SystemNavigationManager.GetForCurrentView().RaiseBackRequested());
            return handled;
        }

        private static AppRun _Run()
        {
            var run = AppRun.Current;
            if (run == null)
            {
                throw new InvalidOperationException("The app has not started (Host.StartApp).");
            }
            return run;
        }

        /// <summary>Calls the app on the UI thread as Windows does: an exception goes to UnhandledException.</summary>
        private static Task _RaiseAsync(Action<Application> call)
        {
            var run = _Run();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = run.Dispatcher.Enqueue(CoreDispatcherPriority.Normal, () => call(run.App), () => done.TrySetResult(true));
            _FailWhenEnded(run, done, queued);
            return done.Task;
        }

        private static void _FailWhenEnded<T>(AppRun run, TaskCompletionSource<T> work, bool queued)
        {
            if (!queued)
            {
                work.TrySetException(new InvalidOperationException("The app has ended."));
                return;
            }
            run.Exited.Task.ContinueWith(
                _ => work.TrySetException(new InvalidOperationException("The app ended before the UI thread ran this.")),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private static async Task _WhileRunning(Task work)
        {
            var run = _Run();
            if (await Task.WhenAny(work, run.Exited.Task) != work)
            {
                throw new InvalidOperationException("The app ended before its deferrals completed.");
            }
        }
    }
}
