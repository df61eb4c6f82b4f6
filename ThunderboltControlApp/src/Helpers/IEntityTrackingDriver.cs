using System.Threading.Tasks;
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Implemented by objects that track driver instances, subscribe to their events and reflect
    /// them in the UI as drivers appear and disappear.
    /// </summary>
    internal interface IEntityTrackingDriver
    {
        /// <summary>
        /// Listener registration is kept separate from the add and remove callbacks, so callers
        /// control the point at which events start flowing.
        /// </summary>
        void AddDriverEventListeners(IDriverCommunicator drv);
        void RemoveDriverEventListeners(IDriverCommunicator drv);

        /// <summary>
        /// Represent a driver that has been activated. No call from this point to the driver should fail.
        /// Please note that this method is called immediately after the driver object has been created so
        /// the protocol hasn't been negotiated and the driver's device info hasn't been fetched yet.
        /// If neccessary, request them before calling IOCTLs that use them e.g., GetSafeMode uses the protocol version
        /// so a variable can be used to cache the safe mode (as a new protocol hello has been issued).
        /// In the context of the TBT app, these methods are meant to add the relevant driver entity
        /// to the application UI.
        /// The default implementation is idempotent so it's safe to call consequently
        /// </summary>
        /// <param name="drv"></param>
        /// <returns></returns>
        Task OnDriverAddedAsync(IDriverCommunicator drv);

        /// <summary>
        /// Represent a driver that has been removed. This method should be called before its
        /// driver get GC'ed to clean leftovers related to the driver. 
        /// No call from this point to the driver should fail.
        /// The default implementation is idempotent so it's safe to call consequently
        /// </summary>
        /// <param name="drv"></param>
        /// <returns></returns>
        Task OnDriverRemovedAsync(IDriverCommunicator drv);
    }
}
