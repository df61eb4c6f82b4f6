/*
 * Gathers what an about page shows: the app's package version, the driver version, and one entry
 * per host controller whose driver reports itself initialized and not in safe mode. When a driver
 * is added, its device info is polled until it stops initializing. The driver version and help
 * flag are then set on the UI thread, and an entry is appended and re-sorted by controller number.
 * Removing a driver filters out entries whose ControllerId equals the driver's Id. Each driver's
 * approval-required event is forwarded to the callback given at construction.
 */
using System.Threading.Tasks;
using System;
using ThunderboltControlApp.Models;
using System.Collections.Generic;
using Windows.ApplicationModel;
using ThunderboltControlApp.Helpers;
using System.Linq;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// Called from the approval event handler; when null, the event is only logged as having no
        /// listener.
        /// </summary>
        private readonly Action _approvalIsRequiredCallback;

        public List<HostControllerInfo> HostInfos
        {
            get => _hostInfos;
            set => Set(ref _hostInfos, value);
        }

        public string AppVersion => _AppVersion;
        public string DriverVersion
        {
            get => _DriverVersion;
            set => Set(ref _DriverVersion, value);
        }

        /// <summary>
        /// Written on each device-info update with no change notification of its own, so a view
        /// sees the new value only when something else rebinds it.
        /// </summary>
        public bool ShowKdpHelp { get; private set; }

        public AboutViewModel(Action approvalIsRequiredCallback, IUiDispatcher uiDispatcher) : base(uiDispatcher)
        {
            _approvalIsRequiredCallback = approvalIsRequiredCallback;
        }

        public override void AddDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Adding device listeners for driver: " + drv.Id);
            // The same method group is used for unsubscribing, so removal detaches exactly this
            // handler.
            drv.ApproveDeviceRequired += _ApproveDeviceRequiredHandler;
        }

        public override void RemoveDriverEventListeners(IDriverCommunicator drv)
        {
            Logger.LogInfo("Removing device listeners for driver: " + drv.Id);
            drv.ApproveDeviceRequired -= _ApproveDeviceRequiredHandler;
        }

        public override async Task OnDriverAddedAsync(IDriverCommunicator drv)
        {
            await _UpdateHostInfo(drv);
        }

        public override async Task OnDriverRemovedAsync(IDriverCommunicator drv)
        {
            await EnqueueToUiThread(() =>{
                // Assigns a new filtered list through the setter on the UI thread instead of
                // removing in place, keeping list changes on the thread the view reads from.
                HostInfos = _hostInfos.Where(h => h.ControllerId != drv.Id).ToList();
            });
        }

        /// <summary>
        /// Reads device info up to 10 times, 100 ms apart (about one second in total), until
        /// m_initializing is zero; an exception during polling is logged and the update is dropped.
        /// </summary>
        private async Task _UpdateHostInfo(IDriverCommunicator drv)
        {            
            drivers_api.DeviceInfo devInfo = null;
            try
            {
                var tries = 0;
                while (tries < 10)
                {
                    devInfo = await drv.GetDeviceInfoAsync(true);
                    if (devInfo.m_initializing == 0)
                    {
                        break;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                    tries++;
                }
                // Break leaves tries below 10, so only ten not-ready reads end here; for example,
                // a ready third read stops with tries at 2.
                if (tries == 10)
                {
                    Logger.LogErr("It took too much time for device info to initialize");
                    return;
                }
            }
            catch(Exception e)
            {
                Logger.LogErr($"Failed on update Host info for {drv.Id}: {e.Message}");
                return;
            }
            // Read before dispatching, so the UI-thread callback only copies values that are
            // already known.
            var controllerNum = (uint)(await drv.GetControllerNumAsync());
            await EnqueueToUiThread(() =>
            {
                DriverVersion = devInfo.m_driverVersion;
                
                // Set before the safe-mode check, so the help flag and driver version update even
                // when no controller entry is added.
                ShowKdpHelp = !drv.IsSecurityLevelValid(devInfo);

                if (devInfo.m_inSafeMode)
                {
                    Logger.LogInfo("host in safe mode or still not initialized");
                    return;
                }

                Logger.LogInfo("Adding controller " + drv.Id +" to be shown");
                // HostSecurity stays null when the driver rejects the security level; a literal
                // "Unknown" firmware version is swapped for its localized text only when host
                // router info is valid. The device id is printed in uppercase hex without a
                // prefix.
                _hostInfos.Add(new HostControllerInfo
                {
                    ControllerNum = controllerNum,
                    ThunderboltGeneration = $"Thunderbolt {devInfo.m_thunderboltGeneration} ({devInfo.m_hostControllerDeviceId:X})",
                    NumberOfPorts = devInfo.m_numberOfPorts.ToString(),
                    FWVersion = devInfo.m_hostRouterInfoValid && devInfo.m_firmwareVersion == "Unknown" ? ResourceExtensions.GetLocalized("UNKNOWN") : devInfo.m_firmwareVersion,
                    HostSecurity = drv.IsSecurityLevelValid(devInfo) ? _GetSecurityLevelString(devInfo.m_securityLevel, (drivers_api.DeviceInfoFlags)devInfo.m_flags) : null,
                    EXGPUSupported = devInfo.m_hostSupportsExternalGPU ? ResourceExtensions.GetLocalized("YES_STRING") : ResourceExtensions.GetLocalized("NO_STRING"),
                    ControllerId = drv.Id
                });

                // Reassigning a sorted copy keeps entries ordered by controller number whatever
                // order drivers arrive in.
                HostInfos = _hostInfos.OrderBy(h => h.ControllerNum).ToList();
                Logger.LogInfo($"Number of hosts shown - {HostInfos.Count}");
                RaisePropertyChanged("HostInfos");
            });
        }

        private void _ApproveDeviceRequiredHandler(object sender, EventArgs e)
        {
            Logger.LogInfo("approve devices event is arrived");
            if (_approvalIsRequiredCallback == null)
            {
                Logger.LogWarn("The view is not listening!");
                return;
            }
            _approvalIsRequiredCallback();
        }

        private static string _GetVersionDescription()
        {
            var version = Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        /// <summary>
        /// With kernel DMA protection flagged, SL0 to SL2 map to "-Kernel" resource keys; SL3 and
        /// SL4 use the same keys either way, and any other level becomes NOT_APPLICABLE.
        /// </summary>
        public static string _GetSecurityLevelString(uint securityLevel, drivers_api.DeviceInfoFlags flags)
        {
            Logger.LogInfo($"security level - {securityLevel}, flags - {flags}");

            if (flags.HasFlag(drivers_api.DeviceInfoFlags.KernelDmaProtectionEnabled))
            {
                switch (securityLevel)
                {
                    case drivers_api.SecurityLevelInfo1.SL0:
                        return ResourceExtensions.GetLocalized("SL0-Kernel");
                    case drivers_api.SecurityLevelInfo1.SL1:
                        return ResourceExtensions.GetLocalized("SL1-Kernel");
                    case drivers_api.SecurityLevelInfo1.SL2:
                        return ResourceExtensions.GetLocalized("SL2-Kernel");
                    case drivers_api.SecurityLevelInfo1.SL3:
                        return ResourceExtensions.GetLocalized("SL3");
                    case drivers_api.SecurityLevelInfo1.SL4:
                        return ResourceExtensions.GetLocalized("SL4");
                    default:
                        return ResourceExtensions.GetLocalized("NOT_APPLICABLE");
                }
            }

            switch (securityLevel)
            {
                case drivers_api.SecurityLevelInfo1.SL0:
                    return ResourceExtensions.GetLocalized("SL0");
                case drivers_api.SecurityLevelInfo1.SL1:
                    return ResourceExtensions.GetLocalized("SL1");
                case drivers_api.SecurityLevelInfo1.SL2:
                    return ResourceExtensions.GetLocalized("SL2");
                case drivers_api.SecurityLevelInfo1.SL3:
                    return ResourceExtensions.GetLocalized("SL3");
                case drivers_api.SecurityLevelInfo1.SL4:
                    return ResourceExtensions.GetLocalized("SL4");
                default:
                    return ResourceExtensions.GetLocalized("NOT_APPLICABLE");
            }
        }

        List<HostControllerInfo> _hostInfos = new List<HostControllerInfo>();
        /// <summary>
        /// Shown until the first successful device-info read replaces it.
        /// </summary>
        string _DriverVersion = ResourceExtensions.GetLocalized("NOT_APPLICABLE");
        static string _AppVersion = _GetVersionDescription();
    }

    public sealed class HostControllerInfo
    {
        public string ThunderboltGeneration { get; set; }
        public string NumberOfPorts { get; set; }
        public string HostSecurity { get; set; }
        public string FWVersion { get; set; }
        public string EXGPUSupported { get; set; }
        public uint ControllerNum { get; set; }
        public string ControllerId { get; set; }
    }
}
