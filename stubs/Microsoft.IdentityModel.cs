// Stand-in for Windows Identity Foundation 3.5 (Microsoft.IdentityModel), which can't be had: the claims
// principal and a token handler collection whose one handler hands the reading and validation of SAML 1.1
// and 2.0 assertions to the NuGet package Microsoft.IdentityModel.Tokens.Saml.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using System.Xml;
using Microsoft.IdentityModel.Xml;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// A principal of the identities that a token handler validated.
    /// </summary>
    public class ClaimsPrincipal : System.Security.Claims.ClaimsPrincipal
    {
        public ClaimsPrincipal(IEnumerable<ClaimsIdentity> identities)
            : base(identities)
        {
        }
    }
}

namespace Microsoft.IdentityModel.Tokens
{
    public class SecurityTokenHandlerConfiguration
    {
        /// <summary>
        /// Resolves the certificates that the handlers trust.
        /// </summary>
        public SecurityTokenResolver ServiceTokenResolver { get; set; }
    }

    public class SecurityTokenHandlerCollection : Collection<SamlSecurityTokenHandler>
    {
        public SecurityTokenHandlerConfiguration Configuration { get; } = new SecurityTokenHandlerConfiguration();

        /// <summary>
        /// One handler, for SAML 1.1 and 2.0.
        /// </summary>
        public static SecurityTokenHandlerCollection CreateDefaultSecurityTokenHandlerCollection()
        {
            // This collection holds only the one SAML handler. WIF's default collection also
            // carries handlers for other token types, such as X.509 and user-name tokens.
            SecurityTokenHandlerCollection collection = new SecurityTokenHandlerCollection();
            collection.Add(new SamlSecurityTokenHandler { Configuration = collection.Configuration });
            return collection;
        }

        public System.IdentityModel.Tokens.SecurityToken ReadToken(XmlReader reader)
        {
            foreach (SamlSecurityTokenHandler handler in this)
            {
                if (handler.CanReadToken(reader))
                {
                    return handler.ReadToken(reader);
                }
            }
            throw new SecurityTokenException("No handler can read the token at " + reader.LocalName);
        }
    }

    /// <summary>
    /// A SAML 1.1 or 2.0 assertion as read: its XML and the package's token.
    /// </summary>
    public class SamlAssertionSecurityToken : System.IdentityModel.Tokens.SecurityToken
    {
        public SamlAssertionSecurityToken(string xml, SecurityToken assertion)
        {
            Xml = xml;
            Assertion = assertion;
        }

        public string Xml { get; }

        public SecurityToken Assertion { get; }

        public override string Id
        {
            get { return Assertion.Id; }
        }

        public override DateTime ValidFrom
        {
            get { return Assertion.ValidFrom; }
        }

        public override DateTime ValidTo
        {
            get { return Assertion.ValidTo; }
        }

        public override ReadOnlyCollection<System.IdentityModel.Tokens.SecurityKey> SecurityKeys
        {
            get { return new List<System.IdentityModel.Tokens.SecurityKey>().AsReadOnly(); }
        }
    }

    /// <summary>
    /// Reads and validates SAML 1.1 and 2.0 assertions through the package.
    /// </summary>
    public class SamlSecurityTokenHandler
    {
        public SecurityTokenHandlerConfiguration Configuration { get; set; }

        public Type TokenType
        {
            get { return typeof(SamlAssertionSecurityToken); }
        }

        public bool CanReadToken(XmlReader reader)
        {
            return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Assertion"
                && (reader.NamespaceURI == Saml.SamlConstants.Namespace || reader.NamespaceURI == Saml2.Saml2Constants.Namespace);
        }

        public System.IdentityModel.Tokens.SecurityToken ReadToken(XmlReader reader)
        {
            reader.MoveToContent();
            SecurityTokenHandler handler = PackageHandler(reader.NamespaceURI == Saml.SamlConstants.Namespace);
            string xml = reader.ReadOuterXml();
            return new SamlAssertionSecurityToken(xml, handler.ReadToken(xml));
        }

        /// <summary>
        /// Validates the signature, made with a certificate that the ServiceTokenResolver resolves, and the lifetime.
        /// </summary>
        public ReadOnlyCollection<ClaimsIdentity> ValidateToken(System.IdentityModel.Tokens.SecurityToken token)
        {
            SamlAssertionSecurityToken samlToken = (SamlAssertionSecurityToken)token;
            Saml.SamlSecurityToken saml11 = samlToken.Assertion as Saml.SamlSecurityToken;
            Signature signature = saml11 != null ? saml11.Assertion.Signature : ((Saml2.Saml2SecurityToken)samlToken.Assertion).Assertion.Signature;
            if (signature == null)
            {
                throw new SecurityTokenValidationException("The assertion is not signed");
            }

            System.IdentityModel.Tokens.SecurityToken signer;
            X509RawDataKeyIdentifierClause clause = new X509RawDataKeyIdentifierClause(Convert.FromBase64String(signature.KeyInfo.X509Data.First().Certificates.First()));
            if (!Configuration.ServiceTokenResolver.TryResolveToken(clause, out signer))
            {
                throw new SecurityTokenValidationException("The assertion is signed by an untrusted certificate");
            }

            // Issuer and audience are not checked here. WIF's SAML handlers check the audience
            // restriction by default and get the issuer name from the configured issuer name
            // registry.
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                IssuerSigningKey = new X509SecurityKey(((X509SecurityToken)signer).Certificate),
                ValidateIssuer = false,
                ValidateAudience = false
            };
            SecurityToken validated;
            return new ReadOnlyCollection<ClaimsIdentity>(PackageHandler(saml11 != null).ValidateToken(samlToken.Xml, parameters, out validated).Identities.ToList());
        }

        private static SecurityTokenHandler PackageHandler(bool saml11)
        {
            return saml11 ? (SecurityTokenHandler)new Saml.SamlSecurityTokenHandler() : new Saml2.Saml2SecurityTokenHandler();
        }
    }
}
