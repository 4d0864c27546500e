/*
 * Tests AlneDexUtils.ReadSecurityToken and ValidateSecutiryToken with SAML 1.1 and SAML 2.0
 * assertions issued and signed here, wrapped in a WS-Trust sign-in response. The constructor sets
 * StarterTokenServiceConfiguration.Current to a configuration built on sts.pfx, whose handlers
 * trust tokens signed with that certificate. Each theory runs once per SAML version. One test
 * expects a fresh, well-signed token to validate. The other expects a tampered, expired or
 * untrusted-signer token to fail.
 */
using System;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.IdentityModel.Tokens;
using Thinktecture.IdentityServer;
using Xunit;
using Microsoft.IdentityModel.Tokens.Saml2;
using Saml11Handler = Microsoft.IdentityModel.Tokens.Saml.SamlSecurityTokenHandler;
using SecurityToken = System.IdentityModel.Tokens.SecurityToken;

namespace AlneDex.STS.Security.Tests
{
    public class TokenTests
    {
        /// <summary>
        /// The same file StsTest uses as the client certificate; here it both signs the tokens and
        /// is the certificate the configuration trusts.
        /// </summary>
        private static readonly X509Certificate2 ServiceCertificate = new X509Certificate2("sts.pfx", "", X509KeyStorageFlags.Exportable);

        public TokenTests()
        {
            // Current is static, so each test sets it again before running.
            StarterTokenServiceConfiguration.Current = new StarterTokenServiceConfiguration(ServiceCertificate);
        }

        /// <summary>
        /// A WS-Federation sign-in response whose RequestSecurityTokenResponse holds the assertion in its third child.
        /// </summary>
        private static XmlDocument SignInResponse(bool saml2, X509Certificate2 signer, DateTime expires)
        {
            // The validity window runs from two hours before expiry up to expiry. With expiry one
            // hour ahead, the token is valid now; with expiry one hour back, the window closed an
            // hour ago.
            SecurityTokenDescriptor descriptor = new SecurityTokenDescriptor
            {
                Issuer = "https://sts.alnedex.test/",
                Audience = "https://marketplace.alnedex.test/",
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "ann") }),
                SigningCredentials = new X509SigningCredentials(signer),
                NotBefore = expires.AddHours(-2),
                IssuedAt = expires.AddHours(-2),
                Expires = expires
            };
            SecurityTokenHandler handler = saml2 ? (SecurityTokenHandler)new Saml2SecurityTokenHandler() : new Saml11Handler();
            // WriteToken turns the signed token into its assertion XML.
            string assertion = handler.WriteToken(handler.CreateToken(descriptor));

            XmlDocument response = new XmlDocument();
            // Empty Lifetime and TokenType elements put RequestedSecurityToken third, with the
            // assertion text pasted inside it.
            response.LoadXml("<t:RequestSecurityTokenResponseCollection xmlns:t=\"http://docs.oasis-open.org/ws-sx/ws-trust/200512\"><t:RequestSecurityTokenResponse>"
                + "<t:Lifetime /><t:TokenType /><t:RequestedSecurityToken>" + assertion
                + "</t:RequestedSecurityToken></t:RequestSecurityTokenResponse></t:RequestSecurityTokenResponseCollection>");
            return response;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignInResponseTokenIsReadAndValidated(bool saml2)
        {
            DateTime expires = DateTime.UtcNow.AddHours(1);
            SecurityToken token = AlneDexUtils.ReadSecurityToken(SignInResponse(saml2, ServiceCertificate, expires));
            Microsoft.IdentityModel.Claims.ClaimsPrincipal principal;

            Assert.IsType<SamlAssertionSecurityToken>(token);
            Assert.Equal(expires, token.ValidTo, TimeSpan.FromSeconds(1));
            // The principal's name comes from the single Name claim, ann.
            Assert.True(AlneDexUtils.ValidateSecutiryToken(token, out principal));
            Assert.Equal("ann", principal.Identity.Name);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TamperedExpiredOrUntrustedTokenIsNotValid(bool saml2)
        {
            X509Certificate2 untrusted = new X509Certificate2("untrusted.pfx", "", X509KeyStorageFlags.Exportable);
            Microsoft.IdentityModel.Claims.ClaimsPrincipal principal;
            XmlDocument tampered = SignInResponse(saml2, ServiceCertificate, DateTime.UtcNow.AddHours(1));
            // The first AttributeValue holds ann, the only claim. Changing it after signing leaves
            // the signature no longer matching the content.
            XmlNode nameValue = tampered.SelectSingleNode("//*[local-name()='AttributeValue']");
            nameValue.InnerText = "eve";

            Assert.False(AlneDexUtils.ValidateSecutiryToken(AlneDexUtils.ReadSecurityToken(tampered), out principal));
            Assert.False(AlneDexUtils.ValidateSecutiryToken(AlneDexUtils.ReadSecurityToken(SignInResponse(saml2, ServiceCertificate, DateTime.UtcNow.AddHours(-1))), out principal));
            // Signed with untrusted.pfx, which is not the certificate the configuration trusts.
            Assert.False(AlneDexUtils.ValidateSecutiryToken(AlneDexUtils.ReadSecurityToken(SignInResponse(saml2, untrusted, DateTime.UtcNow.AddHours(1))), out principal));
            // The last failed validation leaves the principal null.
            Assert.Null(principal);
        }
    }
}
