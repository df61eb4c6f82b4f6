// Stand-in of Windows.System.Threading: work items and periodic timers on the .NET thread pool.
// As on Windows, a timer keeps running after the caller drops its reference, until Cancel.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System.Threading
{
    public delegate void WorkItemHandler(IAsyncAction operation);

    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public static class ThreadPool
    {
        /// <summary>Runs the handler on a thread-pool thread; the action completes when it returns.</summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler)
        {
            var workItem = new WorkItem();
            workItem.BackingTask = Task.Run(() => handler(workItem));
            return workItem;
        }

        private sealed class WorkItem : IAsyncAction, ITaskBacked
        {
            public Task BackingTask { get; set; }

            public void Cancel()
            {
            }
        }
    }

    public sealed class ThreadPoolTimer
    {
        // Running timers, so that they are not collected while they run.
        private static readonly ConcurrentDictionary<ThreadPoolTimer, bool> _running = new ConcurrentDictionary<ThreadPoolTimer, bool>();
        private readonly global::System.Threading.Timer _timer;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            Period = period;
            _timer = new global::System.Threading.Timer(_ => handler(this), null, global::System.Threading.Timeout.Infinite, global::System.Threading.Timeout.Infinite);
        }

        public TimeSpan Period { get; }

        /// <summary>Calls the handler on a thread-pool thread every period, the first time after one period.</summary>
        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            var timer = new ThreadPoolTimer(handler, period);
            _running[timer] = true;
            timer._timer.Change(period, period);
            return timer;
        }

        public void Cancel()
        {
            _timer.Change(global::System.Threading.Timeout.Infinite, global::System.Threading.Timeout.Infinite);
            _timer.Dispose();
            _running.TryRemove(this, out _);
        }
    }
}
