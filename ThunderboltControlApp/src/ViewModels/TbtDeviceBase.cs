/*
 * Holds a device's driver, names and route string, all fixed at construction. DeviceName is joined
 * once, for example "V" and "M" become "V, M".
 */
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.ViewModels
{
    public class TbtDeviceBase : ITbtDeviceBase
    {
        public IDriverCommunicator DrvCom { get; }
        public string VendorName { get; }
        public string ModelName { get; }
        public string DeviceName { get; }
        public byte[] RouteString { get; }

        public TbtDeviceBase(IDriverCommunicator drv, string vendorName, string modelName, byte[] rs)
        {
            DrvCom = drv;
            VendorName = vendorName;
            ModelName = modelName;
            DeviceName = VendorName + ", " + ModelName;
            RouteString = rs;
        }
    }
}
