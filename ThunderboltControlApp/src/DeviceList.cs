using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Devices.Custom;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI.Xaml;
using System.Collections.ObjectModel;
using ThunderboltControlApp.Views;

namespace ThunderboltControlApp
{
    //
    // Centeralized list for managing devices
    //
    sealed class DeviceList
    {
        // Singular list of devices
        public static DeviceList Current { get; private set; } = new DeviceList();

        /// <summary>
        /// Runs once, on the first use of DeviceList. It needs Application.Current to exist already
        /// so the suspend and resume handlers can be attached. The watcher is created here but does
        /// not start until StartTBTWatcher is called.
        /// </summary>
        static DeviceList()
        {

            // Single device list for all the pages to use
            Current.InitDeviceWatcher();
            Application.Current.Suspending += new SuspendingEventHandler(Current.SuspendDeviceWatcher);
            Application.Current.Resuming += new EventHandler<Object>(Current.ResumeDeviceWatcher);

        }

        //
        // Lists of thunderbolt devices found on the system.
        //
        public ObservableCollection<DeviceListEntry> TBTDevices { get { return m_TBTDevices; } }

        public CustomDevice GetSelectedDevice()
        {
            return m_TBTDevice;
        }
        public string GetSelectedDeviceId()
        {
            return m_TBTDeviceId;
        }
        public void SetSelectedDevice(string Id, CustomDevice Device)
        {
            //
            // Notify the closing of any previously set TBT device
            //
            if (m_TBTDevice != null && DeviceClosing != null)
            {
                // This fires for the old device before the fields are overwritten, so handlers can
                // still reach the outgoing handle through GetSelectedDevice. Clearing the
                // selection also fires it when a device was set.
                DeviceClosing(this, new EventArgs());
            }

            m_TBTDevice = Device;
            m_TBTDeviceId = Id;
        }

        public void ClearSelectedDevice()
        {
            SetSelectedDevice(null, null);
        }

        public void StartTBTWatcher()
        {
            if (WatcherStarted)
                return;

            // Reset the matched flag of the entries in the device list. The watcher sets it again for the devices it finds.
            App.CurrentEx.Log("Starting device watcher", App.Verbosity.High);
            // Entries that already exist are only marked Matched again. They are not added a
            // second time, so running this loop again on resume does not duplicate the list.
            foreach (DeviceListEntry entry in m_TBTDevices)
            {
                entry.Matched = false;
            }

            // Mark the Watcher as started and compare the devices found on the system against the ones on the list
            WatcherStarted = true;
            m_TBTWatcher.Start();
        }

        public void StopTBTWatcher()
        {
            App.CurrentEx.Log("Stopping TBT watcher", App.Verbosity.High);
            m_TBTWatcher.Stop();
            WatcherStarted = false;
        }

        public event EventHandler DeviceClosing;

        //
        // Member variables
        //
        private ObservableCollection<DeviceListEntry> m_TBTDevices = new ObservableCollection<DeviceListEntry>();
        private CustomDevice m_TBTDevice = null;
        private string m_TBTDeviceId;

        public bool WatcherStarted = false;
        private DeviceWatcher m_TBTWatcher;

        //
        // True if the watcher was suspended due to the app being closed or something like that.
        //
        private bool m_WatcherSuspended = false;

        //
        // The list of events we use to perform the Device Manager logic. 
        //
        private void InitDeviceWatcher()
        {
            // The selector matches interfaces of the custom device class with the driver's
            // interface GUID. Only those interfaces reach the Added and Removed handlers.
            string SelectedTBTHandleSelector = CustomDevice.GetDeviceSelector(drivers_api.IoctlDefs.DeviceInterfaceGuid);

            // Retrieve information for devices exposing the Thunderbolt device interface.
            m_TBTWatcher = DeviceInformation.CreateWatcher(SelectedTBTHandleSelector, new String[] { "System.Devices.DeviceInstanceId" });

            m_TBTWatcher.Added += new TypedEventHandler<DeviceWatcher, DeviceInformation>(OnTBTAdded);
            m_TBTWatcher.Removed += new TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>(OnTBTRemoved);
            m_TBTWatcher.EnumerationCompleted += new TypedEventHandler<DeviceWatcher, Object>(OnTBTEnumerationComplete);
        }


