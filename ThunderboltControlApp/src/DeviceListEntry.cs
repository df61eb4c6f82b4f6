/*
 * Wraps one enumerated device interface for the UI, reading Id straight from it and carrying a
 * Matched flag this class never sets.
 */
using Windows.Devices.Enumeration;

namespace ThunderboltControlApp
{
    public sealed class DeviceListEntry
    {
        // Entry for device UI
        public DeviceInformation Device;
        public bool Matched;
        public string Id
        {
            get { return Device.Id; }
        }

        public DeviceListEntry(DeviceInformation DeviceInterface)
        {
            Device = DeviceInterface;
        }
    }
}
