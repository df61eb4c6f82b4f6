/*
 * Driver communicators layered by version, each reusing its base: one judges security-level info
 * by a kernel DMA protection flag, and a later one also supplies a default port mask.
 */
using drivers_api;
using Windows.Devices.Custom;
using System.Runtime.InteropServices.WindowsRuntime;
using ThunderboltControlApp.Helpers;
using Newtonsoft.Json;

namespace ThunderboltControlApp.Models
{
    class DriverCommunicator_7_5_13 : DriverCommunicator_7_0_4
    {
        public DriverCommunicator_7_5_13(string id, CustomDevice device, bool systemActivated) : base(id, device, systemActivated) { }

        public sealed override bool IsSecurityLevelValid(DeviceInfo info)
        {
            // Only that one flag bit decides validity; other set flags don't affect the result.
            return (((DeviceInfoFlags)info.m_flags) & DeviceInfoFlags.kernelDmaProtectionInfoValid) != 0;
        }

    }

    sealed class DriverCommunicator_7_14 : DriverCommunicator_7_5_13
    {
        public DriverCommunicator_7_14(string id, CustomDevice device, bool systemActivated) : base(id, device, systemActivated) { }

        protected sealed override void _PrepareEnabledPorts(DeviceInfo devInfo)
        {
            // Changes devInfo in place. A non-zero mask from the device is left as it is, while
            // zero becomes 3, binary 11, the two lowest bits.
            if (devInfo.m_enabledPorts == 0)
            {
                Logger.LogInfo("Got enabled ports = 0, working with platforms where ports queries are not supported in BIOS.");
                // Publish by default an enabled state for ports 1,2
                devInfo.m_enabledPorts = 3;
            }
        }
    }
}
