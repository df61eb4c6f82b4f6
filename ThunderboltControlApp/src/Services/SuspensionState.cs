using System;

namespace ThunderboltControlApp.Services
{
    /// <summary>
    /// Holds saved data and its suspension time; both are freely settable with no checks.
    /// </summary>
    public sealed class SuspensionState
    {
        /// <summary>
        /// Gets the state data.
        /// </summary>
        public object Data { get; set; }

        public DateTime SuspensionDate { get; set; }
    }
}
