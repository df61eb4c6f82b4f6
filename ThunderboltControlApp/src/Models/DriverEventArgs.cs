/*
 * Event args carrying the raw driver event that DriverCommunicator_7_1 passes to its subscribers.
 */
using System;

namespace ThunderboltControlApp.Models
{
    public sealed class DriverEventArgs : EventArgs
    {
        public drivers_api.DriverEvent EventFromDriver { get; private set; }
        public DriverEventArgs(drivers_api.DriverEvent e)
        {
            EventFromDriver = e;
        }
    }
}
