/*
 * Keeps a single process-wide list of driver communicators in step with DeviceWatchService. The
 * static constructor builds the instance, subscribes to the device added and removed notifications
 * and starts the watcher. An addition creates a communicator through the factory, a removal looks
 * one up by Id, and each change raises Changed with Add or Remove args. Clear stops the watcher
 * and empties the list, Populate starts the watcher again, and the static helpers start or stop
 * the monitors of a given set of communicators.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;

namespace ThunderboltControlApp.Models
{
    sealed class DriverList
    {
        /// <summary>
        /// Each single add, remove or lookup call takes the collection's lock.
        /// </summary>
        private IList<IDriverCommunicator> _drivers = new System.Collections.Generic.SynchronizedCollection<IDriverCommunicator>();
        public EventHandler<NotifyCollectionChangedEventArgs> Changed;
        static internal DriverList Current { get; private set; }

        internal IList<IDriverCommunicator> Drivers
        {
            get { return _drivers; }
        }

        /// <summary>
        /// Read at each addition, so a new value affects only communicators created after it is
        /// set.
        /// </summary>
        public static bool SystemActivated { get; internal set; }

        /// <summary>
        /// Runs on first use of DriverList, so touching Current also starts device watching.
        /// </summary>
        static DriverList()
        {
            Logger.LogInfo("constructor");
            Current = new DriverList();
            DeviceWatchService.Current.DeviceAdded += Current._OnDriverAddition;
            DeviceWatchService.Current.DeviceRemoved += Current._OnDriverRemoval;
            DeviceWatchService.Current.StartDeviceWatcher();
        }

        internal void Clear()
        {
            Logger.LogInfo("cleaning the drivers list");
            DeviceWatchService.Current.StopDeviceWatcher();

            List<IDriverCommunicator> removedDrivers = new List<IDriverCommunicator>();
            // Reverse copies the items before yielding them, so removing during the loop does not
            // disturb the enumeration. The single Remove event then lists the drivers last to
            // first, and their monitors are not stopped here.
            foreach (IDriverCommunicator drv in _drivers.Reverse())
            {
                _drivers.Remove(drv);
                removedDrivers.Add(drv);
            }                
            Changed?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedDrivers));
        }

        internal void Populate()
        {
            Logger.LogInfo("Start populating the drivers list");
            DeviceWatchService.Current.StartDeviceWatcher();
        }

        internal static async Task StartDriversMonitorsAsync(IEnumerable<IDriverCommunicator> drivers)
        {
            // Starts all monitors at once; WhenAll completes after every start has finished and
            // rethrows if any of them failed.
            await Task.WhenAll(drivers.Select(drv => drv.StartDriverMonitorAsync()));
        }

        internal static async Task StopDriversMonitorsAsync(IEnumerable<IDriverCommunicator> drivers)
        {
            await Task.WhenAll(drivers.Select(drv => drv.StopDriverMonitorAsync()));
        }

        /// <summary>
        /// Async void, so a failure to open the device or read its API version is logged here and
        /// no communicator is added.
        /// </summary>
        private async void _OnDriverAddition(object sender, OnDeviceWatcherChangeEventArgs e)
        {
            Logger.LogInfo("Driver added : " + e.Id);
            IDriverCommunicator drv;
            try
            {
                drv = await DriverCommunicatorsFactory.CreateDriverCommunicatorAsync(e.Id, SystemActivated);
            }
            catch (Exception ex)
            {
                Logger.LogErr($"Failed to create a communicator for the driver with id {e.Id}: {ex.Message}");
                return;
            }
            // Reached only when the factory succeeded.
            _drivers.Add(drv);
            var addedDrivers = new List<IDriverCommunicator>() { drv };
            Changed?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedDrivers));
        }

        private void _OnDriverRemoval(object sender, OnDeviceWatcherChangeEventArgs e)
        {
            Logger.LogInfo("Driver removed : " + e.Id);
            // Matched by Id; an Id that is not in the list is only logged.
            var drv = _drivers.FirstOrDefault(entry => entry.Id == e.Id);

            if (drv != null)
            {
                _drivers.Remove(drv);
                var removedDrivers = new List<IDriverCommunicator>() { drv };
                Changed?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedDrivers));
            }
            else
            {
                Logger.LogErr($"OnDriverRemoval the driver with id {e.Id} doesn't exist!");
            }
        }
    }
}
