/*
 * Ties a device view model to its driver and its route string.
 */
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.ViewModels
{
    public interface ITbtDeviceBase
    {
        IDriverCommunicator DrvCom { get; }
        byte[] RouteString { get; }

    }
}
