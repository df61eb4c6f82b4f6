/*
 * Describes one connected driver as the app sees it. It raises events for approval requests,
 * topology changes, tunneling and interdomain connections. It wraps IOCTLs for the
 * approved-connections list, topology, approvals and removals. It also exposes controller and port
 * numbers, device info, and starting and stopping a driver monitor.
 */
using drivers_api;
using System;
using System.Threading.Tasks;

namespace ThunderboltControlApp.Models
{
    public interface IDriverCommunicator
    {
        #region Events

        event EventHandler<DriverEventArgs> ApproveDeviceRequired;
        event EventHandler<DriverEventArgs> TopologyChanged;
        event EventHandler<DriverEventArgs> DeviceTunneled;
        event EventHandler<DriverEventArgs> InterdomainConnectionChanged;
        #endregion

        #region IOCtl API

        /// <summary>
        /// Get the ACL from the driver. If the returned task ended with an exception,
        /// all paramateres should be ignored by the caller 
        /// </summary>
        /// <returns></returns>
        System.Threading.Tasks.Task<ApprovedConnectionsList> GetAclAsync();

        System.Threading.Tasks.Task<TopologyInfo> GetTopologyInfoAsync();


        System.Threading.Tasks.Task ApprovePciDeviceAsync(ApprovePciDeviceConnectionData pciData);


        System.Threading.Tasks.Task RemoveApprovedConnectionAsync(RemoveApprovedConnectionFromAcl connection);
        #endregion

        /// <summary>
        /// ITbtDeviceBase links each device back to its driver through DrvCom.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Each Try method is a synchronous counterpart of the async getter that follows it.
        /// </summary>
        int TryGetControllerNum();
        Task<int> GetControllerNumAsync();
        int TryGetFirstSystemPortNum();
        Task<int> GetFirstSystemPortNumAsync();


        Task StartDriverMonitorAsync();
        Task StopDriverMonitorAsync();

        DeviceInfo TryGetDeviceInfo();
        Task<DeviceInfo> GetDeviceInfoAsync();
        Task<DeviceInfo> GetDeviceInfoAsync(bool noCache);

        /// <summary>
        /// Takes the DeviceInfo as an argument, so info the caller has already fetched can be
        /// checked without another driver call.
        /// </summary>
        bool IsSecurityLevelValid(DeviceInfo info);
    }
}
