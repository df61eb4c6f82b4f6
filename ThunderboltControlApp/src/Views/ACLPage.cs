/*
 * Shows the approved-connection list that the selected Thunderbolt device reports and lets the
 * user remove one entry or all of them. Navigating to the page, or calling UpdateACL, runs
 * GetACLFromDriver. It reads the list and the topology from the driver through two IOCTLs, marks
 * the entries whose unique ID is among the current endpoints as attached, refills ACLDevices and
 * shows either the filled panel or the empty panel. A list click or the remove-all button opens a
 * confirmation dialog. Confirming sends removal IOCTLs through RemoveDeviceFromACL and then
 * reloads the list. DeviceToRemove carries the clicked ID from the click to the confirm handler.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml;
using drivers_api;
using Windows.Devices.Custom;

namespace ThunderboltControlApp.Views
{
    public sealed partial class ACLPage : Page, INotifyPropertyChanged
    {
        #region Notify Props
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the value actually differs, comparing with
        /// Object.Equals so that two nulls count as equal.
        /// </summary>
        private void Set<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Object.Equals(storage, value))
            {
                return;
            }
            storage = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        public enum RemoveChoice
        {
            One,
            All
        }

        /// <summary>
        /// Rebuilt from the driver's reply on every reload. RemoveAllFromAcl also edits it directly
        /// between reloads.
        /// </summary>
        private ObservableCollection<ACLDeviceInfo> ACLDevices;

        /// <summary>
        /// A single request object shared by ListView_ItemClick, which writes the ID, and
        /// RemoveFromACLButton_Click, which sends it.
        /// </summary>
        private RemoveApprovedConnectionFromAcl DeviceToRemove;

        /// <summary>
        /// Set in the constructor so that code outside the page can reach the most recently created
        /// instance, for example to call UpdateACL.
        /// </summary>
        public static ACLPage Current = null;
        public ACLPage()
        {
            InitializeComponent();
            ACLDevices = new ObservableCollection<ACLDeviceInfo>();
            DeviceToRemove = new RemoveApprovedConnectionFromAcl();
            ACLPage.Current = this;
        }
        protected sealed override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            GetACLFromDriver();
        }

        /// <summary>
        /// Dispatches to UI thread
        /// </summary>
        public void UpdateACL()
        {
            if (Dispatcher.HasThreadAccess)
            {
                _UpdateACL();
            }
            else
            {
                // RunAsync is not awaited, so a caller off the UI thread returns before the reload
                // has run.
                Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.High, () =>
                {
                    _UpdateACL();
                });
            }
        }


        public void _UpdateACL()
        {
            GetACLFromDriver();
            // With no argument, CallerMemberName fills in "_UpdateACL" as the property name that
            // listeners receive.
            NotifyPropertyChanged();
        }

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="propertyName">
        /// Name of the property used to notify listeners.  This
        /// value is optional and can be provided automatically when invoked from compilers
        /// that support <see cref="CallerMemberNameAttribute"/>.
        /// </param>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public async void GetACLFromDriver()
        {
            CustomDevice tbtDevice = DeviceList.Current.GetSelectedDevice();
            // Both panels are collapsed first, so every early return or exception below leaves
            // neither the filled panel nor the empty panel visible.
            ACLNotEmpty.Visibility = Visibility.Collapsed;
            ACLEmpty.Visibility = Visibility.Collapsed;
            // The driver writes its reply into this buffer. Its size caps how much of the list can
            // be returned.
            byte[] inBuf = new byte[8192]; // or some other size based on usage conditions
            try
            {
                // The null check sits inside the try, so a missing device is logged and the method
                // returns with both panels still hidden.
                if (tbtDevice == null)
                {
                    App.CurrentEx.Log($"Getting ACL error: TBT device is not set", App.Verbosity.High);
                    return;
                }

                if (App.HostInfo != null && App.HostInfo.m_inSafeMode)
                {
                    App.CurrentEx.Log($"Getting ACL error: Host is in safe mode", App.Verbosity.High);
                    return;
                }

                App.CurrentEx.Log($"Getting ACL Info", App.Verbosity.High);
                // The first IOCTL sends no input and fills inBuf with the serialized
                // approved-connections list.
                await tbtDevice.SendIOControlAsync(IoctlDefs.GetApprovedConnectionsListIoctl, null, inBuf.AsBuffer());
                DriverApiInputStream inputStream = new DriverApiInputStream(new MemoryStream(inBuf));
                ApprovedConnectionsList aclInfo = new ApprovedConnectionsList();
                // If parsing fails, the method returns before ACLDevices is cleared, so the
                // previous entries stay in the collection.
                if (aclInfo.Deserialize(inputStream))
                {
                    App.CurrentEx.Log($"ACL info de serialization Successful", App.Verbosity.High);
                }
                else
                {
                    App.CurrentEx.Log($"ACL Info de serialization Error", App.Verbosity.High);
                    return;
                }

                // A fresh zeroed buffer means the topology parse cannot pick up bytes left over
                // from the longer of the two replies.
                inBuf = new byte[8192]; // or some other size based on usage conditions
                App.CurrentEx.Log($"Getting Topology Info for ACL", App.Verbosity.High);
                await tbtDevice.SendIOControlAsync(IoctlDefs.GetTBTInfoIoctl, null, inBuf.AsBuffer());
                inputStream = new DriverApiInputStream(new MemoryStream(inBuf));
                TopologyInfo topoInfo = new TopologyInfo();
                if (topoInfo.Deserialize(inputStream))
                {
                    App.CurrentEx.Log($"Topology info de serialization Successful", App.Verbosity.High);
                }
                else
                {
                    App.CurrentEx.Log($"Topology Info de serialization Error", App.Verbosity.High);
                    return;
                }

                ACLDevices.Clear();
                foreach (var approvedDevice in aclInfo.m_approvedConnections)
                {
                    bool isAttached = false;
                    // The probe endpoint sets only m_uniqueID, so the attached flag depends on how
                    // EndPointInfo compares instances in Contains.
                    if (topoInfo.m_endPoints.Contains(new EndPointInfo { m_uniqueID = approvedDevice.m_uniqueID.AsBuffer().ToArray() }))
                    {
                        isAttached = true;
                    }
                    ACLDevices.Add(new ACLDeviceInfo
                    {
                        VendorName = approvedDevice.m_vendorName,
                        ModelName = approvedDevice.m_modelName,
                        DeviceName = approvedDevice.m_vendorName + " " + approvedDevice.m_modelName,
                        UniqueID = approvedDevice.m_uniqueID.AsBuffer().ToArray(),
                        _IsAttached = isAttached
                    });
                }
                if(ACLDevices.Count > 0)
                {
                    // Only ever enabled here; an empty list leaves the button in whatever state it
                    // already had.
                    RemoveAllButton.IsEnabled = true;
                    ACLNotEmpty.Visibility = Visibility.Visible;
                }
                else
                {
                    ACLEmpty.Visibility = Visibility.Visible;
                }
                aclInfo = null;
            }
            catch (Exception ex)
            {
                App.CurrentEx.Log($"Failed on Update ACL: {ex.Message}", App.Verbosity.High);
            }
        }
        /// <summary>
        /// Returns true once the IOCTL call completes without throwing and false if anything
        /// throws. Callers use the result to decide whether to go on.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RemoveDeviceFromACL(RemoveApprovedConnectionFromAcl deviceToRemove)
        {
            bool requestSent = false;
            try
            {
                CustomDevice tbtDevice = DeviceList.Current.GetSelectedDevice();
                // The request is serialized into a fixed 2048-byte scratch buffer.
                byte[] outBuf = new byte[2048]; // or some other size based on usage conditions

                DriverApiOutputStream outputStream = new DriverApiOutputStream(new MemoryStream(outBuf));
                deviceToRemove.Serialize(outputStream);
                Windows.Storage.Streams.IBuffer inputBuffer = outBuf.AsBuffer();
                // Trims the buffer to the bytes actually written, so the driver receives only the
                // serialized request. For example, if Serialize wrote 24 bytes, the driver sees 24
                // bytes rather than 2048.
                inputBuffer.Length = ((uint)outputStream.GetLength());
                await tbtDevice.SendIOControlAsync(IoctlDefs.RemoveApprovedConnectionIoctl, inputBuffer, null);
                requestSent = true;

                App.CurrentEx.Log($"Remove From ACL sent", App.Verbosity.High);
            }
            catch (Exception ex)
            {
                App.CurrentEx.Log($"Error Sending Remove Device From ACL: {ex.Message}", App.Verbosity.High);
            }

            return requestSent;
        }

        /// <summary>
        /// Removes entries one at a time, last to first. Each request is awaited before its ID is
        /// overwritten, which lets one request object be reused.
        /// </summary>
        private async void RemoveAllFromAcl()
        {
            RemoveApprovedConnectionFromAcl deviceToRemove = new RemoveApprovedConnectionFromAcl();

            try
            {
                // Walking backwards keeps RemoveAt(i) from shifting the entries not yet visited.
                // With 3 entries the order is i = 2, 1, 0.
                for (int i = ACLDevices.Count - 1; i >= 0; i--)
                {
                    deviceToRemove.m_uniqueID = ACLDevices[i].UniqueID.AsBuffer().ToArray();
                    if (!await RemoveDeviceFromACL(deviceToRemove))
                    {
                        // Stops at the first failed send, leaving that entry and every earlier one
                        // in the collection.
                        break;
                    }
                    ACLDevices.RemoveAt(i);
                }
                // Reloads from the driver, so the page ends up showing what the driver actually
                // holds, however many sends succeeded.
                GetACLFromDriver();
            }
            catch (Exception ex)
            {
                App.CurrentEx.Log($"Error removing all from ACL: {ex.Message}", App.Verbosity.High);
            }
        }

        /// <summary>
        /// Events
        /// </summary>
        private void ListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            var item = (ACLDeviceInfo)e.ClickedItem;
            if(item.UniqueID != null)
            {
                // The ID is copied into the shared request only when the item has one; the confirm
                // button later sends whatever that request holds.
                DeviceToRemove.m_uniqueID = item.UniqueID.AsBuffer().ToArray();
            }
            
            // Hiding both dialogs first ensures that only the dialog for the chosen action is
            // visible.
            HideRemoveDialog();
            ShowRemoveDialog(RemoveChoice.One);
        }

        private void RemoveAll_Click(object sender, RoutedEventArgs e)
        {
            HideRemoveDialog();
            ShowRemoveDialog(RemoveChoice.All);
        }

        private async void RemoveFromACLButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The returned success flag is ignored; the dialog closes and the list reloads
                // either way.
                await RemoveDeviceFromACL(DeviceToRemove);
                HideRemoveDialog();
                GetACLFromDriver();
            }
            catch (Exception ex)
            {
                App.CurrentEx.Log($"Error Sending Remove Device From ACL: {ex.Message}", App.Verbosity.High);
            }
        }

        private void RemoveAllConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // RemoveAllFromAcl is async void, so the dialog hides as soon as the first removal
            // starts awaiting, before the loop has finished.
            RemoveAllFromAcl();
            HideRemoveDialog();
        }

        private void CancelRemoval_Click(object sender, RoutedEventArgs e)
        {
            HideRemoveDialog();
        }

        private void CancelAllRemovalButton_Click(object sender, RoutedEventArgs e)
        {
            HideRemoveDialog();
        }

        /// <summary>
        /// Runs directly on the UI thread and otherwise queues the work on the dispatcher without
        /// waiting for it.
        /// </summary>
        public void ShowRemoveDialog(RemoveChoice choice)
        {
            if (Dispatcher.HasThreadAccess)
            {
                _ShowRemoveDialog(choice);
            }
            else
            {
                Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    _ShowRemoveDialog(choice);
                });
            }
        }

        public void _ShowRemoveDialog(RemoveChoice choice)
        {
            switch (choice)
            {
                case RemoveChoice.One:
                    RemoveDeviceDialog.Visibility = Visibility.Visible;
                    break;
                case RemoveChoice.All:
                    RemoveAllDevicesDialog.Visibility = Visibility.Visible;
                    break;
                // RemoveChoice has only One and All, so this branch leaves the dialogs unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Uses the same marshaling as ShowRemoveDialog. A call from another thread returns before
        /// the dialogs are hidden.
        /// </summary>
        public void HideRemoveDialog()
        {
            if (Dispatcher.HasThreadAccess)
            {
                _HideRemoveDialog();
            }
            else
            {
                Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    _HideRemoveDialog();
                });
            }
        }
        public void _HideRemoveDialog()
        {
            RemoveDeviceDialog.Visibility = Visibility.Collapsed;
            RemoveAllDevicesDialog.Visibility = Visibility.Collapsed;
        }
    }
}
