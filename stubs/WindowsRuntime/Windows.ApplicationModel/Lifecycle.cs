// Stand-in of the Windows.ApplicationModel lifecycle arguments: suspending (with its deferral) and
// entering the background (with its deferral). The host raises these events through
// Windows.StandIn.Host and waits until every deferral taken is completed.
using System;
using Windows.Foundation;
using Windows.StandIn;

namespace Windows.ApplicationModel
{
    public sealed class SuspendingDeferral
    {
        private readonly Action _complete;

        internal SuspendingDeferral(Action complete)
        {
            _complete = complete;
        }

        public void Complete()
        {
            _complete();
        }
    }

    public sealed class SuspendingOperation
    {
        private readonly DeferralTracker _deferrals;

        internal SuspendingOperation(DeferralTracker deferrals, DateTimeOffset deadline)
        {
            _deferrals = deferrals;
            Deadline = deadline;
        }

        public DateTimeOffset Deadline { get; }

        public SuspendingDeferral GetDeferral()
        {
            return new SuspendingDeferral(_deferrals.Take());
        }
    }

    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs(SuspendingOperation operation)
        {
            SuspendingOperation = operation;
        }

        public SuspendingOperation SuspendingOperation { get; }
    }

    public sealed class EnteredBackgroundEventArgs
    {
        private readonly DeferralTracker _deferrals;

        internal EnteredBackgroundEventArgs(DeferralTracker deferrals)
        {
            _deferrals = deferrals;
        }

        public Deferral GetDeferral()
        {
            return new Deferral(_deferrals.Take());
        }
    }
}
