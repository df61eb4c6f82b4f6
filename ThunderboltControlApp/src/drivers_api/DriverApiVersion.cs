/*
 * Defines the packet classes that carry data to and from a Thunderbolt driver in a versioned
 * binary format, plus a check of the driver's API version and marshaling helpers. Every packet
 * derives from IDriverApiData. Its Serialize and Deserialize handle a common header of data
 * version, sequence number and millisecond timestamp, then call the subclass hook _Serialize or
 * _Deserialize for the payload. Inbound types (DeviceInfo, the topology node types, TopologyInfo,
 * DriverEvent, FirmwareUpdateCompleteInfo) only deserialize. Outbound requests (approve, remove,
 * modify) only serialize. DriverEvent and TopologyInfo nest other packets, and each nested packet
 * reads its own header from the same stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace drivers_api
{
    /// <summary>
    /// The api version interface
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public sealed class DriverApiVersion
    {
        /// <summary>
        /// Both parts must match exactly. For example, a driver reporting 2.1 against a build value
        /// of 2.0 is incompatible, as is one reporting 3.0.
        /// </summary>
        public bool IsCompatible()
        {
            if (major == MAJOR_API_VERSION && minor == MINOR_API_VERSION) return true;
            else return false;
        }

        public uint major;
        public uint minor;

        /// <summary>
        /// Taken from the build definitions. These are static and not part of the marshaled layout,
        /// so they are never overwritten by driver data.
        /// </summary>
        public static uint MAJOR_API_VERSION = build_tools.BuildDefs.API_MAJOR_VERSION;
        public static uint MINOR_API_VERSION = build_tools.BuildDefs.API_MINOR_VERSION;
    }

    /// <summary>
    /// Base for every versioned packet. The constructor fixes the data version that the header must
    /// carry, and the subclass hooks define the payload field order, which must match the driver's
    /// layout field for field.
    /// </summary>
    public abstract class IDriverApiData
    {
        /// <summary>
        /// The base class for deserialization. Packed data has the following layout:
        /// ---
        /// |       Parameter       |    Size   |
        /// ---
        /// |    Data Version       |   uint    |
        /// ---
        /// | Driver Data Sequence* |   ulong   |
        /// ---
        /// | Driver Data Timestamp |   ulong   |
        /// ---
        /// |   Driver Data         |  N*sizeN  |
        /// --- // * The `OS Sequence number` is not part of the driver API
        /// 
        /// Note: all parameters that are not supported by the driver's data version should be read from the data stream 
        /// wether there is any value to them or not, so the derived data version's parameter will always contain something.
        /// </summary>
        /// <param name="inputStream">Driver to map data from</param>
        /// <returns>True if deserialization successful</returns>
        public bool Deserialize( DriverApiInputStream inputStream )
        {
            uint dataVersion = 0;

            bool success = true;

            // The version is read alone and checked before anything else, so a mismatched packet
            // stops here. Its sequence and timestamp fields are left unchanged. For example, an
            // EndPointInfo (version 5) given a stream that starts with 4 returns false at once.
            success &= inputStream.Read( ref dataVersion );

            if ( !success || dataVersion != m_dataVersion ) return false;

            // These use &=, not &&=, so the payload hook still runs after a failed header read.
            // The stream is still consumed in the same order.
            success &= inputStream.Read( ref m_sequenceNumber );
            success &= inputStream.Read( ref m_timestampMs );

            success &= _Deserialize( inputStream );

            return success;
        }

        /// <summary>
        /// Reads this type's payload fields from the current stream position, in layout order. It
        /// is called only after the header has been read and its version accepted.
        /// </summary>
        public abstract bool _Deserialize( DriverApiInputStream inputStream );

        /// <summary>
        /// The field initializer 0xFFFFFFFF runs first and is then replaced here, so every instance
        /// carries its subclass's version.
        /// </summary>
        public IDriverApiData(uint dataVersion)
        {
            m_dataVersion = dataVersion;
        }

        /// <summary>
        /// Serializes the API version (`drivers_api::DriverData::m_dataVersion`) and and all derivative parameters to binary format that conforms with
        /// The driver's `DriverApi` class layout.
        /// </summary>
        /// <param name="outputStream"> The stream to map serialized data to </param>
        /// <returns> True if serialization successful </returns>
        public bool Serialize( DriverApiOutputStream outputStream )
        {
            // Non-short-circuit & evaluates every Write in order even after one fails. The header
            // is therefore always written before the payload, and the result is false if any step
            // failed.
            return outputStream.Write( m_dataVersion ) &
                   outputStream.Write( m_sequenceNumber ) &
                   outputStream.Write( m_timestampMs ) &
                   _Serialize( outputStream );
        }

        /// <summary>
        /// The default adds no payload, so a type that does not override it serializes only the
        /// header. The outbound request types call this through base._Serialize and so add nothing
        /// before their own fields.
        /// </summary>
        public virtual bool _Serialize(DriverApiOutputStream outputStream) { return true; }

        public ulong m_sequenceNumber = 0; 
        public ulong m_timestampMs = 0;   
        public uint m_dataVersion = 0xFFFFFFFF;
    }

    public static class Convert
    {
        /// <summary>
        /// This method converts a byte array to a structure
        /// </summary>
        /// <typeparam name="T">The type with sized compatible with arr</typeparam>
        /// <param name="arr">The byte array</param>
        /// <returns>Typed object</returns>
        public static T ByteArrayToStructure<T>(byte[] arr)
        {
           
            // The byte count comes from the marshaled size of T, not from arr.Length. Marshal.Copy
            // throws if arr holds fewer bytes than that, and any extra bytes are ignored.
            int len = Marshal.SizeOf<T>();
            IntPtr ptr = Marshal.AllocHGlobal(len);
            // Copy data from the byte array to the IntPtr.
            Marshal.Copy(arr, 0, ptr, len);
            // PtrToStructure builds a new managed object from the unmanaged copy, so the result
            // does not share memory with arr.
            T structure = Marshal.PtrToStructure<T>(ptr);
            Marshal.FreeHGlobal(ptr);
            return (structure);
        }

        /// <summary>
        /// This method converts a structure object to a byte array
        /// </summary>
        /// <typeparam name="T">The type of the object</typeparam>
        /// <param name="obj">The object to convert</param>
        /// <returns></returns>
        public static byte[] StructureToByteArray<T>(T obj)
        {

            // Same size rule as ByteArrayToStructure. The output array is exactly the marshaled
            // size of T.
            int len = Marshal.SizeOf<T>();
            byte[] arr = new byte[len];
            IntPtr ptr = Marshal.AllocHGlobal(len);
            // Copy data from the managed object to the IntPtr.
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, arr, 0, len);
            Marshal.FreeHGlobal(ptr);
            return (arr);
        }
    }



    /// <summary>
    /// This class represnts all driver information fields - needed for dynamic reporting to user mode
    /// </summary>
    public sealed class DeviceInfo : IDriverApiData
    {
        /// <summary>
        /// Fixed to version 3, so Deserialize rejects a driver reply with any other data version.
        /// </summary>
        public DeviceInfo() : base(VERSION)
        {

        }

        public sealed override bool _Serialize(DriverApiOutputStream outputStream)
        {
            // Because this returns false, Serialize reports failure for DeviceInfo even though the
            // header writes have already run.
            return false; // this class does not implement this virtual method, so returning false.
        }

        public sealed override bool _Deserialize(DriverApiInputStream inputStream)
        {
            // Each Read overload is chosen by the field's declared type. The order and types here
            // must follow the driver's layout exactly. Every read runs because & does not
            // short-circuit, so a failure in the middle still consumes the later fields.
            return (
                                                    inputStream.Read( ref m_driverVersion ) &
                                                    inputStream.Read( ref m_driverBuildTime ) &
                                                    inputStream.Read( ref m_driverBuildDate ) &
                                                    inputStream.Read( ref m_driverBuildGitHash ) &
                                                    inputStream.Read( ref m_driverBuildConfiguration ) &
                                                    inputStream.Read( ref m_driverBuildPlatform ) &
                                                    inputStream.Read( ref m_hostControllerName ) &
                                                    inputStream.Read( ref m_hostControllerDeviceId ) &
                                                    inputStream.Read( ref m_busDeviceFunction ) &
                                                    inputStream.Read( ref m_numberOfPorts ) &
                                                    inputStream.Read( ref m_thunderboltGeneration ) &
                                                    inputStream.Read( ref m_inSafeMode ) &
                                                    inputStream.Read( ref m_hostRouterInfoValid ) &
                                                    inputStream.Read( ref m_firmwareVersion ) &
                                                    inputStream.Read( ref m_ProtocolVersion ) &
                                                    inputStream.Read( ref m_hostSupportsExternalGPU ) &
                                                    inputStream.Read( ref m_RTD3State ) &
                                                    inputStream.Read( ref m_nativeEnabled ) &
                                                    inputStream.Read( ref m_preBootSupported ) &
                                                    inputStream.Read( ref m_NumBootAcl ) &
                                                    inputStream.Read( ref m_securityLevel ) &
                                                    inputStream.Read( ref m_initializing ) &
                                                    inputStream.Read( ref m_reserved2 ) &
                                                    inputStream.Read( ref m_flags ) &
                                                    inputStream.Read( ref m_reserved4 ) &
                                                    inputStream.Read( ref m_reservedStr1 ) &
                                                    inputStream.Read( ref m_reservedStr2 ) );
        }

        public string m_driverVersion;
        public string m_driverBuildTime;
        public string m_driverBuildDate;
        public string m_driverBuildGitHash;
        public string m_driverBuildConfiguration;
        public string m_driverBuildPlatform;
        public string m_hostControllerName;
        public uint m_hostControllerDeviceId;
        public string m_busDeviceFunction;
        public uint m_numberOfPorts;
        public uint m_thunderboltGeneration;
        public bool m_inSafeMode;
        public bool m_hostRouterInfoValid;
        public string m_firmwareVersion;
        public uint m_ProtocolVersion;
        public bool m_hostSupportsExternalGPU;
        public uint m_RTD3State;
        public bool m_nativeEnabled;
        public bool m_preBootSupported;
        public uint m_NumBootAcl;
        public uint m_securityLevel;
        public uint m_initializing;
        public uint m_reserved2;
        public uint m_flags;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;
        /// <summary>
        /// Bit mask of the enabled ports; not part of this data version, so the communicators fill it.
        /// </summary>
        public uint m_enabledPorts;

        const uint VERSION = 3;
    }



    /// <summary>
    /// This class represents topology node (host router or end-point) info
    /// </summary>
    public class TopologyNodeInfo : IDriverApiData
    {
        /// <summary>
        /// Not sealed and version-agnostic. Each subclass passes its own version and first calls
        /// base._Deserialize, so the route string and node type always begin the payload.
        /// </summary>
        public TopologyNodeInfo( uint dataVersion ) : base( dataVersion )
        { }

        public override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // Reads the length-delimited route string as a byte vector, then the node type.
            // Subclasses append their own fields after these two.
            return ( 
                     inputStream.ReadByteVector( ref m_routeString ) &
                     inputStream.Read( ref m_nodeType )
                   );
        }

        public uint m_nodeType;
        public byte[] m_routeString;
    }

    public sealed class HostRouterInfo : TopologyNodeInfo
    {
        public HostRouterInfo(  ) : base( VERSION )
        { }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // Base fields come first, then the host-router fields. Several flags here are byte
            // rather than bool, which picks a different Read overload than the same-named fields
            // in DeviceInfo.
            return( base._Deserialize( inputStream ) &
                    inputStream.Read( ref m_deviceId ) &
                    inputStream.Read( ref m_hostSupportsExternalGPU ) &
                    inputStream.Read( ref m_RTD3Capable ) &
                    inputStream.Read( ref m_nativeEnabled ) &
                    inputStream.Read( ref m_preBootSupported ) &
                    inputStream.Read( ref m_ProtocolVersion ) &
                    inputStream.Read( ref m_NumBootAcl ) &
                    inputStream.Read( ref m_securityLevel ) &
                    inputStream.Read( ref m_NvmMajorVersion ) &
                    inputStream.Read( ref m_NvmMinorVersion ) &
                    inputStream.Read( ref m_AllowOnly1stDepthUsbDevice ) &
                    inputStream.Read( ref m_reserved1 ) &
                    inputStream.Read( ref m_reserved2 ) &
                    inputStream.Read( ref m_reserved3 ) &
                    inputStream.Read( ref m_reserved4 ) &
                    inputStream.Read( ref m_reservedStr1 ) &
                    inputStream.Read( ref m_reservedStr2 ) );
        }

        public string m_deviceId;
        public bool m_hostSupportsExternalGPU;
        public bool m_RTD3Capable;
        public bool m_nativeEnabled;
        public byte m_preBootSupported;
        public byte m_ProtocolVersion;
        public byte m_NumBootAcl;
        public uint m_securityLevel;
        public byte m_NvmMajorVersion;
        public byte m_NvmMinorVersion;
        public bool m_AllowOnly1stDepthUsbDevice;
        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        const uint VERSION = 5;
    }

    public sealed class EndPointInfo : TopologyNodeInfo, IEquatable<EndPointInfo>
    {
        /// <summary>
        /// Numbered from 0 in declaration order, for example Tunneled is 4 and Disconnected is 9.
        /// The raw value is kept in the uint m_state and is not converted during reading.
        /// </summary>
        public enum State
        {
            Connected = 0,
            UpstreamNotTunneled,
            WaitingForUserApproval,
            Tunneling,
            Tunneled,
            Rejected,
            UpdatingFirmware,
            Error,
            ConnectedDPOnly,
            Disconnected
        }

        public EndPointInfo() : base( VERSION )
        { }

        /// <summary>
        /// Two end points are equal when their unique ID bytes match in length and content. Other
        /// fields, such as the route string or state, are ignored. Passing null returns false.
        /// </summary>
        public bool Equals(EndPointInfo other)
        {
            if ( other == null ) return false;

            return m_uniqueID.AsBuffer().ToArray().SequenceEqual(other.m_uniqueID.AsBuffer().ToArray());
        }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // The unique ID is read as a byte vector in the middle of the scalar fields. Moving it
            // would shift every later field.
            return ( base._Deserialize( inputStream ) &
                     inputStream.Read( ref m_modelName ) &
                     inputStream.Read( ref m_vendorName ) &
                     inputStream.Read( ref m_DeviceCertifiedForWindows ) &
                     inputStream.Read( ref m_LinkAggregated ) &
                     inputStream.Read( ref m_FirstDepthDevice ) &
                     inputStream.Read( ref m_LaneSpeed20G ) &
                     inputStream.ReadByteVector( ref m_uniqueID ) &
                     inputStream.Read( ref m_ConnectionID ) &
                     inputStream.Read( ref m_Approved ) &
                     inputStream.Read( ref m_Rejected ) &
                     inputStream.Read( ref m_Boot ) &
                     inputStream.Read( ref m_DeviceRejectionReason ) &
                     inputStream.Read( ref m_vendorId ) &
                     inputStream.Read( ref m_modelId ) &
                     inputStream.Read( ref m_controllerNum ) &
                     inputStream.Read( ref m_numOfControllers ) &
                     inputStream.Read( ref m_RTD3Supported ) &
                     inputStream.Read( ref m_externalGpu ) &
                     inputStream.Read( ref m_deviceId ) &
                     inputStream.Read( ref m_nvmVersion ) &
                     inputStream.Read( ref m_state ) &
                     inputStream.Read( ref m_isInAcl ) &
                     inputStream.Read( ref m_devicePower ) &
                     inputStream.Read( ref m_securityLevel ) &
                     inputStream.Read( ref m_isUpdatable ) &
                     inputStream.Read( ref m_reserved1 ) &
                     inputStream.Read( ref m_reserved2 ) &
                     inputStream.Read( ref m_reserved3 ) &
                     inputStream.Read( ref m_reserved4 ) &
                     inputStream.Read( ref m_reservedStr1 ) &
                     inputStream.Read( ref m_reservedStr2 ) );
        }

        public string m_modelName;
        public string m_vendorName;
        public bool m_DeviceCertifiedForWindows;
        public bool m_LinkAggregated;
        public bool m_FirstDepthDevice;
        public bool m_LaneSpeed20G;
        public byte[] m_uniqueID;
        public byte m_ConnectionID;
        public bool m_Approved;
        public bool m_Rejected;
        public bool m_Boot;
        public byte m_DeviceRejectionReason;
        public ushort m_vendorId;
        public ushort m_modelId;
        public byte m_controllerNum;
        public byte m_numOfControllers;
        public bool m_RTD3Supported;
        public bool m_externalGpu;
        public string m_deviceId;
        public string m_nvmVersion;
        public uint m_state;
        public uint m_isInAcl;
        public uint m_devicePower;
        public uint m_securityLevel;
        public bool m_isUpdatable;
        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        const uint VERSION = 5;
    }

    public sealed class InterDomainConnectionInfo : TopologyNodeInfo
    {
        public InterDomainConnectionInfo() : base( VERSION )
        { }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // Four byte vectors are read in a row: remote and local host router IDs, then the
            // local and remote route strings. The order must match the driver's layout.
            return ( base._Deserialize( inputStream ) &
                     inputStream.Read( ref m_approveRequired ) &
                     inputStream.Read( ref m_LinkAggregated ) &
                     inputStream.Read( ref m_LaneSpeed20G ) &
                     inputStream.ReadByteVector( ref m_RemoteHostRouterUniqueID ) &
                     inputStream.ReadByteVector( ref m_LocalHostRouterUniqueID ) &
                     inputStream.ReadByteVector( ref m_LocalRouteString ) &
                     inputStream.ReadByteVector( ref m_RemoteRouteString ) &
                     inputStream.Read( ref m_state ) &
                     inputStream.Read( ref m_remoteHostName ) &
                     inputStream.Read( ref m_reserved1 ) &
                     inputStream.Read( ref m_reserved2 ) &
                     inputStream.Read( ref m_reserved3 ) &
                     inputStream.Read( ref m_reserved4 ) &
                     inputStream.Read( ref m_reservedStr1 ) &
                     inputStream.Read( ref m_reservedStr2 ) );
        }

        /// <summary>
        /// Numbered from 0, so Connected is 4 and Error is 5. It describes the values found in
        /// m_state, which stays a raw uint.
        /// </summary>
        public enum State
        {
            Idle = 0,
            InHandshake,
            LoggedOut,
            Authenticating,
            Connected,
            Error
        }

        bool m_approveRequired;
        bool m_LinkAggregated;
        bool m_LaneSpeed20G;
        byte[] m_RemoteHostRouterUniqueID;
        byte[] m_LocalHostRouterUniqueID;
        byte[] m_LocalRouteString;
        byte[] m_RemoteRouteString;
        public uint m_state;
        public string m_remoteHostName;
        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        const uint VERSION = 4;
    }

    /// <summary>
    /// The topology info class
    /// </summary>
    public sealed class TopologyInfo : IDriverApiData
    {
        public TopologyInfo() : base( VERSION )
        { }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // Clears all three lists so that deserializing into a reused instance replaces the
            // earlier topology instead of adding to it.
            m_hostRouters.Clear();
            m_endPoints.Clear();
            m_interDomainConnections.Clear();

            bool success = true;

            // Reserved fields sit before the three item sections in the payload. They must be read
            // even though nothing uses them, to reach the counts.
            success &= inputStream.Read( ref m_reserved1 );
            success &= inputStream.Read( ref m_reserved2 );
            success &= inputStream.Read( ref m_reserved3 );
            success &= inputStream.Read( ref m_reserved4 );
            success &= inputStream.Read( ref m_reservedStr1 );
            success &= inputStream.Read( ref m_reservedStr2 );

            ulong numberOfItemsToRead = 0;

            // Host Routers
            success &= inputStream.Read( ref numberOfItemsToRead );

            for ( ulong curIndex = 0; curIndex < numberOfItemsToRead; curIndex++ )
            {
                var curHostRouter = new HostRouterInfo();
            
                // Each item reads its own header with Deserialize. The item is added, and the loop
                // continues, even when this fails. The failure only shows in the returned success.
                success &= curHostRouter.Deserialize( inputStream );
            
                m_hostRouters.Add( curHostRouter );
            }

            // EndPoints
            numberOfItemsToRead = 0;

            success &= inputStream.Read( ref numberOfItemsToRead );

            for ( ulong curIndex = 0; curIndex < numberOfItemsToRead; curIndex++ )
            {
                var curEndPoint = new EndPointInfo();
            
                success &= curEndPoint.Deserialize( inputStream );
            
                m_endPoints.Add( curEndPoint );
            }

            // InterDomainConnections
            numberOfItemsToRead = 0;

            success &= inputStream.Read( ref numberOfItemsToRead );

            for ( ulong curIndex = 0; curIndex < numberOfItemsToRead; curIndex++ )
            {
                var curInterDomainConnection = new InterDomainConnectionInfo();

                success &= curInterDomainConnection.Deserialize( inputStream );

                m_interDomainConnections.Add( curInterDomainConnection );
            }

            return success;
        }

        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        public List<HostRouterInfo> m_hostRouters = new List<HostRouterInfo>();
        public List<EndPointInfo> m_endPoints = new List<EndPointInfo>();
        public List<InterDomainConnectionInfo> m_interDomainConnections = new List<InterDomainConnectionInfo>();

        const uint VERSION = 3;
    }

    public sealed class FirmwareUpdateCompleteInfo : IDriverApiData
    {
        public enum Status
        {
            Successful = 0,
            ImagePrecheckFailed,
            WriteToNvmFailed,
            AuthenticationFailed,
            PowerCycleFailed
        }

        public FirmwareUpdateCompleteInfo() : base( VERSION )
        { }

        public sealed override bool _Serialize( DriverApiOutputStream outputStream )
        {
            return false; // this class does not implement this virtual method, so returning false.
        }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            return ( 
                    inputStream.ReadByteVector( ref m_routeString ) &
                    inputStream.Read( ref m_status ) &
                    inputStream.Read( ref m_bytesWritten ) &
                    inputStream.Read( ref m_imageLength ) &
                    inputStream.Read( ref m_reserved1 ) &
                    inputStream.Read( ref m_reserved2 ) &
                    inputStream.Read( ref m_reserved3 ) &
                    inputStream.Read( ref m_reserved4 ) &
                    inputStream.Read( ref m_reservedStr1 ) &
                    inputStream.Read( ref m_reservedStr2 ) );
        }

        public byte[] m_routeString;
        public uint m_status;
        public uint m_bytesWritten;
        public uint m_imageLength;
        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        const uint VERSION = 1;
    }

    /// <summary>
    /// Once all data is retrieved and an event is signaled - this class
    /// will populate accrodingly
    /// </summary>
    public sealed class DriverEvent : IDriverApiData
    {
        public enum Event
        {
            Unknown = 0,
            TopologyChanged,
            DeviceConnected,
            ApproveDeviceRequired,
            DeviceDisconncted,
            DeviceTunneled,
            InterDomainConnected,
            InterDomainDisconnected,
            FirmwareUpdateComplete,
            DeviceSecurityLevelMismatch,
            DeviceSL2ChallengeFailed,
            DriverAboutToRemove
        }

        public DriverEvent() : base( VERSION )
        { }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            // Payload references are cleared so only the one matching the new event is set.
            m_topologyInfo = null;
            m_endPointInfo = null;
            m_interDomainConnectionInfo = null;
            m_firmwareUpdateCompleteInfo = null;

            uint temp = 0;

            // The event code is read as a raw uint and cast without a range check. Values outside
            // the enum reach the default case below.
            bool success = inputStream.Read( ref temp );

            m_event = (Event)temp;

            success &= ( inputStream.Read( ref m_reserved1 ) &
                         inputStream.Read( ref m_reserved2 ) &
                         inputStream.Read( ref m_reserved3 ) &
                         inputStream.Read( ref m_reserved4 ) &
                         inputStream.Read( ref m_reservedStr1 ) &
                         inputStream.Read( ref m_reservedStr2 ) );

            // If the code or reserved fields fail to read, this returns before any payload object
            // is created, so all four payload references stay null.
            if ( !success ) return false;
            // The event code picks which nested packet follows in the stream. For example, code 1
            // reads a TopologyInfo and code 8 reads a FirmwareUpdateCompleteInfo. Each nested
            // packet checks its own data version.
            switch ( m_event )
            {
                case Event.TopologyChanged:
                    m_topologyInfo = new TopologyInfo();
                    return m_topologyInfo.Deserialize( inputStream );
                case Event.DeviceConnected:
                case Event.ApproveDeviceRequired:
                case Event.DeviceDisconncted:
                case Event.DeviceTunneled:
                case Event.DeviceSecurityLevelMismatch:
                case Event.DeviceSL2ChallengeFailed:
                    m_endPointInfo = new EndPointInfo();
                    return m_endPointInfo.Deserialize( inputStream );
                case Event.InterDomainConnected:
                case Event.InterDomainDisconnected:
                    m_interDomainConnectionInfo = new InterDomainConnectionInfo();
                    return m_interDomainConnectionInfo.Deserialize( inputStream );
                case Event.FirmwareUpdateComplete:
                    m_firmwareUpdateCompleteInfo = new FirmwareUpdateCompleteInfo();
                    return m_firmwareUpdateCompleteInfo.Deserialize( inputStream );

                // Unknown (0) and any undefined code such as 12 fail, because no payload type is
                // known to parse.
                case Event.Unknown:
                default:
                    return false;
            }
        }

        public Event m_event;
        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;
        public string m_reservedStr1;
        public string m_reservedStr2;

        public TopologyInfo m_topologyInfo;
        public EndPointInfo m_endPointInfo;
        public InterDomainConnectionInfo m_interDomainConnectionInfo;
        public FirmwareUpdateCompleteInfo m_firmwareUpdateCompleteInfo;
        
        const uint VERSION = 4;
    }

    /// <summary>
    /// Base for outbound device requests. It writes the request type and route string first, and
    /// subclasses add their fields after base._Serialize.
    /// </summary>
    public class DeviceApiData : IDriverApiData
    {
        public sealed override bool _Deserialize(DriverApiInputStream inputStream)
        {
            return false; // this class doesn't implement this method so -FALSE.
        }

        public override bool _Serialize( DriverApiOutputStream outputStream )
        {
            // The enum is widened to uint, so the type always takes a uint's width in the stream,
            // whatever the enum's declared values.
            return outputStream.Write( (uint)m_type ) &
                   outputStream.WriteField( m_routeString );
        }

        public DeviceApiData( uint version ) : base( version )
        { }

        public enum Type
        {
            PciDeviceConnectionConfig = 0
        }

        public byte[] m_routeString;

        /// <summary>
        /// Subclasses set this in their constructors. If a subclass did not set it, it would
        /// default to 0, which is PciDeviceConnectionConfig.
        /// </summary>
        protected Type m_type;
    }


    public sealed class ApprovePciDeviceConnectionData : DeviceApiData
    {
        /// <summary>
        /// Sent as a uint. For example, ApprovedAlways is written as 2.
        /// </summary>
        public enum ApprovalTypes
        {
            Rejected = 0,
            ApprovedOnce,
            ApprovedAlways,
            ApprovedAlwaysAddToPreBoot
        }

        public ApprovePciDeviceConnectionData() : base( VERSION )
        { 
            m_type = Type.PciDeviceConnectionConfig;
        }

        public sealed override bool _Serialize(DriverApiOutputStream outputStream)
        {
            // Full layout: version 3, sequence and timestamp, then type, route string, unique ID,
            // connection ID, approval type, four reserved uints and two reserved strings.
            return base._Serialize( outputStream ) &
                   outputStream.WriteField( m_uniqueID ) &
                   outputStream.Write( m_ConnectionID ) &
                   outputStream.Write( (uint)m_approvalType ) &
                   outputStream.Write( m_reserved1 ) &
                   outputStream.Write( m_reserved2 ) &
                   outputStream.Write( m_reserved3 ) &
                   outputStream.Write( m_reserved4 ) &
                   outputStream.Write( m_reservedStr1 ) &
                   outputStream.Write( m_reservedStr2 );
        }

        public byte[] m_uniqueID;
        public byte m_ConnectionID;
        public ApprovalTypes m_approvalType;

        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;

        /// <summary>
        /// Reserved strings start as "Reserved", so they are written as non-null text unless the
        /// caller changes them.
        /// </summary>
        public string m_reservedStr1 = "Reserved";
        public string m_reservedStr2 = "Reserved";


        const uint VERSION = 3;
    }

    public sealed class RemoveApprovedConnectionFromAcl : IDriverApiData
    {
        public RemoveApprovedConnectionFromAcl() : base( VERSION )
        { }

        public sealed override bool _Serialize(DriverApiOutputStream outputStream)
        {
            // base._Serialize here is the default header-only hook and adds nothing. The payload
            // therefore begins directly with the unique ID.
            return base._Serialize( outputStream ) &
                                    outputStream.WriteField( m_uniqueID ) &
                                    outputStream.Write( m_reserved1 ) &
                                    outputStream.Write( m_reserved2 ) &
                                    outputStream.Write( m_reserved3 ) &
                                    outputStream.Write( m_reserved4 ) &
                                    outputStream.Write( m_reservedStr1 ) &
                                    outputStream.Write( m_reservedStr2 );
        }

        public sealed override bool _Deserialize( DriverApiInputStream inputStream )
        {
            return false; // this class does not implement this virtual method, so returning false.
        }

        public byte[] m_uniqueID;

        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;

        public string m_reservedStr1 = "Reserved";
        public string m_reservedStr2 = "Reserved";


        const uint VERSION = 1;
    }

    public sealed class ModifyApprovedConnection : IDriverApiData
    {
        public ModifyApprovedConnection() : base( VERSION )
        { }

        public sealed override bool _Serialize( DriverApiOutputStream outputStream )
        {
            // As with the remove request, the payload begins with the unique ID, followed by the
            // pre-boot flag and the reserved fields.
            return base._Serialize( outputStream ) &
                                    outputStream.WriteField( m_uniqueID ) &
                                    outputStream.Write( m_inPreBoot ) &
                                    outputStream.Write( m_reserved1 ) &
                                    outputStream.Write( m_reserved2 ) &
                                    outputStream.Write( m_reserved3 ) &
                                    outputStream.Write( m_reserved4 ) &
                                    outputStream.Write( m_reservedStr1 ) &
                                    outputStream.Write( m_reservedStr2 );
        }

        public sealed override bool _Deserialize(DriverApiInputStream inputStream)
        {
            return false; // this class does not implement this virtual method, so returning false.
        }

        public byte[] m_uniqueID;

        public bool m_inPreBoot;

        public uint m_reserved1;
        public uint m_reserved2;
        public uint m_reserved3;
        public uint m_reserved4;

        public string m_reservedStr1 = "Reserved";
        public string m_reservedStr2 = "Reserved";


        const uint VERSION = 1;
    }
}
