/*
 * Persisted mapping that gives each controller, keyed by Bdf, its number and first port, plus the
 * highest values allocated so far.
 */
using System.Collections.Generic;

namespace ThunderboltControlApp.Models
{
    sealed class ControllersInSystemMapping
    {
        public uint LastAllocatedController = 0;
        public uint LastAllocatedPortNum = 0;
        public List<ControllerData> controllers = new List<ControllerData>();
    }

    sealed class ControllerData
    {
        public string Bdf;
        public uint ControllerNum;
        public uint FirstPortNum;
    }
}
