/*
 * Opens a device by its id, reads the driver's API version from it with an ioctl, and picks which
 * driver communicator class will talk to it. The version read happens on the newly opened device,
 * which is then handed to the chosen communicator together with the id and activation flag.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Custom;
using ThunderboltControlApp.Helpers;


namespace ThunderboltControlApp.Models
{
    static class DriverCommunicatorsFactory
    {
        internal static async Task<IDriverCommunicator> CreateDriverCommunicatorAsync(string Id, bool systemActivated)
        {
            CustomDevice device = await _OpenDeviceAsync(Id);
            var ver = await _GetDriverApiVersionAsync(device);

            Logger.LogInfo($"Got api version {ver.major}.{ver.minor}");

            // Only major 7 with minor above 4 gets the newer class. For example, 7.5 gives
            // DriverCommunicator_7_5, 7.4 gives DriverCommunicator_7_1, and any other major, such
            // as 8.0, also falls back to DriverCommunicator_7_1.
            switch (ver.major)
            {
                case 7:
                    if (ver.minor > 4)
                        return new DriverCommunicator_7_5(Id, device, systemActivated);
                    else
                        return new DriverCommunicator_7_1(Id, device, systemActivated);
                default:
                    return new DriverCommunicator_7_1(Id, device, systemActivated);
            }
        }

        private static async Task<CustomDevice> _OpenDeviceAsync(string id)
        {
            Logger.LogInfo("Opening Device " + id);

            // Opened for read and write, because communicators send ioctls. Shared mode does not
            // lock out other handles to the same device.
            return await CustomDevice.FromIdAsync(id,
                DeviceAccessMode.ReadWrite,
                DeviceSharingMode.Shared);
        }

        private static async Task<drivers_api.DriverApiVersion> _GetDriverApiVersionAsync(CustomDevice dev)
        {
            return await Utilities.CallIoctlSimpleReadAsync<drivers_api.DriverApiVersion>(
                dev,
                drivers_api.IoctlDefs.GetApiVersionIoctl);
        }
    }
}
