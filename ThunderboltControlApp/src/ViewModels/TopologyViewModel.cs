/*
 * Keeps a flat list of ports across controllers, each holding its attached devices. For a driver,
 * the controller number, first port and device info come from cached Try getters or, when not
 * cached, from async queries. The devices come from the supplied _getDevices callback over the
 * driver's topology. Then, on the UI thread, the controller's old ports are dropped, fresh empty
 * ports are created, devices are placed on them by route string, the list is sorted and
 * TopologyPortsChanged is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.ViewModels;

namespace ThunderboltControlApp.ViewModels
{
    sealed class TopologyViewModel<T> where T: class, ITbtDeviceBase
    {
        IUiDispatcher _uiDispatcher;
        Func<IDriverCommunicator, drivers_api.TopologyInfo, List<T>> _getDevices;
        EventHandler _deviceSelectedHandler;
        
        public event EventHandler TopologyPortsChanged;
        /// <summary>
        /// Replaced by a new list on each clean and sort rather than edited in place, so callers
        /// must re-read it after TopologyPortsChanged instead of holding a reference.
        /// </summary>
        internal IList<TbtPortInfo<T>> TopologyPorts { get; private set; } = new List<TbtPortInfo<T>>();

        internal TopologyViewModel(IUiDispatcher uiDispatcher, Func<IDriverCommunicator, drivers_api.TopologyInfo, List<T>> GetDevices, EventHandler deviceSelectedHandler = null)
        {
            _uiDispatcher = uiDispatcher;
            _getDevices = GetDevices;
            _deviceSelectedHandler = deviceSelectedHandler;
        }

        /// <summary>
        /// Adds numOfPorts empty ports numbered from firstPort, each wired to the selection handler
        /// if one was given. For example, firstPort 3 and numOfPorts 2 yield ports 3 and 4.
        /// </summary>
        void _PreparePortsForController(int controllerNum, int firstPort, uint numOfPorts)
        {
            Logger.LogInfo($"Preparing ports for controller {controllerNum}, first port is {firstPort}, number of ports is {numOfPorts}");
            for(var i = firstPort; i < firstPort + numOfPorts; ++i)
            {
                var newPortInfo = new TbtPortInfo<T>();
                newPortInfo.ControllerNum = (uint) controllerNum;
                newPortInfo.PortNum = (uint) i;
                if (_deviceSelectedHandler != null)
                {
                    newPortInfo.DeviceWasSelected += _deviceSelectedHandler;
                }
                TopologyPorts.Add(newPortInfo);
            }
        }

        internal async Task UpdatePortsWithDevicesForDriver(IDriverCommunicator drv)
        {
            Logger.LogInfo("Update ports for driver " + drv.Id);
            var controllerNum = drv.TryGetControllerNum();
            // A negative value from the Try getter means the number is not known yet, so the async
            // query runs instead. Device info follows the same pattern, using null.
            if (controllerNum < 0)
            {
                controllerNum = await drv.GetControllerNumAsync();
            }
            Logger.LogInfo($"ControllerNum for drv : {drv.Id} is {controllerNum}");
            var firstPort = drv.TryGetFirstSystemPortNum();
            if (firstPort < 0)
            {
                firstPort = await drv.GetFirstSystemPortNumAsync();
            }
            Logger.LogInfo($"First port num for drv : {drv.Id} is {firstPort}");
            var devInfo = drv.TryGetDeviceInfo();
            if (devInfo == null)
            {
                devInfo = await drv.GetDeviceInfoAsync();
            }
            Logger.LogInfo("Getting devices to add for drv : " + drv.Id);
            var devicesToAdd = await _GetDevicesToShowAsync(drv);
            Logger.LogInfo($"Got {devicesToAdd.Count} devices to add for driver {drv.Id}");
            if(devicesToAdd.Count == 0)
            {
                Logger.LogInfo($"There are no devices connected");
            }

            // Cleaning before preparing keeps a repeated update for the same controller from
            // doubling its ports, and devices can only be placed after their ports exist.
            await _uiDispatcher.RunAsync(() =>
            {
                Logger.LogInfo("Starting to work synchronously on UI thread");
                _CleanControllerPorts(controllerNum);
                _PreparePortsForController(controllerNum, firstPort, devInfo.m_numberOfPorts);
                devicesToAdd.ForEach(ep => _AddEndPointToPort(controllerNum, firstPort, ep));
                TopologyPorts = TopologyPorts.OrderBy(p => p.PortNum).ToList();
                TopologyPortsChanged.Invoke(this, EventArgs.Empty);
            });            
        }

        async Task<List<T>> _GetDevicesToShowAsync(IDriverCommunicator drv)
        {
            drivers_api.TopologyInfo topology = null;
            try
            {
                topology = await drv.GetTopologyInfoAsync();
            }
            catch(Exception e)
            {
                Logger.LogErr("Failed to get Topology State for driver with id " + drv.Id + ": " + e.Message);
            }
            // If the topology query throws, the error is logged and _getDevices still runs with a
            // null topology, so the callback must accept null.
            return _getDevices(drv, topology);
        }

        internal async Task OnDriverRemovedAsync(IDriverCommunicator drv)
        {
            Logger.LogInfo("Driver with id " + drv.Id + " was removed");
            var controllerNum = await drv.GetControllerNumAsync();
            await _uiDispatcher.RunAsync(() =>
            {
                _CleanControllerPorts(controllerNum);
                TopologyPortsChanged.Invoke(this, EventArgs.Empty);
            });
        }        

        void _CleanControllerPorts(int controllerNum)
        {
            Logger.LogInfo($"Cleaning ports for controller {controllerNum}");
            TopologyPorts = TopologyPorts.Where(p => p.ControllerNum != controllerNum).ToList();
        }

        void _AddEndPointToPort(int controllerNum, int firstPort, T ep)
        {
            Logger.LogInfo($"Adding end point for controller {controllerNum}, first port is {firstPort}, ep - {Utilities.ByteArrToStr(ep.RouteString)}");
            // Integer division maps each pair of values in route string byte 1 to one port: 1 or 2
            // gives firstPort, and 3 or 4 gives firstPort + 1. A value of 0 also gives firstPort,
            // because -1 / 2 truncates to 0.
            var shownPortNum = (ep.RouteString[1] - 1) / 2 + firstPort;
            var portInfo = TopologyPorts.FirstOrDefault(p => p.ControllerNum == controllerNum && p.PortNum == shownPortNum);
            // A device whose computed port is not in the list is logged and dropped rather than
            // added.
            if(portInfo == null)
            {
                Logger.LogErr("Found ep with RS - " + Utilities.ByteArrToStr(ep.RouteString) + ", but there is no port in HR to connect it to");
                return;
            }
            portInfo.Devices.Add(ep);
        }
    }
}
