/*
 * Shows Thunderbolt devices that are waiting for approval, records the user's approve or reject
 * choices, and sends them to the drivers. When a driver is added, its security level is checked
 * first; at SL1 or SL2, or after a failed check, the topology is read through a TopologyViewModel,
 * which builds one ApproveDeviceInfo per endpoint through _GetAllDevices. Each topology change
 * rebuilds TopologyPorts as TbtPortInfoForApprove wrappers. Each device reports choice changes
 * through a callback, which updates the pending list _devicesToApprove and the ChoiceEnabled flags
 * of its port. Running the approve command sends every pending choice plus every enabled
 * rejection, clears the list and exits the app.
 */
using System.Threading.Tasks;
using System.Linq;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class ApproveDevicesViewModel : ViewModelBase
    {        
        /// <summary>
        /// Setting this to true also turns off ApprovalActionsAreExpected; setting it back to false
        /// leaves that flag as it is.
        /// </summary>
        private bool _noSecurity;
        public bool NoSecurity
        {
            get => _noSecurity;
            set
            {
                if (value == true)
                {
                    // In no security we don't want the app to approve PCIe devices automatically.
                    // The device manager will not notify on device-arrival.                    
                    ApprovalActionsAreExpected = false;
                }
                Set(ref _noSecurity, value);               
            }
        }

        /// <summary>
        /// Rebuilt in full on every topology change, so items held from an earlier build stop being
        /// part of the list.
        /// </summary>
        private ObservableCollection<TbtPortInfoForApprove> _topologyPorts = new ObservableCollection<TbtPortInfoForApprove>();
        public ObservableCollection<TbtPortInfoForApprove> TopologyPorts => _topologyPorts;

        private System.Windows.Input.ICommand _approveDevicesCommand;
        /// <summary>
        /// Created on first access, with _ApproveDevicesEnabled as its CanExecute test;
        /// _NotifyDevicesToApproveWereChanged relies on it being a RelayCommand.
        /// </summary>
        public System.Windows.Input.ICommand ApproveDevicesCommand => _approveDevicesCommand ?? (_approveDevicesCommand = new RelayCommand(_ApproveDevicesHandler, _ApproveDevicesEnabled));
        
        /// <summary>
        /// Starts true. Once it is false, _DriverEventHandler ignores all driver events, and no
        /// code in this class sets it back to true.
        /// </summary>
        private bool _approvalActionsAreExpected = true;
        public bool ApprovalActionsAreExpected
        {
            get => _approvalActionsAreExpected;
            set => Set(ref _approvalActionsAreExpected, value);
        }

        private TopologyViewModel<ApproveDeviceInfo> _topologyVm;
        /// <summary>
        /// Holds devices whose choice was changed to a non-rejecting value; it is shared by the
        /// selection callback, driver removal and the send handler.
        /// </summary>
        private readonly List<ApproveDeviceInfo> _devicesToApprove = new List<ApproveDeviceInfo>();

        public ApproveDevicesViewModel(IUiDispatcher uiDispatcher) : base(uiDispatcher)
        {
            // _GetAllDevices turns each driver's topology into its device list; the third argument
            // is passed as null.
            _topologyVm = new TopologyViewModel<ApproveDeviceInfo>(
                uiDispatcher,
                _GetAllDevices,
                null
            );
            _topologyVm.TopologyPortsChanged += _TopologyPortsCollectionWasChanged;
        }

        private void _TopologyPortsCollectionWasChanged(object sender, System.EventArgs e)
        {
            // Each port is wrapped again, so every wrapper exposes the port's own Devices
            // collection and not a copy.
            TopologyPorts.Clear();
            foreach (TbtPortInfo<ApproveDeviceInfo> port in _topologyVm.TopologyPorts)
            {
                TopologyPorts.Add(new TbtPortInfoForApprove(port));
            }
        }

        public override async Task OnDriverAddedAsync(IDriverCommunicator drv)
        {                        
            // Errors from the safe-mode check or the device-info read are only logged, and control
            // falls through to the topology update, so the devices are still shown.
            try
            {
                if (await Utilities.GetSafeModeIndicationAsync(drv))
                {
                    Logger.LogInfo("The controller is in safe mode, nothing to do.");
                    return;
                }
                var devInfo = await drv.GetDeviceInfoAsync();
                if (devInfo.m_securityLevel == drivers_api.SecurityLevelInfo1.SL0)
                {
                    Logger.LogInfo("Security level is SL0. Nothing to approve");                    
                    await EnqueueToUiThread(() =>
                    {
                        NoSecurity = true;
                    });
                    return;
                }
                else if (devInfo.m_securityLevel > drivers_api.SecurityLevelInfo1.SL2)
                {
                    Logger.LogInfo($"Security level is {devInfo.m_securityLevel}. Handling automatically");                    
                    await EnqueueToUiThread(() =>
                    {
                        ApprovalActionsAreExpected = false;
                    });
                    return;
                }
            }
            catch (System.Exception e)
            {
                Logger.LogInfo($"Got error while communicating with the added driver: {drv.Id}");
                Logger.LogInfo($"Message is : {e.Message}");
                Logger.LogInfo($"Stack is : {e.StackTrace}");
            }
            
            await _topologyVm.UpdatePortsWithDevicesForDriver(drv);
            _NotifyDevicesToApproveWereChanged();
        }

        public override async Task OnDriverRemovedAsync(IDriverCommunicator drv)
        {
            await _topologyVm.OnDriverRemovedAsync(drv);
            // Removing from the pending list is queued to the UI thread, and the command is
            // refreshed only when at least one entry belonged to the removed driver.
            await EnqueueToUiThread(() =>
            {
                if (_devicesToApprove.RemoveAll(d => d.DrvCom.Id == drv.Id) > 0)
                {
                    _NotifyDevicesToApproveWereChanged();
                }
            });
        }

        public override void AddDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Adding device listeners for driver: " + drv.Id);
            // One handler serves all three events, so this method and RemoveDriverEventListeners
            // must subscribe and unsubscribe the same set, in pairs.
            drv.ApproveDeviceRequired += _DriverEventHandler;
            drv.TopologyChanged += _DriverEventHandler;
            drv.DeviceTunneled += _DriverEventHandler;
        }

        public override void RemoveDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Removing device listeners for driver: " + drv.Id);
            drv.ApproveDeviceRequired -= _DriverEventHandler;
            drv.TopologyChanged -= _DriverEventHandler;
            drv.DeviceTunneled -= _DriverEventHandler;
        }


        /// <summary>
        /// This is an async void event handler, so errors from the topology update are not returned
        /// to the driver that raised the event. The sender is read as the driver whose ports need
        /// refreshing.
        /// </summary>
        private async void _DriverEventHandler(object sender, DriverEventArgs e)
        {
            Logger.LogInfo($"{e.EventFromDriver.m_event} event is arrived.");
            if (!ApprovalActionsAreExpected)
            {
                return;
            }
            await _topologyVm.UpdatePortsWithDevicesForDriver(sender as IDriverCommunicator);
            _NotifyDevicesToApproveWereChanged();
        }

        /// <summary>
        /// Makes the UI ask CanExecute again, which reads both the pending list and the current
        /// rejections.
        /// </summary>
        private void _NotifyDevicesToApproveWereChanged() => (ApproveDevicesCommand as RelayCommand).OnCanExecuteChanged();

        // Returns list of ApproveDeviceInfo that holds endpoints for a single driver
        private List<ApproveDeviceInfo> _GetAllDevices(IDriverCommunicator drv, drivers_api.TopologyInfo topology)
        {            
            // A failed topology read gives null: the driver then shows no devices.
            if (topology == null)
            {
                return new List<ApproveDeviceInfo>();
            }
            // ChoiceEnabled is computed only within this driver's list, before the list is
            // returned to the topology view model.
            var list = topology.m_endPoints.Select(ep => new ApproveDeviceInfo(drv, ep, _OnApproveSelectionChanged)).ToList();
            _UpdateChoiceEnabled(list);
            return list;
        }

        private void _OnApproveSelectionChanged(ApproveDeviceInfo dev)
        {
            // The first change to a device puts it in the list unless it is a rejection: a rejection
            // drops the device and its children, and rejections are collected when the choices are
            // sent. Later changes go through the reject and back-to-initial branches.
            if (_devicesToApprove.IndexOf(dev) < 0 && dev.ApproveType != drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected)
            {
                _devicesToApprove.Add(dev);
            }
            else if (dev.ApproveType == drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected)
            {
                // If device was rejected, we need to remove also all the children of this device.
                _devicesToApprove.RemoveAll(d => _DeviceHasThisAncestor(d, dev));
            }
            else if (dev.ApproveType == dev.InitialApproveType)
            {
                // If the device came back to the original replay - no need this device in the list devicesToApprove.
                _devicesToApprove.Remove(dev);                
            }
            // Only the port that holds the device is recomputed. Rejecting a parent therefore
            // disables the choices of its descendants on that port. For example, rejecting [1,2,3]
            // disables [1,2,3,4].
            var port = TopologyPorts.FirstOrDefault(p => p.Devices.FirstOrDefault(ep => ep == dev) != null);
            _UpdateChoiceEnabled(port.Devices);
            _NotifyDevicesToApproveWereChanged();
        }

        private bool _DeviceHasThisAncestor (ApproveDeviceInfo device, ApproveDeviceInfo ancestor)
        {
            // This is a prefix test, so a device counts as its own ancestor. With ancestor [1,2]
            // and device [1,2,5], Take(2) gives [1,2], which matches, so the result is true. A
            // device shorter than the ancestor yields fewer bytes, so the result is false.
            return device.RouteString.Take(ancestor.RouteString.Length).SequenceEqual(ancestor.RouteString);
        }

        // Sets each device ChoiceEnabled property of according to device's parent.
        private void _UpdateChoiceEnabled(IEnumerable<ApproveDeviceInfo> devices)
        {
            foreach (var dev in devices)
            {
                // A choice stays enabled only if no ancestor found in the same collection is
                // Rejected.
                dev.ChoiceEnabled = _IsParentApproved(devices, dev.RouteString);
            }
        }

        /// <summary>
        /// Climbs the parent chain recursively. For [1,2,3,4] it checks [1,2,3] and then [1,2,3]
        /// checks [1,2]. A parent missing from the collection ends the climb with true.
        /// </summary>
        private static bool _IsParentApproved(IEnumerable<ApproveDeviceInfo> devices, byte[] rs)
        {
            var parent = _GetParent(devices, rs);
            if (parent == null)
            {
                return true;
            }
            return IsDeviceApproved(parent) && _IsParentApproved(devices, parent.RouteString);
        }

        private static bool IsDeviceApproved(ApproveDeviceInfo parent)
        {
            return parent.ApproveType != drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
        }

        private static ApproveDeviceInfo _GetParent(IEnumerable<ApproveDeviceInfo> devices, byte[] childRouteString)
        {
            // A route string of two bytes or fewer has no parent. A parent is the device whose
            // route string is the child's route string without its last byte.
            if (childRouteString.Length <= 2)
            {
                return null;
            }
            // The length test together with the prefix test means the parent's whole route equals
            // the child's route minus its last byte. For child [1,2,3], the parent is the item
            // whose route is [1,2].
            return devices.FirstOrDefault(item =>
                item.RouteString.Length == childRouteString.Length - 1 &&
                item.RouteString.Take(childRouteString.Length - 1)
                .SequenceEqual(childRouteString.Take(childRouteString.Length - 1))
            );
        }

        private async void _ApproveDevicesHandler()
        {
            // One data object is reused: its fields are overwritten for each device before that
            // device's send is awaited.
            var pcieDeviceEndPointApproveData = new drivers_api.ApprovePciDeviceConnectionData();
            Logger.LogInfo("Starting to send approve on connected devices");
            try
            {
                // Rejections are collected here from the ports because the selection callback
                // keeps rejected devices out of the list. Devices whose choice is disabled are not
                // sent.
                _devicesToApprove.AddRange(_GetDevicesToReject());
                Logger.LogInfo("Number of devices to approve " + _devicesToApprove.Count);
                foreach (var dev in _devicesToApprove)
                {
                    Logger.LogInfo("Device: " + dev.UniqueID.ByteArrToStr());
                    Logger.LogInfo("RouteString: " + dev.RouteString.ByteArrToStr());
                    Logger.LogInfo("ConnectionId: " + dev.ConnectionId);
                    Logger.LogInfo("User choice: " + dev.ApproveType);

                    pcieDeviceEndPointApproveData.m_ConnectionID = dev.ConnectionId;
                    pcieDeviceEndPointApproveData.m_routeString = dev.RouteString;
                    pcieDeviceEndPointApproveData.m_uniqueID = dev.UniqueID;
                    pcieDeviceEndPointApproveData.m_approvalType = dev.ApproveType;
                    await _SendApprove(dev.DrvCom, pcieDeviceEndPointApproveData);
                }
            }
            catch (System.Exception e)
            {
                Logger.LogInfo($"Sending Approve on devices fail: {e}");
            }
            Logger.LogInfo("Sending approves is finished!");
            _devicesToApprove.Clear();
            _NotifyDevicesToApproveWereChanged();
            App.ExitGracefully();
        }

        private bool _ApproveDevicesEnabled()
        {
            // Also true when a device shown in a rejected state has an enabled choice, even if the
            // user never touched it.
            return _GetDevicesToReject().Count > 0 || _devicesToApprove.Count > 0;
        }

        private IList<ApproveDeviceInfo> _GetDevicesToReject()
        {
            var ret = new List<ApproveDeviceInfo>();
            foreach (var port in TopologyPorts)
            {
                // Only devices whose choice is enabled take part; rejections hidden under a
                // rejected ancestor are left out.
                ret.AddRange(port.Devices.Where(
                        d => d.ChoiceEnabled && 
                        d.ApproveType == drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected
                    )
                );
            }
            return ret;
        }

        private async Task _SendApprove(IDriverCommunicator drv, drivers_api.ApprovePciDeviceConnectionData deviceApproveData)
        {
            try
            {
                await drv.ApprovePciDeviceAsync(deviceApproveData);
                Logger.LogInfo("Device Approve sent for " + deviceApproveData.m_uniqueID.ByteArrToStr());
            }
            catch (System.Exception e)
            {
                Logger.LogInfo($"Error Sending Device Approve: {e.Message}");
                // Rethrown so that _ApproveDevicesHandler stops sending at the first failure.
                throw e;
            }
        }
    }

    public sealed class ApproveDeviceInfo : Observable, ITbtDeviceBase
    {
        private readonly TbtEndPointWithState _ep;
        private readonly bool _isInACL;
        private bool _choiceEnabled;
        /// <summary>
        /// Index 0, 1 and 2 stand for ApprovedOnce, ApprovedAlwaysAddToPreBoot and Rejected;
        /// _IndexToApproveType maps them.
        /// </summary>
        private int _SelectedIndex;

        private readonly System.Action<ApproveDeviceInfo> _approveSelectionChangedCallback;

        public string DeviceName => _ep.DeviceName;
        public byte[] UniqueID => _ep.UniqueID;
        public byte[] RouteString { get; }
        public byte ConnectionId { get; }

        public string DeviceInACL => _isInACL ? "DEVICE_IN_ACL".GetLocalized() : "";

        public bool ChoiceEnabled
        {
            get => _choiceEnabled;
            set => Set(ref _choiceEnabled, value);
        }
        /// <summary>
        /// True unless the endpoint is Tunneled or Tunneling.
        /// </summary>
        public bool DontChoiceEnabled { get; }

        public int SelectedIndex
        {
            get => _SelectedIndex;
            set
            {
                // ApproveType is updated before the callback runs, so _OnApproveSelectionChanged
                // sees the new choice. Setting the same index again does nothing.
                if (value != _SelectedIndex)
                {
                    _SelectedIndex = value;
                    ApproveType = _IndexToApproveType(value);
                    _approveSelectionChangedCallback(this);
                }
            }
        }

        public IDriverCommunicator DrvCom => _ep.DrvCom;
        public drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes InitialApproveType { get; }

        /// <summary>
        /// ApprovedOnce, at index 0, stays for devices that are neither in the ACL nor in a
        /// rejected, waiting or upstream-not-tunneled state.
        /// </summary>
        public drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes ApproveType { get; private set; } = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;

        public ApproveDeviceInfo(IDriverCommunicator drv, drivers_api.EndPointInfo ep, System.Action<ApproveDeviceInfo> approveSelectionChangedCallback)
        {
            _ep = new TbtEndPointWithState(drv, ep.m_vendorName, ep.m_modelName, ep.m_uniqueID, (drivers_api.EndPointInfo.State)ep.m_state, ep.m_routeString);
            // ToArray makes a new array, so the route string kept here is separate from the one
            // held by the endpoint.
            RouteString = ep.m_routeString.ToArray();
            ConnectionId = ep.m_ConnectionID;
            _isInACL = (ep.m_isInAcl == 1);
            DontChoiceEnabled = _ep.StateVal != drivers_api.EndPointInfo.State.Tunneled
                && _ep.StateVal != drivers_api.EndPointInfo.State.Tunneling;
            // ACL membership is checked first, so an ACL device starts as always-approved whatever
            // its state.
            if (_isInACL)
            {
                _SelectedIndex = 1;
                ApproveType = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot;
            }
            else if (_ep.StateVal == drivers_api.EndPointInfo.State.Rejected ||
                _ep.StateVal == drivers_api.EndPointInfo.State.WaitingForUserApproval ||
                _ep.StateVal == drivers_api.EndPointInfo.State.UpstreamNotTunneled)
            {
                _SelectedIndex = 2;
                ApproveType = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
            }
            // The constructor writes _SelectedIndex directly, not through SelectedIndex, so the
            // callback is not invoked for the initial choice.
            _approveSelectionChangedCallback = approveSelectionChangedCallback;
            // Recorded after the branches above; the back-to-initial check in
            // _OnApproveSelectionChanged compares against this value.
            InitialApproveType = ApproveType;
        }

        private static drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes _IndexToApproveType(int index)
        {
            // An unknown index is logged as an error and falls back to Rejected.
            drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes approve = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
            switch (index)
            {
                case 0:
                    approve = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;
                    break;
                case 1:
                    approve = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot;
                    break;
                case 2:
                    approve = drivers_api.ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                    break;
                default:
                    Logger.LogErr($"Unknown index {index}");
                    break;
            }
            return approve;
        }
    }

    /// <summary>
    /// Wraps a port for approval display and reports any change to the port as a change of Devices.
    /// </summary>
    public sealed class TbtPortInfoForApprove : Observable
    {
        private readonly TbtPortInfo<ApproveDeviceInfo> _port;
        public uint PortNum => _port.PortNum;
        public ObservableCollection<ApproveDeviceInfo> Devices => _port.Devices;
        public TbtPortInfoForApprove(TbtPortInfo<ApproveDeviceInfo> port)
        {
            _port = port;
            _port.PropertyChanged += _PortPropertyChangedHandler;
        }
        private void _PortPropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Whatever property of the port changed, listeners are told that Devices changed, so
            // the bound view reads the device list again.
            RaisePropertyChanged(nameof(Devices));
        }
    }
}
