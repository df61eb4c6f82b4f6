// Stand-in for the Thunderbolt hardware and its driver: the model of a controller, as a JSON model
// file (named by TBT_CONTROLLERS_MODEL) or a test describes it. Property names are the JSON names
// in camelCase; byte arrays are written as arrays of numbers ([0, 1, 3]) or as hex strings
// ("d10300..."). See ThunderboltControllers for what the driver does with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Windows.StandIn.Controllers
{
    /// <summary>A JSON model file: { "controllers": [ ... ] }.</summary>
    public sealed class ControllersModel
    {
        public List<ControllerModel> Controllers { get; set; } = new List<ControllerModel>();
    }

    /// <summary>A Thunderbolt host controller with its driver.</summary>
    public sealed class ControllerModel
    {
        /// <summary>Its device interface id, as Windows writes them:
        /// \\?\PCI#VEN_8086&amp;DEV_15EB&amp;SUBSYS_00000000&amp;REV_06#&lt;instance&gt;#{b101923a-e86e-4f98-b22f-84360f2ea5b7}.
        /// The ending {guid} is the interface class a watcher selects on; the instance part (after
        /// REV_xx#) tells controllers apart.</summary>
        public string Id { get; set; }

        /// <summary>The driver's API version, "major.minor" (e.g. "7.5").</summary>
        public string ApiVersion { get; set; } = "7.5";

        public DeviceInfoModel DeviceInfo { get; set; } = new DeviceInfoModel();
        public List<HostRouterModel> HostRouters { get; set; } = new List<HostRouterModel>();
        public List<EndPointModel> EndPoints { get; set; } = new List<EndPointModel>();
        public List<HostToHostLinkModel> HostToHostLinks { get; set; } = new List<HostToHostLinkModel>();
        public List<ApprovedDeviceModel> ApprovedList { get; set; } = new List<ApprovedDeviceModel>();
    }

    /// <summary>The driver's DeviceInfo (drivers_api.DeviceInfo, data version 3).</summary>
    public sealed class DeviceInfoModel
    {
        public string DriverVersion { get; set; } = "";
        public string DriverBuildTime { get; set; } = "";
        public string DriverBuildDate { get; set; } = "";
        public string DriverBuildGitHash { get; set; } = "";
        public string DriverBuildConfiguration { get; set; } = "";
        public string DriverBuildPlatform { get; set; } = "";
        public string HostControllerName { get; set; } = "";
        /// <summary>The PCI device id (e.g. 5611 = 0x15EB).</summary>
        public uint HostControllerDeviceId { get; set; }
        /// <summary>The PCI location; the app keys its controller numbering on it, so each
        /// controller needs its own.</summary>
        public string BusDeviceFunction { get; set; } = "";
        public uint NumberOfPorts { get; set; }
        public uint ThunderboltGeneration { get; set; }
        public bool InSafeMode { get; set; }
        public bool HostRouterInfoValid { get; set; }
        public string FirmwareVersion { get; set; } = "";
        public uint ProtocolVersion { get; set; }
        public bool HostSupportsExternalGpu { get; set; }
        public uint Rtd3State { get; set; }
        public bool NativeEnabled { get; set; }
        public bool PreBootSupported { get; set; }
        public uint NumBootAcl { get; set; }
        /// <summary>0 none, 1 user approval (SL1), 2 secure connect (SL2), 3 DisplayPort only, 4 USB only.</summary>
        public uint SecurityLevel { get; set; }
        public uint Initializing { get; set; }
        /// <summary>Bit 1: kernel DMA protection info valid; bit 2: kernel DMA protection enabled.</summary>
        public uint Flags { get; set; }
    }

    /// <summary>A host router (drivers_api.HostRouterInfo, data version 5).</summary>
    public sealed class HostRouterModel
    {
        /// <summary>The host router's own route string: [0].</summary>
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] RouteString { get; set; } = new byte[] { 0 };
        public string DeviceId { get; set; } = "";
        public bool HostSupportsExternalGpu { get; set; }
        public bool Rtd3Capable { get; set; }
        public bool NativeEnabled { get; set; }
        public byte PreBootSupported { get; set; }
        public byte ProtocolVersion { get; set; }
        public byte NumBootAcl { get; set; }
        public uint SecurityLevel { get; set; }
        public byte NvmMajorVersion { get; set; }
        public byte NvmMinorVersion { get; set; }
        public bool AllowOnly1stDepthUsbDevice { get; set; }
    }

    /// <summary>drivers_api.EndPointInfo.State, same names and values.</summary>
    public enum EndPointState
    {
        Connected = 0,
        UpstreamNotTunneled,
        WaitingForUserApproval,
        Tunneling,
        Tunneled,
        Rejected,
        UpdatingFirmware,
        Error
    }

    /// <summary>A device (drivers_api.EndPointInfo, data version 5).</summary>
    public sealed class EndPointModel
    {
        /// <summary>[0, hostPort, hop2, ...]: byte 1 is the host router's lane adapter (1 or 2 is the
        /// controller's first port, 3 or 4 its second), each further byte the downstream port of the
        /// device before it; a device's parent has its route string less the last byte.</summary>
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] RouteString { get; set; } = Array.Empty<byte>();
        public string VendorName { get; set; } = "";
        public string ModelName { get; set; } = "";
        public ushort VendorId { get; set; }
        public ushort ModelId { get; set; }
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] UniqueId { get; set; } = Array.Empty<byte>();
        /// <summary>The driver's connection id; the app sends it back with an approval.</summary>
        public byte ConnectionId { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter<EndPointState>))]
        public EndPointState State { get; set; } = EndPointState.Tunneled;
        /// <summary>The driver's "in approved list" flag (m_isInAcl); set when loaded or plugged if the
        /// unique id is in the approved list.</summary>
        public bool IsInApprovedList { get; set; }
        /// <summary>0 self-powered, 1 or 2 bus-powered.</summary>
        public uint Power { get; set; }
        public bool CertifiedForWindows { get; set; } = true;
        public bool LinkAggregated { get; set; }
        public bool LaneSpeed20G { get; set; } = true;
        public bool Boot { get; set; }
        public byte RejectionReason { get; set; }
        public byte ControllerNum { get; set; }
        public byte NumOfControllers { get; set; } = 1;
        public bool Rtd3Supported { get; set; }
        public bool ExternalGpu { get; set; }
        public string DeviceId { get; set; } = "";
        public string NvmVersion { get; set; } = "";
        /// <summary>The device's security level (written as m_securityLevel of the end point).</summary>
        public uint SecurityLevel { get; set; }
        public bool IsUpdatable { get; set; }
    }

    /// <summary>drivers_api.InterDomainConnectionInfo.State, same names and values.</summary>
    public enum HostToHostState
    {
        Idle = 0,
        InHandshake,
        LoggedOut,
        Authenticating,
        Connected,
        Error
    }

    /// <summary>A host-to-host link (drivers_api.InterDomainConnectionInfo, data version 4).</summary>
    public sealed class HostToHostLinkModel
    {
        /// <summary>As an end point's: [0, hostPort, ...].</summary>
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] RouteString { get; set; } = Array.Empty<byte>();
        public string RemoteHostName { get; set; } = "";
        [JsonConverter(typeof(JsonStringEnumConverter<HostToHostState>))]
        public HostToHostState State { get; set; } = HostToHostState.Connected;
        public bool ApproveRequired { get; set; }
        public bool LinkAggregated { get; set; }
        public bool LaneSpeed20G { get; set; } = true;
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] RemoteHostRouterUniqueId { get; set; } = Array.Empty<byte>();
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] LocalHostRouterUniqueId { get; set; } = Array.Empty<byte>();
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] LocalRouteString { get; set; } = Array.Empty<byte>();
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] RemoteRouteString { get; set; } = Array.Empty<byte>();
    }

    /// <summary>An entry of the approved list (drivers_api.ApprovedConnectionInfo, data version 2).</summary>
    public sealed class ApprovedDeviceModel
    {
        [JsonConverter(typeof(ByteArrayJsonConverter))]
        public byte[] UniqueId { get; set; } = Array.Empty<byte>();
        public string VendorName { get; set; } = "";
        public string ModelName { get; set; } = "";
        public bool InPreBoot { get; set; }
    }

    /// <summary>Reads a byte array as an array of numbers or as a hex string (spaces, ':' and '-'
    /// allowed between digits); writes an array of numbers.</summary>
    public sealed class ByteArrayJsonConverter : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            if (reader.TokenType == JsonTokenType.String)
            {
                var hex = reader.GetString().Replace(" ", "").Replace(":", "").Replace("-", "");
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    hex = hex.Substring(2);
                }
                try
                {
                    return global::System.Convert.FromHexString(hex);
                }
                catch (FormatException e)
                {
                    throw new JsonException("not a hex string: \"" + reader.GetString() + "\"", e);
                }
            }
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException("expected an array of bytes or a hex string");
            }
            var bytes = new List<byte>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType != JsonTokenType.Number || !reader.TryGetByte(out var b))
                {
                    throw new JsonException("a byte array holds numbers from 0 to 255");
                }
                bytes.Add(b);
            }
            return bytes.ToArray();
        }

        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var b in value)
            {
                writer.WriteNumberValue(b);
            }
            writer.WriteEndArray();
        }
    }

    internal static class ModelJson
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

        internal static T Clone<T>(T value)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options);
        }

        internal static (uint Major, uint Minor) ParseApiVersion(string text)
        {
            var parts = (text ?? "").Split('.');
            if (parts.Length != 2
                || !uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                throw new FormatException("apiVersion is \"major.minor\", e.g. \"7.5\"; got \"" + text + "\"");
            }
            return (major, minor);
        }
    }
}
