/*
 * Shows the devices attached to each port of the driver topology, and lets the user pick one and
 * ask to change its connection state. Each topology, tunnel or interdomain event from a driver
 * clears the selection on the UI thread. A TopologyViewModel then rebuilds that driver's ports
 * through _GetTopologyDevicesFromTopology, and a device is reselected on the UI thread. When the
 * port collection changes, every port is wrapped again in TbtPortInfoForAttached, which passes the
 * port's property changes on to the view. Endpoints become EndPointTopologyInfo and connected
 * interdomain links become P2PTopologyInfo; only endpoints enable the connection-state command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using drivers_api;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.ViewModels;
namespace ThunderboltControlApp.ViewModels
{
    public sealed class AttachedDevicesViewModel : ViewModelBase
    {
        #region Public Fields

        /// <summary>
        /// Setting the selection makes the command re-check CanExecute, so the view's button
        /// follows the selected device.
        /// </summary>
        public ITopologyDeviceInfo SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                Set(ref _selectedDevice, value);
                (ChangeConnectionStateCommand as RelayCommand).OnCanExecuteChanged();
            }
        }

        public ObservableCollection<TbtPortInfoForAttached> TopologyPorts => _topologyPorts;

        /// <summary>
        /// The command is created on first access and cached. CanExecute is false when nothing is
        /// selected or when the selection is an interdomain (p2p) device.
        /// </summary>
        public ICommand ChangeConnectionStateCommand =>
            _changeConnectionStateCommand ?? (_changeConnectionStateCommand = new RelayCommand(
            () => _ChangeConnectionStateHandler(),
            () => SelectedDevice != null ? !SelectedDevice.IsInterdomain : false));

        /// <summary>
        /// Set when a newly added driver reports safe mode; in that case the driver's topology is
        /// not loaded.
        /// </summary>
        public bool NeedToShowSafeModeNotification
        {
            get => _needToShowSafeModeNotification;
            set => Set(ref _needToShowSafeModeNotification, value);
        }

        #endregion Public Fields

        #region Private Fields
        ITopologyDeviceInfo _selectedDevice;

        ObservableCollection<TbtPortInfoForAttached> _topologyPorts = new ObservableCollection<TbtPortInfoForAttached>();

        ICommand _changeConnectionStateCommand;

        bool _needToShowSafeModeNotification;

        /// <summary>
        /// Called both when the driver asks for device approval and when the command runs. It may
        /// be null, and then both paths only log.
        /// </summary>
        private readonly Action _approvalIsRequiredCallback;

        /// <summary>
        /// Holds the per-driver port model; this class only copies its ports into TopologyPorts.
        /// </summary>
        TopologyViewModel<ITopologyDeviceInfo> _topologyVm;

        #endregion Private Fields
        #region Public Methods

        public AttachedDevicesViewModel(Action approvalIsRequiredCallback, IUiDispatcher uiDispatcher) : base(uiDispatcher)
        {
            _approvalIsRequiredCallback = approvalIsRequiredCallback;
            // The TopologyViewModel gets the static builder that turns a driver topology into
            // devices, and the handler it calls when a device is picked in a port.
            _topologyVm = new TopologyViewModel<ITopologyDeviceInfo>(uiDispatcher, _GetTopologyDevicesFromTopology, _DeviceSelectedHandler);
            _topologyVm.TopologyPortsChanged += _TopologyPortsCollectionWasChanged;
        }

        /// <summary>
        /// Rebuilds the visible collection from scratch rather than updating it. Each call creates
        /// new TbtPortInfoForAttached wrappers for every port, in the topology's order.
        /// </summary>
        void _TopologyPortsCollectionWasChanged(object sender, EventArgs e)
        {
            Logger.LogInfo($"Topology was changed, sync the TopologyPorts with the Topology of {_topologyVm.TopologyPorts.Count} ports");

            TopologyPorts.Clear();
            foreach (var p in _topologyVm.TopologyPorts)
            {
                TopologyPorts.Add(new TbtPortInfoForAttached(p));
            }
        }

        /// <summary>
        /// All three topology-related events share one refresh handler, because each one only means
        /// the driver's topology must be read again.
        /// </summary>
        public override void AddDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo($"Adding device listeners for driver: {drv.Id}");

            drv.ApproveDeviceRequired += _ApproveDeviceRequiredHandler;
            drv.DeviceTunneled += _RefreshTopologyHandler;
            drv.TopologyChanged += _RefreshTopologyHandler;
            drv.InterdomainConnectionChanged += _RefreshTopologyHandler;
        }

        /// <summary>
        /// Must detach exactly the handlers attached in AddDriverEventListeners.
        /// </summary>
        public override void RemoveDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo($"Removing device listeners for driver: {drv.Id}");

            drv.ApproveDeviceRequired -= _ApproveDeviceRequiredHandler;
            drv.DeviceTunneled -= _RefreshTopologyHandler;
            drv.TopologyChanged -= _RefreshTopologyHandler;
            drv.InterdomainConnectionChanged -= _RefreshTopologyHandler;
        }

        public override async System.Threading.Tasks.Task OnDriverAddedAsync(IDriverCommunicator drv)
        {
            Logger.LogInfo($"Driver added: {drv.Id}");

            // In safe mode only the notification flag is set, and no endpoints are read for this
            // driver.
            if (await Utilities.GetSafeModeIndicationAsync(drv))
            {
                await EnqueueToUiThread(() => NeedToShowSafeModeNotification = true);
            }
            else
            {
                await _UpdateEndPointsForDriverAsync(drv);
            }
        }

        public override async System.Threading.Tasks.Task OnDriverRemovedAsync(IDriverCommunicator drv)
        {
            await _topologyVm.OnDriverRemovedAsync(drv);
        }

        #endregion Methods

        #region Live Fields Updaters

        /// <summary>
        /// Runs as an async void event handler, so the event raiser does not wait for the refresh
        /// to finish. The driver is taken from the sender.
        /// </summary>
        async void _RefreshTopologyHandler(object sender, DriverEventArgs e)
        {
            Logger.LogInfo($"{e.EventFromDriver.m_event} event is arrived");
            await _UpdateEndPointsForDriverAsync(sender as IDriverCommunicator);
        }

        void _ApproveDeviceRequiredHandler(object sender, System.EventArgs e)
        {
            Logger.LogInfo("approve devices event is arrived");
            if (_approvalIsRequiredCallback == null)
            {
                Logger.LogWarn("The view is not listening!");
                return;
            }

            _approvalIsRequiredCallback();
        }

        /// <summary>
        /// This is the command's execute action. It uses the same callback as approval events, so a
        /// state change goes through the view's approval flow.
        /// </summary>
        void _ChangeConnectionStateHandler()
        {
            if (_approvalIsRequiredCallback == null)
            {
                Logger.LogErr("Approval is required, need to move to other window, but the view isn't listening!");
                return;
            }

            _approvalIsRequiredCallback();
        }

        /// <summary>
        /// The order matters. Clearing the selection first disables the command while the ports are
        /// rebuilt. Reselection runs only after the update has finished, on the UI thread, so it
        /// sees the refreshed TopologyPorts.
        /// </summary>
        async System.Threading.Tasks.Task _UpdateEndPointsForDriverAsync(IDriverCommunicator drv)
        {
            await base.EnqueueToUiThread(() => { SelectedDevice = null; });

            await _topologyVm.UpdatePortsWithDevicesForDriver(drv);

            await base.EnqueueToUiThread(() => _UpdateSelectedDevice());
        }

        /// <summary>
        /// A device already selected in any port takes priority and is copied into SelectedDevice.
        /// Otherwise the first device of the first port that has devices gets selected.
        /// </summary>
        void _UpdateSelectedDevice()
        { 
            // Handle the scenario the user already please some device and don't want to be selected
            foreach (var tp in TopologyPorts)
            {
                if(tp.SelectedDevice != null)
                {
                    Logger.LogInfo($"Device {tp.SelectedDevice.DeviceName} is already selected, no need to select from code.");
                    SelectedDevice = tp.SelectedDevice;
                    return;
                }
            }

            // Example: port 1 has no devices and port 2 has A and B, with nothing selected. Port 2
            // gets index 0 and device A. This branch sets only the port's selection, not
            // SelectedDevice directly. If no port has devices, SelectedDevice stays null from the
            // earlier clear.
            foreach (var tp in TopologyPorts)
            {
                if(tp.Devices.Count > 0)
                {
                    Logger.LogInfo($"Found a port - {tp.PortNum} with devices, select the first one in it");

                    //Select the first device of the first port that has devices
                    tp.SelectedIndex = 0;
                    tp.SelectedDevice = tp.Devices.First();
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps at most one selection across all ports, matching ports by PortNum. Every other
        /// port's selection is cleared, and SelectedDevice takes the sender port's device.
        /// </summary>
        void _DeviceSelectedHandler(object sender, EventArgs e)
        {
            var port = sender as TbtPortInfo<ITopologyDeviceInfo>;
            Logger.LogInfo($"Device is selected in portnum - {port.PortNum}");

            if (port == null)
            {
                Logger.LogErr("The sender must be of type TbtPortInfo");
            }
            //clear the selection in all the ports and set the selected device in the VM
            foreach (var p in _topologyVm.TopologyPorts)
            {
                if (p.PortNum != port.PortNum)
                {
                    p.ClearSelectedDevice();
                }
            }

            SelectedDevice = port.SelectedDevice;
        }

        #endregion Live Fields Updaters

        #region Topology

        /// <summary>
        /// A null topology gives an empty list. Endpoints are added first, followed by interdomain
        /// connections whose state is Connected; all other connections are dropped. Example: two
        /// endpoints, one connected link and one disconnected link give three devices.
        /// </summary>
        static List<ITopologyDeviceInfo> _GetTopologyDevicesFromTopology(IDriverCommunicator drv, TopologyInfo topology)
        {
            var devices = new List<ITopologyDeviceInfo>();

            if (topology == null)
            {
                Logger.LogWarn("Received empty topology");
                return devices;
            }

            Logger.LogInfo($"Getting topology devices fro driver: {drv.Id} from topology with {topology.m_endPoints.Count} endpoints");

            foreach (var ep in topology.m_endPoints)
            {
                // The raw state value is cast to EndPointInfo.State, and the power code is turned
                // into a localized label.
                var epTopology = new EndPointTopologyInfo
                    (
                        drv, ep.m_vendorName, ep.m_modelName, ep.m_uniqueID, (EndPointInfo.State)ep.m_state, _GetPowerModeString(ep.m_devicePower), ep.m_routeString
                    );

                devices.Add(epTopology);
            }

            foreach (var ic in topology.m_interDomainConnections)
            {
                if (ic.m_state == (uint)InterDomainConnectionInfo.State.Connected)
                {
                    var p2p = new P2PTopologyInfo(drv, ic.m_remoteHostName, ic.m_routeString);

                    devices.Add(p2p);
                }
            }

            return devices;
        }

        /// <summary>
        /// Maps 0 to self-powered, and both 1 and 2 to bus-powered. Any other code, such as 7,
        /// gives the unknown label.
        /// </summary>
        static string _GetPowerModeString(uint powerMode)
        {
            switch (powerMode)
            {
                case 0:
                    return "DEVICE_POWER_SELF".GetLocalized();

                case 1:
                case 2:
                    return "DEVICE_POWER_BUS".GetLocalized();

                default:
                    return "POWER_MODE_UNKNOWN".GetLocalized();
            }
        }

        #endregion Others
    }

    public sealed class EndPointTopologyInfo : TbtEndPointWithState, ITopologyDeviceInfo
    {
        /// <summary>
        /// Used to construct port endpoints contained in topologies received from FW driver
        /// </summary>
        public EndPointTopologyInfo(IDriverCommunicator drv, string vendorName, string modelName, byte[] uid, EndPointInfo.State state, string powerMode,  byte[] rs) 
            : base(drv, vendorName, modelName, uid, state, rs)
        {
            PowerMode = powerMode;
        }

        public string TbtLogo => "ms-appx:///Assets/Square44x44Logo.altform-unplated_targetsize-32.png";

        /// <summary>
        /// Any state other than Tunneled is shown as rejected.
        /// </summary>
        public string ConnectionStatus => (StateVal == EndPointInfo.State.Tunneled) ? "EP_STATE_TUNNELED".GetLocalized() : "EP_STATE_REJECTED".GetLocalized();

        public string PowerMode { get; }

        public bool IsInterdomain => false; // end point is, by definition, not interdomain device
    }

    public sealed class P2PTopologyInfo : TbtDeviceBase, ITopologyDeviceInfo
    {
        /// <summary>
        /// The base class receives the name and an empty string. The name is also stored in this
        /// class's own DeviceName.
        /// </summary>
        public P2PTopologyInfo(IDriverCommunicator drv, string deviceName, byte[] rs) : base(drv, deviceName, "", rs)
        {
            DeviceName = deviceName;
        }

        public string TbtLogo => "ms-appx:///Assets/P2P44x44Logo.altform-unplated_targetsize-32.png";

        public string DeviceName { get; }  // A p2p device has a unique name but have no vendor and model info associated

        public string ConnectionStatus => "EP_STATE_CONNECTED".GetLocalized();

        public string PowerMode => ""; // not relevant for p2p

        public bool IsInterdomain => true; // p2p isn't endpoints, by definition it is an interdomain device
    }

    /// <summary>
    /// Wraps a TbtPortInfo for the attached-devices view; all its properties read and write the
    /// wrapped port.
    /// </summary>
    public sealed class TbtPortInfoForAttached : Observable
    {
        public uint PortNum => _port.PortNum;

        public ObservableCollection<ITopologyDeviceInfo> Devices => _port.Devices;

        public int SelectedIndex
        {
            get => _port.SelectedIndex;
            set => _port.SelectedIndex = value;
        }

        public ITopologyDeviceInfo SelectedDevice
        {
            get => _port.SelectedDevice;
            set => _port.SelectedDevice = value;
        }

        public TbtPortInfoForAttached(TbtPortInfo<ITopologyDeviceInfo> port)
        {
            _port = port;
            // Any property change on the wrapped port raises change notices for all three
            // forwarded properties, whichever one actually changed.
            _port.PropertyChanged += _PortPropertyChangedHandler;
        }

        void _PortPropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Logger.LogInfo("Port properties were changed, refresh the UI visible port");
            RaisePropertyChanged(nameof(Devices));
            RaisePropertyChanged(nameof(SelectedIndex));
            RaisePropertyChanged(nameof(SelectedDevice));
        }

        /// <summary>
        /// Compares references, so it is true only for the exact port instance this wrapper holds.
        /// </summary>
        internal bool IsSame(TbtPortInfo<ITopologyDeviceInfo> port)
        {
            return port == _port;
        }
        readonly TbtPortInfo<ITopologyDeviceInfo> _port;
    }
}
