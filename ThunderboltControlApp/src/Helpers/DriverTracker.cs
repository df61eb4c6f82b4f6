using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Follows DriverList for one tracking object: each driver there now or added later gets the
    /// object's listeners, its OnDriverAddedAsync and a running monitor; each removed driver loses
    /// the listeners, gets OnDriverRemovedAsync and its monitor is stopped. Additions and removals
    /// run one at a time, so a driver removed while it is being added leaves nothing behind.
    /// </summary>
    internal sealed class DriverTracker
    {
        readonly IEntityTrackingDriver _tracking;
        readonly List<IDriverCommunicator> _trackedDrivers = new List<IDriverCommunicator>();
        readonly SemaphoreSlim _changesGuard = new SemaphoreSlim(1, 1);

        public DriverTracker(IEntityTrackingDriver tracking)
        {
            _tracking = tracking;
        }

        public async Task Start()
        {
            Logger.LogInfo("Start tracking drivers");
            DriverList.Current.Changed += _OnDriversChanged;
            await _OneAtATimeAsync(() => _AddDriversAsync(DriverList.Current.Drivers.ToList()));
        }

        /// <summary>
        /// The monitors keep running, so the next page that tracks the drivers gets their events.
        /// </summary>
        public async Task Stop()
        {
            Logger.LogInfo("Stop tracking drivers");
            DriverList.Current.Changed -= _OnDriversChanged;
            lock (_trackedDrivers)
            {
                _trackedDrivers.ForEach(drv => _tracking.RemoveDriverEventListeners(drv));
                _trackedDrivers.Clear();
            }
            await Task.CompletedTask;
        }

        async void _OnDriversChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    await _OneAtATimeAsync(() => _AddDriversAsync(e.NewItems.Cast<IDriverCommunicator>().ToList()));
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    await _OneAtATimeAsync(() => _RemoveDriversAsync(e.OldItems.Cast<IDriverCommunicator>().ToList()));
                }
            }
            catch (Exception ex)
            {
                Logger.LogErr("Failed to follow a change of the drivers list: " + ex.Message);
            }
        }

        async Task _OneAtATimeAsync(Func<Task> change)
        {
            await _changesGuard.WaitAsync();
            try
            {
                await change();
            }
            finally
            {
                _changesGuard.Release();
            }
        }

        async Task _AddDriversAsync(List<IDriverCommunicator> drivers)
        {
            var added = new List<IDriverCommunicator>();
            lock (_trackedDrivers)
            {
                // A driver may be reported both by the list and by its Changed event; it is
                // tracked once.
                foreach (var drv in drivers.Where(d => !_trackedDrivers.Contains(d)))
                {
                    _tracking.AddDriverEventListeners(drv);
                    _trackedDrivers.Add(drv);
                    added.Add(drv);
                }
            }

            foreach (var drv in added)
            {
                await _tracking.OnDriverAddedAsync(drv);
            }
            await DriverList.StartDriversMonitorsAsync(added);
        }

        async Task _RemoveDriversAsync(List<IDriverCommunicator> drivers)
        {
            var removed = new List<IDriverCommunicator>();
            lock (_trackedDrivers)
            {
                foreach (var drv in drivers.Where(d => _trackedDrivers.Contains(d)))
                {
                    _tracking.RemoveDriverEventListeners(drv);
                    _trackedDrivers.Remove(drv);
                    removed.Add(drv);
                }
            }

            foreach (var drv in removed)
            {
                await _tracking.OnDriverRemovedAsync(drv);
            }
            await DriverList.StopDriversMonitorsAsync(removed);
        }
    }
}
