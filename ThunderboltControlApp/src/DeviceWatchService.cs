/*
 * Tracks devices that expose the driver's interface class and raises DeviceAdded and DeviceRemoved
 * as they come and go. A static constructor creates the single shared instance and wires the
 * handlers of its DeviceWatcher. A flag guards starting and stopping, and stopping also empties
 * the device list. Both callbacks look up entries by interface Id, so repeated arrivals and
 * unknown removals raise no event.
 */
using Windows.Devices.Enumeration;
using Windows.Devices.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using drivers_api;

namespace ThunderboltControlApp
{
    internal sealed class DeviceWatchService
    {
        // Instance variables
        private DeviceWatcher m_Watcher;
        public static DeviceWatchService Current { get; private set; }
        /// <summary>
        /// Holds one entry per interface Id; it is cleared on stop so that devices reported again
        /// after a restart are not skipped as duplicates.
        /// </summary>
        private List<DeviceListEntry> m_DeviceList = new List<DeviceListEntry>();
        public event EventHandler<OnDeviceWatcherChangeEventArgs> DeviceAdded;
        public event EventHandler<OnDeviceWatcherChangeEventArgs> DeviceRemoved;

        // Watcher status to keep track of the run integrity of the app
        private bool WatcherStarted;

        /// <summary>
        /// InitDeviceWatcher runs here so the Added and Removed handlers are attached before anyone
        /// can call StartDeviceWatcher.
        /// </summary>
        static DeviceWatchService()
        {
            Logger.LogInfo("Constructor");

            Current = new DeviceWatchService();
            Current.InitDeviceWatcher();
        }

        public void StartDeviceWatcher()
        {
            // The flag makes repeated start calls no-ops instead of starting a watcher that is
            // already running.
            if (WatcherStarted == false)
            {
                Logger.LogInfo("Starting device watcher");
                WatcherStarted = true;
                m_Watcher.Start();
            }
        }

        public void StopDeviceWatcher()
        {
            if (WatcherStarted == true)
            {
                Logger.LogInfo("Stopping device watcher");
                m_Watcher.Stop();
                WatcherStarted = false;
                m_DeviceList.Clear();
            }
            else
            {
                Logger.LogWarn("Called to stop device watcher with nothing to stop");
            }
        }

        private void InitDeviceWatcher()
        {
            // The selector matches interfaces registered under the driver's interface GUID, and
            // the property list asks for each device's instance Id alongside the interface data.
            string Selector = CustomDevice.GetDeviceSelector(IoctlDefs.DeviceInterfaceGuid);
            String[] Properties = { "System.Devices.DeviceInstanceId" };
            m_Watcher = DeviceInformation.CreateWatcher(Selector, Properties);

            // Add Event Handlers
            m_Watcher.Added += OnDeviceAdded;
            m_Watcher.Removed += OnDeviceRemoved;
        }

        private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation devInterface)
        {
            try
            {
                // If the device exists in our list already, don't add it again
                DeviceListEntry entry = FindInList(devInterface.Id);
                if (entry != null)
                {
                    return; // Already in list, do nothing
                }

                // Add the device to the device list
                entry = new DeviceListEntry(devInterface);
                m_DeviceList.Add(entry);

                // Notify App device has been added
                DeviceAdded?.Invoke(this, new OnDeviceWatcherChangeEventArgs(devInterface.Id));

                // Log
                Logger.LogInfo($"Device {devInterface.Id} Added");
            }
            catch (Exception error)
            {
                // Failures are logged rather than rethrown into the watcher's callback; the list
                // and events stay as they were at the point of failure.
                Logger.LogErr("Device Adding Error: " + error.Message);
                return;
            }
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate devInformation)
        {
            try
            {
                string id = devInformation.Id;

                DeviceListEntry entry = FindInList(id);
                // Ids not in the list, such as ones dropped by a stop, are ignored, so
                // DeviceRemoved is raised only for entries that DeviceAdded announced earlier.
                if (entry != null)
                {
                    Logger.LogInfo($"OnDeviceRemoved: {id} removed");

                    m_DeviceList.Remove(entry);

                    // Notify App device has been removed
                    DeviceRemoved?.Invoke(this, new OnDeviceWatcherChangeEventArgs(id));
                }
            }
            catch (Exception error)
            {
                Logger.LogErr("Device Removed Error: " + error.Message);
                return;
            }
        }

        private DeviceListEntry FindInList(string id)
        {
            // Linear search by exact string match on Id; returns null when no entry matches.
            return m_DeviceList.FirstOrDefault(entry => entry.Id == id);
        }
    }
}
