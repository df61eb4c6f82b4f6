/*
 * Data classes for controller and port numbering: running counters and a CPU id, plus one record
 * per controller that ties a device id to its controller number and first port.
 */
using System.Collections.Generic;
using drivers_api;
using Windows.Devices.Custom;
using System.Runtime.InteropServices.WindowsRuntime;
using ThunderboltControlApp.Helpers;
using Newtonsoft.Json;

namespace ThunderboltControlApp.Models
{
    sealed class ControllersInSystemMappingV2
    {
        public uint LastAllocatedController = 0;
        public uint LastAllocatedPortNum = 0;
        public int CpuId = 0;


        /// <summary>
        /// Starts empty rather than null, so entries can be added at once.
        /// </summary>
        public List<ControllerDataV2> controllers = new List<ControllerDataV2>();
    }

    sealed class ControllerDataV2
    {
        public string DeviceUniqueId;
        public uint ControllerNum = 0;
        public uint FirstPortNum = 0;
    }

}
