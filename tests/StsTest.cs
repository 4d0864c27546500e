/*
 * Base class for the STS tests. Its constructor replaces each CommunityData list with a small
 * fixed organisation and clears the logs. xUnit makes a new test class instance for every test, so
 * each test starts from the same data. The assembly attribute turns off parallel runs because
 * CommunityData is static and shared between tests. NewContext builds a real HttpContext over a
 * SimpleWorkerRequest subclass, with an in-process session already holding the logged-in claims
 * that AlneDexUtils reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using AlneDex.Services.Community;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Applications;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneDex.STS.Security.Tests
{
    /// <summary>
    /// Puts a small organisation into CommunityData before each test, and builds what the STS's pages hand in.
    /// </summary>
    public abstract class StsTest
    {
        /// <summary>
        /// This realm is also the fixture relying party's realm and the application's base address,
        /// and it keeps its trailing slash.
        /// </summary>
        protected const string Realm = "https://marketplace.alnedex.test/";
        /// <summary>
        /// Prefix of the session keys for claims; tests store values under Claim plus a name such
        /// as LoginGUID or Thumbprint.
        /// </summary>
        protected const string Claim = "http://www.alnedex.com/AlneDex.STS.Claim/";

        /// <summary>
        /// Loaded from the working directory with an empty password; TokenTests signs tokens with
        /// the same file, and access A2 stores its thumbprint.
        /// </summary>
        protected static readonly X509Certificate2 ClientCertificate = new X509Certificate2("sts.pfx", "", X509KeyStorageFlags.Exportable);

        protected StsTest()
        {
            // U1 (Ann) has two accesses: A1 (id 5, internet, username ann) and A2 (id 6,
            // certificate). U2 delegates to U1.
            CommunityData.Users = new List<UserDataContract>
            {
                new UserDataContract { Id = 1, Code = "U1", DisplayName = "Ann", LanguageCode = "fr" },
                new UserDataContract { Id = 2, Code = "U2" }
            };
            CommunityData.UserAccesses = new List<UserAccessDataContract>
            {
                new UserAccessDataContract { Id = 5, Code = "A1", UserId = 1, UserName = "ann", AccessType = AccessTypesDataContract.Internet },
                new UserAccessDataContract { Id = 6, Code = "A2", UserId = 1, UserName = "ann.cert", AccessType = AccessTypesDataContract.Certificate, Thumbprint = ClientCertificate.Thumbprint, CertificateId = 7, Password = new byte[] { 1, 2 } }
            };
            CommunityData.Delegations = new List<UserDelegationDataContract> { new UserDelegationDataContract { UserId = 2, DelegatedUserId = 1 } };
            CommunityData.Companies = new List<CompanyDataContract>
            {
                new CompanyDataContract { Id = 10, Code = "C1", DefaultLanguageCode = "de" },
                new CompanyDataContract { Id = 20, Code = "C2", IsSupplier = true, CultureCode = "es-ES" }
            };
            CommunityData.Portals = new List<PortalDataContract>
            {
                new PortalDataContract { Id = 100, Code = "P1", URL = "https://p1.alnedex.test/", MarketplaceConfigurationCode = "MC1" },
                new PortalDataContract { Id = 200, Code = "P2" }
            };
            // U1 is administrator in C1/P1 with CAT-1 and a plain member in C2/P2; U2 is a plain
            // member in C1/P1.
            CommunityData.Memberships = new List<MembershipDataContract>
            {
                new MembershipDataContract { UserId = 1, CompanyId = 10, PortalId = 100, IsActive = true, AdministrativeMode = AdministrativeModesDataContract.Administrator, CAT = "CAT-1" },
                new MembershipDataContract { UserId = 1, CompanyId = 20, PortalId = 200, IsActive = true },
                new MembershipDataContract { UserId = 2, CompanyId = 10, PortalId = 100, IsActive = true }
            };
            CommunityData.RelyingParties = new List<RelyingPartyDataContract> { new RelyingPartyDataContract { Name = "Marketplace", Realm = Realm } };
            CommunityData.Applications = new List<ApplicationDataContract> { new ApplicationDataContract { BaseAddress = Realm, MarketplaceConfigurationId = 1 } };
            // These three logs are emptied rather than replaced, unlike the lists above.
            CommunityData.AccessLog.Clear();
            CommunityData.FailedLogins.Clear();
            CommunityData.BusinessCertificates.Clear();
        }

        /// <summary>
        /// A context with a real session and a request from 127.0.0.1 carrying the client certificate, and the given session values.
        /// </summary>
        protected static HttpContext NewContext(X509Certificate2 clientCertificate = null, long userAccessId = 5)
        {
            // By default the request carries no certificate and the session names access 5 (A1,
            // internet). Login tests pass ClientCertificate with 6, or -1 for an access that
            // doesn't exist.
            HttpContext context = new HttpContext(new WorkerRequest(clientCertificate));
            // Every context gets session id session-1, a 20-minute timeout, a new in-process
            // session that is not read-only, and cookie mode.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("session-1", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            context.Session[Claim + "LoggedInUserAccessId"] = userAccessId;
            context.Session[Claim + "LoggedInUserCode"] = "U1";
            context.Session[Claim + "LoggedInCompanyCode"] = "C1";
            return context;
        }

        /// <summary>
        /// A request for SignIn.aspx at application root / in the working directory, with an empty
        /// query string and discarded output.
        /// </summary>
        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly X509Certificate2 certificate;

            public WorkerRequest(X509Certificate2 certificate)
                : base("/", Directory.GetCurrentDirectory(), "SignIn.aspx", "", TextWriter.Null)
            {
                this.certificate = certificate;
            }

            public override byte[] GetClientCertificate()
            {
                // No certificate is reported as an empty byte array.
                return certificate == null ? new byte[0] : certificate.RawData;
            }

            public override string GetRemoteAddress()
            {
                return "127.0.0.1";
            }

            public override string GetServerVariable(string name)
            {
                // ASP.NET reads bit 0 of CERT_FLAGS as the sign that a client certificate is
                // present, so the flag is set only when one was given.
                return name == "CERT_FLAGS" && certificate != null ? "1" : base.GetServerVariable(name);
            }
        }
    }
}
