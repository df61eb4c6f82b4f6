/*
 * Opens a Windows custom device by its interface id for shared read-write access and returns it
 * synchronously. The calling thread blocks until the asynchronous open finishes, and a failed open
 * surfaces as an exception from GetResult.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Custom;
using Windows.Storage.Streams;
using ThunderboltControlApp.Helpers;

namespace ThunderboltControlApp.Models
{
    internal static class CustomDeviceHandler
    {
        private static readonly Dictionary<string, CustomDevice> _controllerIdToCustomDeviceDictionary = new Dictionary<string, CustomDevice>();

        static public CustomDevice GetCustomDevice(string controllerId)
        {
            CustomDevice outDevice = null;

            // The open runs on the thread pool and is then waited on, so callers get a plain
            // CustomDevice rather than a task.
            Task<CustomDevice> task = System.Threading.Tasks.Task.Run(async () =>
                await CustomDevice.FromIdAsync(controllerId, DeviceAccessMode.ReadWrite, DeviceSharingMode.Shared));
            if (task != null)
            {
                outDevice = task.GetAwaiter().GetResult();
                Logger.LogInfo("OPEN CUSTOM DEVICE");
            }
            else
            {
                throw new ArgumentNullException("task");
            }

            return outDevice;
        }
    }
}
