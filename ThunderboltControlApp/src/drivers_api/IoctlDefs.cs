/*
 * Holds the device interface GUID and the IOControlCode values that the app sends to the
 * Thunderbolt driver through Windows.Devices.Custom. Every code uses device type 42 and buffered
 * transfer, with function numbers 2078 through 2094, one per request. The access mode marks the
 * data direction: Read for the getters, Write for requests that only send data, and Any for the
 * others.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Devices.Custom;

namespace drivers_api
{
    static class IoctlDefs
    {
        /// <summary>
        /// Static readonly, so this interface GUID cannot be reassigned, unlike the IOControlCode
        /// fields below.
        /// </summary>
        public static readonly Guid DeviceInterfaceGuid = new Guid(0xB101923A, 0xE86E, 0x4F98, 0xB2, 0x2F, 0x84, 0x36, 0x0F, 0x2E, 0xA5, 0xB7);

        /// <summary>
        /// Each code combines a device type, a function number, an access mode and a buffering
        /// method. A function number must match the driver's own definition exactly or the request
        /// goes to a different handler.
        /// </summary>
        public static IOControlCode GetTBTInfoIoctl = new IOControlCode(42, 2078, IOControlAccessMode.Read, IOControlBufferingMethod.Buffered);

        public static IOControlCode WaitForEventIoctl = new IOControlCode(42, 2080, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode RetrieveEventDataIoctl = new IOControlCode(42, 2081, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode EventsQueueControlIoctl = new IOControlCode(42, 2082, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);

        public static IOControlCode GetApiVersionIoctl = new IOControlCode(42, 2083, IOControlAccessMode.Read, IOControlBufferingMethod.Buffered);

        public static IOControlCode ApprovePCIDeviceIoctl = new IOControlCode(42, 2079, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode GetApprovedConnectionsListIoctl = new IOControlCode(42, 2084, IOControlAccessMode.Read, IOControlBufferingMethod.Buffered);

        public static IOControlCode RemoveApprovedConnectionIoctl = new IOControlCode(42, 2085, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);

        public static IOControlCode ModifyApprovedConnectionIoctl = new IOControlCode(42, 2086, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);

        public static IOControlCode UpdateFirmwareIoctl = new IOControlCode(42, 2087, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);

        public static IOControlCode QueryUpdateFirmwareStatusIoctl = new IOControlCode(42, 2088, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode GetDeviceInfoIoctl = new IOControlCode(42, 2089, IOControlAccessMode.Read, IOControlBufferingMethod.Buffered);

        public static IOControlCode ReadI2cIoctl = new IOControlCode(42, 2090, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode WriteI2cIoctl = new IOControlCode(42, 2091, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);

        public static IOControlCode ReadNvmIoctl = new IOControlCode(42, 2092, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode AcquireEventsQueueIoctl = new IOControlCode(42, 2093, IOControlAccessMode.Any, IOControlBufferingMethod.Buffered);

        public static IOControlCode ReleaseEventsQueueIoctl = new IOControlCode(42, 2094, IOControlAccessMode.Write, IOControlBufferingMethod.Buffered);
    }
}
