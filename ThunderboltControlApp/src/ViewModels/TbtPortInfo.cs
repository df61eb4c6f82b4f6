/*
 * Holds one port's device list and its selection. Assigning a new non-null SelectedDevice raises
 * DeviceWasSelected. Assigning null or the same device raises nothing. ClearSelectedDevice resets
 * the index to -1 and writes the field directly.
 */
using System;
using System.Collections.ObjectModel;
using ThunderboltControlApp.Helpers;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class TbtPortInfo<T> : Observable
        where T : class
    {
        public uint ControllerNum { get; set; }
        public uint PortNum { get; set; }
        public event EventHandler DeviceWasSelected;

        private int _selectedIndex = -1;
        public int SelectedIndex
        {
            get => _selectedIndex;
            set => Set(ref _selectedIndex, value);
        }

        private T _selectedDevice = null;
        public T SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Reassigning the current device is ignored, so the event is not raised again.
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;

                    if (value == null)
                    {
                        Logger.LogInfo($"Selected device in port num - {PortNum} is cleared");
                        return;
                    }

                    Logger.LogInfo($"New selected device in port num - {PortNum}");
                    DeviceWasSelected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public ObservableCollection<T> Devices = new ObservableCollection<T>();

        public void ClearSelectedDevice()
        {
            Logger.LogInfo($"Clearing selected device for port num - {PortNum}");
            SelectedIndex = -1;
            // This writes the field instead of the property, so neither the clear log line nor
            // DeviceWasSelected fires.
            _selectedDevice = null;
        }
    }
}
