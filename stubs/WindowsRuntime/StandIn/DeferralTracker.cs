// Part of the Windows Runtime stand-in's host: counts the deferrals handlers take from one event
// (suspending, entering the background, a background task), so the host knows when the event's
// work is done: after the handlers returned and every deferral completed.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.StandIn
{
    internal sealed class DeferralTracker
    {
        // The handlers' run counts as one pending piece until HandlersReturned.
        private int _pending = 1;
        private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Completion => _done.Task;

        /// <summary>Takes a deferral; the returned action completes it (once).</summary>
        public Action Take()
        {
            Interlocked.Increment(ref _pending);
            int completed = 0;
            return () =>
            {
                if (Interlocked.Exchange(ref completed, 1) == 0)
                {
                    _Release();
                }
            };
        }

        public void HandlersReturned()
        {
            _Release();
        }

        private void _Release()
        {
            if (Interlocked.Decrement(ref _pending) == 0)
            {
                _done.TrySetResult(true);
            }
        }
    }
}
