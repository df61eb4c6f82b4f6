/*
 * Adds a unique ID to the base device. The ID is copied with ToArray, so later changes to the
 * caller's array don't affect it.
 */
using System.Linq;
using ThunderboltControlApp.Models;
using drivers_api;

namespace ThunderboltControlApp.ViewModels
{
    public class TbtEndPoint : TbtDeviceBase
    {
        public byte[] UniqueID { get; }

        public TbtEndPoint(IDriverCommunicator drv, string vendorName, string modelName, byte[] uid, byte[] rs) : base (drv, vendorName, modelName, rs)
        {
            UniqueID = uid.ToArray();
        }
    }
}
