/*
 * Event data carrying a single string Id, which only the constructor sets and which is read-only
 * outside the class.
 */
using System;

namespace ThunderboltControlApp.Services
{
    sealed class OnDeviceWatcherChangeEventArgs : EventArgs
    {
        public string Id
        {
            get;
            private set;
        }

        public OnDeviceWatcherChangeEventArgs(string id)
        {
            Id = id;
        }
    }


}
