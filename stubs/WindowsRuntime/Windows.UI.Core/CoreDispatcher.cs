// Stand-in of Windows.UI.Core.CoreDispatcher: the UI thread's message queue. One thread pumps it
// (the thread that called Application.Start); that thread has a SynchronizationContext that posts
// to the queue, so an await begun there resumes there. Work runs by priority (High before Normal
// before Low before Idle); an exception that escapes a work item goes to
// Application.UnhandledException, and the app goes on only when a handler marks it handled.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1,
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly object _lock = new object();
        // One queue per priority, highest first: High, Normal, Low, Idle.
        private readonly Queue<(Action Work, Action After)>[] _queues =
        {
            new Queue<(Action, Action)>(), new Queue<(Action, Action)>(), new Queue<(Action, Action)>(), new Queue<(Action, Action)>(),
        };
        private readonly Thread _thread;
        private bool _stopped;

        internal CoreDispatcher()
        {
            _thread = Thread.CurrentThread;
        }

        /// <summary>Raised (on the UI thread) when a work item throws; answers whether the app goes on.</summary>
        internal Func<Exception, bool> UnhandledException;

        public bool HasThreadAccess => Thread.CurrentThread == _thread;

        /// <summary>
        /// Queues the handler on the UI thread. The operation completes after the handler ran; an
        /// exception it throws goes to Application.UnhandledException, not to the operation.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            if (agileCallback == null)
            {
                throw new ArgumentNullException(nameof(agileCallback));
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(priority, () => agileCallback(), () => done.TrySetResult(true));
            return new DispatcherOperation(done.Task);
        }

        /// <summary>
        /// Queues work, and after, which runs when the work returned or threw (after the exception
        /// went to UnhandledException). After the dispatcher stopped nothing runs (answers false).
        /// </summary>
        internal bool Enqueue(CoreDispatcherPriority priority, Action work, Action after = null)
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return false;
                }
                _queues[_IndexOf(priority)].Enqueue((work, after));
                Monitor.PulseAll(_lock);
                return true;
            }
        }

        /// <summary>Pumps the queue on the calling (UI) thread until Stop; rethrows an unhandled exception.</summary>
        internal void Run()
        {
            while (true)
            {
                (Action Work, Action After) next = default;
                lock (_lock)
                {
                    while (!_stopped && (next = _Dequeue()).Work == null)
                    {
                        Monitor.Wait(_lock);
                    }
                    if (_stopped)
                    {
                        return;
                    }
                }
                Exception unhandled = null;
                try
                {
                    next.Work();
                }
                catch (Exception ex)
                {
                    unhandled = ex;
                    try
                    {
                        if (UnhandledException != null && UnhandledException(ex))
                        {
                            unhandled = null;
                        }
                    }
                    catch (Exception handlerException)
                    {
                        unhandled = handlerException;
                    }
                }
                next.After?.Invoke();
                if (unhandled != null)
                {
                    Stop();
                    ExceptionDispatchInfo.Capture(unhandled).Throw();
                }
            }
        }

        /// <summary>Stops the pump; queued work is dropped.</summary>
        internal void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                foreach (var queue in _queues)
                {
                    queue.Clear();
                }
                Monitor.PulseAll(_lock);
            }
        }

        private (Action Work, Action After) _Dequeue()
        {
            foreach (var queue in _queues)
            {
                if (queue.Count > 0)
                {
                    return queue.Dequeue();
                }
            }
            return default;
        }

        private static int _IndexOf(CoreDispatcherPriority priority)
        {
            switch (priority)
            {
                case CoreDispatcherPriority.High: return 0;
                case CoreDispatcherPriority.Normal: return 1;
                case CoreDispatcherPriority.Low: return 2;
                default: return 3;
            }
        }

        private sealed class DispatcherOperation : IAsyncAction, ITaskBacked
        {
            public DispatcherOperation(Task task)
            {
                BackingTask = task;
            }

            public Task BackingTask { get; }

            public void Cancel()
            {
            }
        }
    }

    /// <summary>The UI thread's SynchronizationContext: posts to the dispatcher at Normal priority.</summary>
    internal sealed class CoreDispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly CoreDispatcher _dispatcher;

        public CoreDispatcherSynchronizationContext(CoreDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.Enqueue(CoreDispatcherPriority.Normal, () => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_dispatcher.HasThreadAccess)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                var queued = _dispatcher.Enqueue(CoreDispatcherPriority.Normal, () =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!queued)
                {
                    throw new InvalidOperationException("The UI thread's dispatcher has stopped.");
                }
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
