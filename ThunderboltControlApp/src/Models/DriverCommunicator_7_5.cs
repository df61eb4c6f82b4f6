/*
 * Driver communicator that keeps all of DriverCommunicator_7_1's behavior and changes only the
 * security-level check.
 */
namespace ThunderboltControlApp.Models
{
    sealed class DriverCommunicator_7_5 : DriverCommunicator_7_1
    {
        public DriverCommunicator_7_5(string id, Windows.Devices.Custom.CustomDevice device, bool systemActivated)
            : base(id, device, systemActivated)
        {
        }

        /// <summary>
        /// Valid only when the kernelDmaProtectionInfoValid flag is set.
        /// </summary>
        public sealed override bool IsSecurityLevelValid(drivers_api.DeviceInfo info)
        {
            return ((drivers_api.DeviceInfoFlags)info.m_flags).HasFlag(drivers_api.DeviceInfoFlags.kernelDmaProtectionInfoValid);
        }
    }
}
