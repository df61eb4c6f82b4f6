using System;

namespace ThunderboltControlApp.Core.Exceptions
{
    /// <summary>
    /// The driver's reply to an IOCTL could not be read.
    /// </summary>
    public class DriverCommunicationException : Exception
    {
        public DriverCommunicationException(string message) : base(message)
        {
        }
    }
}
