/*
 * Keeps one list of approved-connection (ACL) entries across all drivers and handles removing them
 * from it. When a driver is added or reports a topology change, _UpdateAclAsync reads that
 * driver's ACL and topology and merges them into ACLDevices on the UI thread, matching entries by
 * unique ID. When a driver goes away, its rows are dropped. Removal takes two steps:
 * RemoveAllCommand or setting DeviceToRemove marks a pending choice, and the confirm commands send
 * the removal to the driver. The ApproveDeviceRequired event is only forwarded to the callback
 * passed in.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Input;
using drivers_api;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class ManageApprovedDevicesViewModel : ViewModelBase
    {
        private ObservableCollection<ACLDeviceInfo> _aclDevices = new ObservableCollection<ACLDeviceInfo>();
        public ObservableCollection<ACLDeviceInfo> ACLDevices
        {
            get => _aclDevices;
            set => Set(ref _aclDevices, value);
        }

        /// <summary>
        /// This holds a single removal that waits for confirmation. Setting it clears
        /// RemoveAllChosen, so at most one kind of confirmation is pending at a time.
        /// </summary>
        private ACLDeviceInfo _deviceToRemove = null;
        public ACLDeviceInfo DeviceToRemove
        {
            get => _deviceToRemove;
            set
            {
                RemoveAllChosen = false;
                Set(ref _deviceToRemove, value);
            }
        }

        private bool _removeAllChosen = false;
        public bool RemoveAllChosen
        {
            get => _removeAllChosen;
            set => Set(ref _removeAllChosen, value);
        }

        /// <summary>
        /// CanExecute depends on the row count. It is only re-checked when
        /// _NotifyACLDevicesWereChanged calls OnCanExecuteChanged.
        /// </summary>
        public ICommand RemoveAllConfirmCommand =>
            _removeAllConfirmCommand ??=
            new RelayCommand(_OnRemoveAllConfirmClick, () => { return ACLDevices.Count > 0; });
        private RelayCommand _removeAllConfirmCommand = null;

        public ICommand RemoveOneConfirmCommand =>
            _removeOneConfirmCommand ??=
            new RelayCommand(_RemoveOneConfirmClick);
        private ICommand _removeOneConfirmCommand = null;

        public ICommand RemoveOneCancelCommand =>
            _removeOneCancelCommand ??=
            new RelayCommand(_RemoveOneCancelClick);
        private ICommand _removeOneCancelCommand = null;

        public ICommand RemoveAllCancelCommand =>
            _removeAllCancelCommand ??=
            new RelayCommand(_RemoveAllCancelClick);
        private ICommand _removeAllCancelCommand = null;

        public ICommand RemoveAllCommand =>
            _removeAllCommand ??=
            new RelayCommand(_RemoveAllClick, () => { return ACLDevices.Count > 0; });
        private RelayCommand _removeAllCommand = null;

        /// <summary>
        /// May be null. The approval handler then only logs a warning.
        /// </summary>
        readonly Action _approvalIsRequiredCallback = null;

        public ManageApprovedDevicesViewModel(Action approvalIsRequiredCallback, IUiDispatcher uiDispatcher)
            : base(uiDispatcher)
        {
            _approvalIsRequiredCallback = approvalIsRequiredCallback;
        }

        public sealed override void AddDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Adding device listeners for driver: " + drv.Id);

            // These are the same handler instances that RemoveDriverEventListeners detaches, so
            // unsubscribing matches.
            drv.ApproveDeviceRequired += _ApproveDeviceRequiredHandler;
            drv.TopologyChanged += _TopologyChangedHandler;
        }

        public sealed override void RemoveDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Removing device listeners for driver: " + drv.Id);

            drv.ApproveDeviceRequired -= _ApproveDeviceRequiredHandler;
            drv.TopologyChanged -= _TopologyChangedHandler;
        }

        public sealed override async Task OnDriverAddedAsync(IDriverCommunicator drv)
        {
            await _UpdateAclAsync(drv);
        }

        public sealed override async Task OnDriverRemovedAsync(IDriverCommunicator drv)
        {
            await _RemoveAcl(drv);
        }

        /// <summary>
        /// The casts hold because both command getters create RelayCommand instances. Re-raising
        /// ACLDevices and CanExecute keeps the remove-all buttons in step with the row count.
        /// </summary>
        void _NotifyACLDevicesWereChanged()
        {
            RaisePropertyChanged("ACLDevices");
            ((RelayCommand)RemoveAllConfirmCommand).OnCanExecuteChanged();
            ((RelayCommand)RemoveAllCommand).OnCanExecuteChanged();
        }

        void _RemoveAllClick()
        {
            // Order matters here. Clearing DeviceToRemove resets RemoveAllChosen, so doing it
            // second would undo the remove-all choice.
            DeviceToRemove = null;
            RemoveAllChosen = true;
        }

        void _RemoveOneCancelClick()
        {
            DeviceToRemove = null;
        }

        void _RemoveAllCancelClick()
        {
            RemoveAllChosen = false;
        }

        async void _RemoveOneConfirmClick()
        {
            // DeviceToRemove is cleared whether the removal succeeded or not, because
            // _RemoveDeviceFromACL catches its errors and only reports a status.
            await _RemoveDeviceFromACL(DeviceToRemove);
            DeviceToRemove = null;
        }

        async void _OnRemoveAllConfirmClick()
        {
            await _RemoveAllFromAcl();
            RemoveAllChosen = false;
        }

        async void _TopologyChangedHandler(object sender, EventArgs e)
        {
            Logger.LogInfo("topology changed event is arrived");

            await _UpdateAclAsync(sender as IDriverCommunicator);
        }

        void _ApproveDeviceRequiredHandler(object sender, EventArgs e)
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
        /// The merge only adds new rows and refreshes the attached flag of existing ones. Rows
        /// missing from the ACL stay. Example: the view shows A, the ACL holds A and B, and the
        /// topology holds only B. A's flag becomes false, and B is added with its flag true. In
        /// safe mode the method returns before the final notification.
        /// </summary>
        async Task _UpdateAclAsync(IDriverCommunicator drv)
        {
            Logger.LogInfo("Starting update ACL list for driver: " + drv.Id);
            try
            {
                if (await Utilities.GetSafeModeIndicationAsync(drv))
                {
                    Logger.LogInfo("The controller is in safe mode, nothing to do.");
                    return;
                }

                // Both reads are awaited before the UI-thread lambda, so the lambda only works on
                // data already fetched.
                ApprovedConnectionsList acl = await drv.GetAclAsync();

                TopologyInfo topology = await drv.GetTopologyInfoAsync();

                await EnqueueToUiThread(() =>
                {
                    foreach (ApprovedConnectionInfo info in acl.m_approvedConnections)
                    {
                        // The lookup searches rows from every driver, so an ID already shown for
                        // another driver is updated instead of added twice.
                        ACLDeviceInfo currentViewed = ACLDevices.FirstOrDefault(item => item.UniqueID.SequenceEqual(info.m_uniqueID));
                        bool isAttached = topology.m_endPoints.Find(item => item.m_uniqueID.SequenceEqual(info.m_uniqueID)) != null;

                        if (currentViewed == null)
                        {
                            currentViewed = new ACLDeviceInfo(drv, info.m_vendorName, info.m_modelName, info.m_uniqueID, isAttached);
                            Logger.LogInfo("Adding new device to shown ACL: " + currentViewed.DeviceName);
                            ACLDevices.Add(currentViewed);
                        }
                        else
                        {
                            Logger.LogInfo("The device is already shown in ACL: " + currentViewed.DeviceName);
                            currentViewed.IsAttached = isAttached;
                        }

                    }
                });
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed. The notification below still runs.
                Logger.LogInfo("Failed to get ACL, exception: " + ex);
            }

            // notify the UI about the potential changes
            await EnqueueToUiThread(_NotifyACLDevicesWereChanged);
        }

        async Task _RemoveAcl(IDriverCommunicator drv)
        {
            Logger.LogInfo("removing all the driver's devices from shown ACL: " + drv.Id);
            await EnqueueToUiThread(() =>
            {
                // Reverse buffers a copy of the items, so removing rows inside the loop does not
                // break the enumeration.
                foreach (ACLDeviceInfo dev in ACLDevices.Reverse())
                {
                    if (dev.DrvCom.Id == drv.Id)
                    {
                        ACLDevices.Remove(dev);
                    }
                }

                _NotifyACLDevicesWereChanged();
            });
        }

        /// <summary>
        /// Returns true only when the driver call succeeds. Only then is the row removed and the UI
        /// notified. The command gets a copy of the unique ID rather than the row's own array.
        /// </summary>
        async Task<bool> _RemoveDeviceFromACL(ACLDeviceInfo dev)
        {
            bool status = false;
            RemoveApprovedConnectionFromAcl cmd = new RemoveApprovedConnectionFromAcl
            {
                m_uniqueID = dev.UniqueID.AsBuffer().ToArray()
            };

            try
            {
                await dev.DrvCom.RemoveApprovedConnectionAsync(cmd);

                ACLDevices.Remove(dev);
                _NotifyACLDevicesWereChanged();

                status = true;

                Logger.LogInfo("Remove From ACL sent for " + cmd.m_uniqueID.ByteArrToStr());
            }
            catch (Exception ex)
            {
                Logger.LogErr("Error Sending Remove Device From ACL: " + ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Stops at the first failed removal. Entries removed before it stay removed. Iterating a
        /// reversed copy lets each call remove its row from ACLDevices during the loop.
        /// </summary>
        async Task _RemoveAllFromAcl()
        {
            try
            {
                foreach (ACLDeviceInfo dev in ACLDevices.Reverse())
                {
                    bool result = await _RemoveDeviceFromACL(dev);
                    if (result == false)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogErr("Error removing all from ACL: " + ex.Message);
            }
        }
    }
}
