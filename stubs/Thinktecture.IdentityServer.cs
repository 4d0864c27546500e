// Stand-in for the Thinktecture IdentityServer host, which can't be had: the base class of its user
// mappers and the configuration it sets at start, with only the members that src/ calls.
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using X509SecurityToken = System.IdentityModel.Tokens.X509SecurityToken;

namespace Thinktecture.IdentityServer
{
    /// <summary>
    /// What the host loads to map a client certificate to a user.
    /// </summary>
    public abstract class UserMapperBase
    {
        public abstract bool TryGetUserCodeFromThumbprint(string thumbprint, out string userCode);
    }

    /// <summary>
    /// The token service's configuration, set by the host at start.
    /// </summary>
    public class StarterTokenServiceConfiguration
    {
        public static StarterTokenServiceConfiguration Current { get; set; }

        public StarterTokenServiceConfiguration(X509Certificate2 serviceCertificate)
        {
            ServiceCertificate = serviceCertificate;
            SecurityTokenHandlers = SecurityTokenHandlerCollection.CreateDefaultSecurityTokenHandlerCollection();
            SecurityTokenHandlers.Configuration.ServiceTokenResolver = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(
                new List<System.IdentityModel.Tokens.SecurityToken> { new X509SecurityToken(serviceCertificate) }.AsReadOnly(), false);
        }

        public X509Certificate2 ServiceCertificate { get; }

        /// <summary>
        /// The default handlers, trusting tokens signed with the service certificate.
        /// </summary>
        public SecurityTokenHandlerCollection SecurityTokenHandlers { get; }
    }
}
