/*
 * Data contract for the tenant discovery response, binding the authorization_endpoint,
 * token_endpoint and issuer keys to string properties alongside whatever OAuth2ResponseBase
 * declares.
 */
using System.Runtime.Serialization;
using Microsoft.Identity.Client.Internal.OAuth2;

namespace Microsoft.Identity.Client.Internal.Instance
{
    [DataContract]
    internal class TenantDiscoveryResponse : OAuth2ResponseBase
    {
        [DataMember(Name = "authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; }

        [DataMember(Name = "token_endpoint")]
        public string TokenEndpoint { get; set; }

        [DataMember(Name = "issuer")]
        public string Issuer { get; set; }


    }
}
