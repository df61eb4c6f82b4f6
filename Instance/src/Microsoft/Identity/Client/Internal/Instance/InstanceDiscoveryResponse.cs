using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Identity.Client.Internal.OAuth2;

namespace Microsoft.Identity.Client.Internal.Instance
{
    /// <summary>
    /// InstanceDiscoveryResponse is the response retrieved from the instance discovery endpoint.
    /// </summary>
    [DataContract]
    internal class InstanceDiscoveryResponse : OAuth2ResponseBase
    {
        /// <summary>
        /// Only this field is added to the base error fields; the JSON name
        /// "tenant_discovery_endpoint" must match exactly for DataContract deserialization to fill
        /// it.
        /// </summary>
        [DataMember(Name = "tenant_discovery_endpoint")]
        public string TenantDiscoveryEndpoint { get; set; }
    }
}
