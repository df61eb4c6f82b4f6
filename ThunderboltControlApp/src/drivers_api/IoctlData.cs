using System;
using System.Runtime.InteropServices;

namespace drivers_api
{
    /// <summary>
    /// Fixed-size IOCTL payloads of the event queue; each is sent or received as raw bytes with
    /// Convert.StructureToByteArray / ByteArrayToStructure, so field order and packing are the wire
    /// layout.
    /// </summary>
    public enum EventQueueType : uint
    {
        kQueueTypeSubscribe = 0
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AcquireEventsQueueInputData
    {
        public uint queueType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AcquireEventsQueueOutputData
    {
        public uint uniqueId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct QueueControlIoctlData
    {
        public uint action;
        public uint uniqueId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReleaseEventsQueueInputData
    {
        public uint queueType;
        public uint uniqueId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InvertedCommunicationEventInputData
    {
        public uint queueType;
        public uint uniqueId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InvertedCommunicationEventData
    {
        public ulong m_eventLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DriverEventInputData
    {
        public uint uniqueId;
    }

    /// <summary>
    /// Security levels as the driver reports them in DeviceInfo.m_securityLevel.
    /// </summary>
    public static class SecurityLevelInfo1
    {
        public const uint SL0 = 0;
        public const uint SL1 = 1;
        public const uint SL2 = 2;
        public const uint SL3 = 3;
        public const uint SL4 = 4;
    }

    public static class HostInfoStruct
    {
        public enum SecurityLevel : uint
        {
            None = 0,
            UserApproval,
            SecureConnect,
            DpOnly,
            UsbOnly
        }
    }

    [Flags]
    public enum DeviceInfoFlags : uint
    {
        kernelDmaProtectionInfoValid = 1,
        KernelDmaProtectionEnabled = 2
    }
}

namespace build_tools
{
    /// <summary>
    /// The driver API version this app is built against.
    /// </summary>
    public static class BuildDefs
    {
        public const uint API_MAJOR_VERSION = 7;
        public const uint API_MINOR_VERSION = 5;
    }
}
