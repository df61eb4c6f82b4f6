/*
 * Event data that pairs a SuspensionState, which any holder may replace, with a Target type that
 * only the constructor sets.
 */
using System;

namespace ThunderboltControlApp.Services
{
    public sealed class OnBackgroundEnteringEventArgs : EventArgs
    {

        public SuspensionState SuspensionState
        { get; set; }

        public Type Target
        { get; private set; }


        public OnBackgroundEnteringEventArgs(SuspensionState suspensionState, Type target)
        {
            this.SuspensionState = suspensionState;
            this.Target = target;
        }
    }
}
