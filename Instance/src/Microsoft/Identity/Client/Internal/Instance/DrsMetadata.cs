/*
 * Data contracts for metadata returned by the device registration service. The response extends
 * OAuth2ResponseBase and holds an IdentityProviderService object, whose three members bind to keys
 * of the same names.
 */
using Microsoft.Identity.Client.Internal.OAuth2;
using System.Runtime.Serialization;

namespace Microsoft.Identity.Client.Internal.Instance
{
    [DataContract]
    internal class IdentityProviderService
    {
        [DataMember(Name = "DeviceRegistrationServiceUrl")]
        public string DeviceRegistrationServiceUrl { get; set; }

        [DataMember(Name = "DeviceJoinUrl")]
        public string DeviceJoinUrl { get; set; }

        [DataMember(Name = "PassiveAuthEndpoint")]
        public System.Uri PassiveAuthEndpoint { get; set; }
    }

    /// <summary>
    /// Metadata from the device registration service
    /// </summary>
    [DataContract]
    internal class DrsMetadataResponse : OAuth2ResponseBase
    {
        /// <summary>
        /// Left null when the response lacks this key, since the member is not marked as required.
        /// </summary>
        [DataMember(Name = "IdentityProviderService")]
        public IdentityProviderService IdentityProviderService { get; set; }
    }
}
