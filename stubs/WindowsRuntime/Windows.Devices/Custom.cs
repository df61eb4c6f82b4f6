// Stand-in of Windows.Devices.Custom: opening a device by its interface id and sending it IOCTLs.
// There is no kernel driver here: every CustomDevice is a handle on one controller of the
// Thunderbolt controller stand-in (Windows.StandIn.Controllers.ThunderboltControllers), which
// answers the IOCTLs. Only the members the app uses.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.StandIn.Controllers;

namespace Windows.Devices.Custom
{
    public enum DeviceAccessMode
    {
        Read = 0,
        Write = 1,
        ReadWrite = 2
    }

    public enum DeviceSharingMode
    {
        Shared = 0,
        Exclusive = 1
    }

    public enum IOControlAccessMode
    {
        Any = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3
    }

    public enum IOControlBufferingMethod
    {
        Buffered = 0,
        DirectInput = 1,
        DirectOutput = 2,
        Neither = 3
    }

    /// <summary>An IOCTL code, laid out as Windows' CTL_CODE macro does.</summary>
    public sealed class IOControlCode
    {
        public IOControlCode(ushort deviceType, ushort function, IOControlAccessMode accessMode, IOControlBufferingMethod bufferingMethod)
        {
            DeviceType = deviceType;
            Function = function;
            AccessMode = accessMode;
            BufferingMethod = bufferingMethod;
        }

        public IOControlAccessMode AccessMode { get; }
        public IOControlBufferingMethod BufferingMethod { get; }
        public ushort DeviceType { get; }
        public ushort Function { get; }

        /// <summary>(DeviceType &lt;&lt; 16) | (Access &lt;&lt; 14) | (Function &lt;&lt; 2) | Method.</summary>
        public uint ControlCode =>
            ((uint)DeviceType << 16) | ((uint)AccessMode << 14) | (((uint)Function & 0xFFF) << 2) | (uint)BufferingMethod;
    }

    /// <summary>A handle on a device interface; here, on a controller of the stand-in.</summary>
    public sealed class CustomDevice
    {
        private readonly ControllerDriver _driver;

        private CustomDevice(ControllerDriver driver)
        {
            _driver = driver;
        }

        /// <summary>The AQS filter of the interfaces of a device interface class, as Windows writes it.</summary>
        public static string GetDeviceSelector(Guid classGuid)
        {
            return "System.Devices.InterfaceClassGuid:=\"{" + classGuid.ToString("D") + "}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
        }

        /// <summary>Opens a plugged-in controller by its interface id; an unknown id fails as Windows does
        /// (ERROR_FILE_NOT_FOUND).</summary>
        public static IAsyncOperation<CustomDevice> FromIdAsync(string deviceId, DeviceAccessMode desiredAccess, DeviceSharingMode sharingMode)
        {
            return AsyncInfo.Run(_ => Task.Run(() =>
            {
                var driver = ThunderboltControllers.Open(deviceId);
                return new CustomDevice(driver);
            }));
        }

        /// <summary>Sends an IOCTL; gives the number of bytes the driver wrote into outputBuffer (whose
        /// Length is set to it). A reply that doesn't fit fails with ERROR_INSUFFICIENT_BUFFER.</summary>
        public IAsyncOperation<uint> SendIOControlAsync(IOControlCode ioControlCode, IBuffer inputBuffer, IBuffer outputBuffer)
        {
            if (ioControlCode == null)
            {
                throw new ArgumentNullException(nameof(ioControlCode));
            }
            return AsyncInfo.Run(token => Task.Run(() => _driver.DispatchAsync(ioControlCode, inputBuffer, outputBuffer, token)));
        }
    }
}