        //
        // All the callback functions are called on the thread pool.
        // Note that these callbacks need to be synchronized with the UI elements, which cannot be
        // called from the thread pool, and only from the main UI thread.
        //

        private void OnTBTAdded(DeviceWatcher sender, DeviceInformation devInterface)
        {
            // This runs on a thread-pool thread. Any exception, including one raised when the UI
            // is touched from here, is logged and swallowed so the watcher keeps running.
            try
            {
                // Find the device that was added
                DeviceListEntry entry = FindInList(devInterface.Id);

                // Check to see if found it in the list, otherwise add it.
                if (entry != null)
                {
                    entry.Matched = true;
                }
                else
                {
                    // A new entry is created only when no entry has the same interface Id. A
                    // repeated Added event for one Id only sets Matched again.
                    entry = new DeviceListEntry(devInterface);
                    TBTDevices.Add(entry);
                    App.CurrentEx.Log("Thunderbolt Device Added", App.Verbosity.High);

                    // Once the first device is found, emit an event to start the proceedural display of the UI
                    TopologyPage.Current.TbtDeviceFound();
                }

            }
            catch (Exception e)
            {
                App.CurrentEx.Log("Thunderbolt Device Added Error: " + e.Message, App.Verbosity.High);
            }

        }

        private void OnTBTRemoved(DeviceWatcher sender, DeviceInformationUpdate devInformation)
        {
            try
            {
                string id = devInformation.Id;

                // Find the device that was removed
                DeviceListEntry entry = FindInList(id);

                // Check to see if found it in the list
                if (entry != null)

                {
                    // The selection is cleared before the entry is removed. This releases the
                    // cached handle while the list still holds the entry.
                    App.CurrentEx.Log($"OnTBTRemoved: {id} removed", App.Verbosity.High);

                    // Clear the selected device, which releases the cached handle
                    Current.ClearSelectedDevice();
                    App.CurrentEx.Log("TBT Host controller Handle Closed", App.Verbosity.High);

                    // Then remove the device from the list.
                    TBTDevices.Remove(entry);
                }

                // Since the TBT device has been removed, we should exit the app when this happens
                App.CurrentEx.AppExit();

            }
            catch (Exception e)
            {
                App.CurrentEx.Log("Thunderbolt Device Removed Error: " + e.Message, App.Verbosity.High);
            }
        }

        private void OnTBTEnumerationComplete(DeviceWatcher sender, Object args)
        {
        }

        // Try to find the selected device in the watcher list based on id
        private DeviceListEntry FindInList(string id)
        {
            // Returns null when there is no match. Ids are compared with ordinal string equality.
            return TBTDevices.FirstOrDefault(entry => entry.Id == id);
        }

        // Pause the watcher when the app is suspended/minimized
        private void SuspendDeviceWatcher(object sender, SuspendingEventArgs e)
        {
            if (WatcherStarted)
            {
                // Stores whether the watcher was running before the suspend. Resume restarts it
                // only when this flag was set, so a watcher that was already stopped stays stopped
                // after resuming.
                m_WatcherSuspended = WatcherStarted;
                StopTBTWatcher();
            }
        }

        // Resume the watcher when the app is unsuspended/unminimized
        private void ResumeDeviceWatcher(object sender, Object e)
        {
            if (m_WatcherSuspended)
            {
                // StartTBTWatcher returns early when WatcherStarted is true. Suspend sets it to
                // false through StopTBTWatcher, so this call does restart the watcher.
                StartTBTWatcher();
                m_WatcherSuspended = false;
            }
        }
    }
}
