/*
 * xUnit tests that run AlneDexUserMapper and AlneDexUtils against the small organisation that the
 * StsTest constructor writes into CommunityData before every test. They cover mapping a client
 * certificate to its user and access, building request and session info from session values,
 * logging logins, failed logins and logouts, the password alert, and portal, CAT, application and
 * language lookups. Each test builds its own HttpContext through NewContext, so the session names
 * user U1, company C1 and access 5 unless the test changes it. Log assertions read
 * CommunityData.AccessLog and FailedLogins, which the base constructor clears, so indexes count
 * only the current test's calls.
 */
using System;
using System.Collections.Generic;
using System.Web;
using AlneDex.Services.Community;
using AlneDex.Services.Community.Contracts.Users;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Services.Contracts.Certificatekb;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Fenlalio.CommonLibrary.SOA;
using Thinktecture.IdentityServer;
using Xunit;

namespace AlneDex.STS.Security.Tests
{
    public class JobTests : StsTest
    {
        #region User mapper

        [Fact]
        public void HostMapsThumbprintToTheUserOfTheCertificateAccess()
        {
            // The mapper is called through UserMapperBase, the type the host loads.
            UserMapperBase mapper = new AlneDexUserMapper();
            string userCode;

            // ClientCertificate's thumbprint is on access A2, whose UserId 1 is U1; lowercasing it
            // checks that the match ignores case.
            Assert.True(mapper.TryGetUserCodeFromThumbprint(ClientCertificate.Thumbprint.ToLowerInvariant(), out userCode));
            Assert.Equal("U1", userCode);
            // A thumbprint on no access gives false and an empty string, not null.
            Assert.False(mapper.TryGetUserCodeFromThumbprint("00FF", out userCode));
            Assert.Equal(string.Empty, userCode);
        }

        [Fact]
        public void CertificateGivesItsAccess()
        {
            string accessCode;
            long accessId;
            byte[] password;

            // This overload takes the certificate itself and hands back A2's code, id (6) and
            // password bytes from the fixture.
            Assert.True(AlneDexUserMapper.TryGetUserCodeFromThumbprint(ClientCertificate, out accessCode, out accessId, out password));
            Assert.Equal("A2", accessCode);
            Assert.Equal(6, accessId);
            Assert.Equal(new byte[] { 1, 2 }, password);
        }

        [Fact]
        public void BusinessCertificateIsStoredOnce()
        {
            BusinessCertificateDataContract first = AlneDexUserMapper.GetBusinessCertificate(ClientCertificate);

            Assert.Equal(ClientCertificate.Thumbprint, first.Thumbprint);
            // The same instance is returned on the second call, so the certificate is stored only
            // once; BusinessCertificates is cleared by the constructor, so the first call is the
            // one that stores it.
            Assert.Same(first, AlneDexUserMapper.GetBusinessCertificate(ClientCertificate));
        }

        #endregion // User mapper

        #region Session info

        [Fact]
        public void RequestMessageInfoTakesTheSessionOverTheSettings()
        {
            // With no session or request, no session value can supply the user code, so SYSUSER
            // has to come from the test host's configuration.
            Assert.Equal("SYSUSER", AlneDexUtils.STSRequestMessageInfo().UserCode);

            HttpContext context = NewContext();
            // The fixture's only relying party is named Marketplace and has this realm; the test
            // then expects Marketplace as the application name.
            context.Session[Claim + "CurrentRealm"] = Realm;
            RequestMessageInfo info = AlneDexUtils.STSRequestMessageInfo(AlneDexUtils.HttpSessionStateBase(context.Session), AlneDexUtils.HttpRequestBase(context.Request));

            Assert.Equal(ApplicationNamesEnum.Marketplace, info.ApplicationName);
            Assert.Equal("U1", info.UserCode);
            Assert.Equal("C1", info.CompanyCode);
            Assert.Equal("127.0.0.1", info.FrontEndAddress);
            Assert.Equal("127.0.0.1", info.RemoteHostAddress);
            Assert.Equal("session-1", info.SessionId);
        }

        [Fact]
        public void ClientTypesAreTheCompanys()
        {
            HttpContext context = NewContext();
            bool isBuyer, isSupplier;

            // The explicit company C2 decides, not the session's C1: C2 has IsSupplier set and no
            // buyer flag.
            AlneDexUtils.GetClientTypes(context.Session, context.Request, "U1", "C2", out isBuyer, out isSupplier);

            Assert.False(isBuyer);
            Assert.True(isSupplier);
        }

        /// <summary>
        /// Username ann belongs to access A1 and code A2 to the certificate access; both lead to
        /// user U1, so both runs expect the same result.
        /// </summary>
        [Theory]
        [InlineData("ann", true)]
        [InlineData("A2", false)]
        public void SessionInfoHoldsTheUserItsDelegatorsAndTheirCompaniesInThePortal(string userRef, bool isUsername)
        {
            HttpContext context = NewContext();

            Dictionary<string, UserInfo> users = AlneDexUtils.BuildSessionInfo(context.Session, context.Request, userRef, "P1", isUsername);

            // U2 is present because the fixture's delegation has UserId 2 and DelegatedUserId 1.
            // Only C1 is listed for U1, because U1's C2 membership is in portal P2, not P1.
            Assert.Equal(new[] { "U1", "U2" }, users.Keys);
            Assert.Equal("Ann", users["U1"].Name);
            Assert.Equal(new[] { "C1" }, users["U1"].CompanyList.Keys);
            Assert.Equal(AdministrativeModesDataContract.Administrator, users["U1"].CompanyList["C1"].AdministrativeMode);
            // U2's membership leaves AdministrativeMode at its default, None.
            Assert.Equal(AdministrativeModesDataContract.None, users["U2"].CompanyList["C1"].AdministrativeMode);
        }

        [Fact]
        public void AdministratorModeIsTheMembershipsInThePortal()
        {
            HttpContext context = NewContext();
            HttpSessionStateBase session = AlneDexUtils.HttpSessionStateBase(context.Session);
            HttpRequestBase request = AlneDexUtils.HttpRequestBase(context.Request);

            // 1 and 10 match the user and company ids of the fixture's administrator membership in
            // P1. Changing the portal to P2, or either id to 0, gives None.
            Assert.Equal(AdministrativeModesDataContract.Administrator, AlneDexUtils.AdministratorMode(session, request, 1, 10, "P1"));
            Assert.Equal(AdministrativeModesDataContract.None, AlneDexUtils.AdministratorMode(session, request, 1, 10, "P2"));
            Assert.Equal(AdministrativeModesDataContract.None, AlneDexUtils.AdministratorMode(session, request, 0, 10, "P1"));
            Assert.Equal(AdministrativeModesDataContract.None, AlneDexUtils.AdministratorMode(session, request, 1, 0, "P1"));
        }

        #endregion // Session info

        #region Logging

        [Fact]
        public void FailedLoginIsLoggedWithItsAccessType()
        {
            HttpContext context = NewContext();

            // A real thumbprint is recorded as Certificate access. A blank " " is recorded as
            // Internet, so whitespace counts as no certificate. Entries are read in call order.
            AlneDexUtils.LogUserFailedLogin(context.Session, context.Request, "ann", "P1", "127.0.0.1", ClientCertificate.Thumbprint);
            AlneDexUtils.LogUserFailedLogin(context.Session, context.Request, "ann", "P1", "127.0.0.1", " ");

            Assert.Equal(AccessTypesDataContract.Certificate, CommunityData.FailedLogins[0].AccessType);
            Assert.Equal(AccessTypesDataContract.Internet, CommunityData.FailedLogins[1].AccessType);
        }

        [Fact]
        public void LoginIsLoggedWithTheCertificatesThumbprint()
        {
            // Access 6 is the certificate access A2. The second context has no certificate, so its
            // thumbprint comes from the session's Thumbprint claim. Access id -1 matches no
            // access.
            HttpContext withCertificate = NewContext(ClientCertificate, 6);
            HttpContext withoutCertificate = NewContext(null, 6);
            withoutCertificate.Session[Claim + "Thumbprint"] = "AB12";
            HttpContext notLoggedIn = NewContext(null, -1);

            AlneDexUtils.LogUserLogin(withCertificate.Session, withCertificate.Request, "127.0.0.2");
            AlneDexUtils.LogUserLogin(withoutCertificate.Session, withoutCertificate.Request, "127.0.0.2");
            AlneDexUtils.LogUserLogin(notLoggedIn.Session, notLoggedIn.Request, "127.0.0.2");

            // Only two entries exist, so the login with access -1 wrote nothing.
            Assert.Equal(2, CommunityData.AccessLog.Count);
            // The second entry's id is put into the session as a long under UserAccessLoggingId.
            Assert.Equal(2L, withoutCertificate.Session["UserAccessLoggingId"]);
            UserAccessLoginRequestMessage login = CommunityData.AccessLog[0].Login;
            Assert.Equal(ClientCertificate.Thumbprint, login.BusinessCertificateThumbPrint);
            Assert.Equal("AB12", CommunityData.AccessLog[1].Login.BusinessCertificateThumbPrint);
            // 7 is A2's CertificateId and Ann is U1's display name.
            Assert.Equal(7, login.BusinessCertificateId);
            Assert.Equal("Ann", login.DisplayName);
            Assert.Equal("P1", login.PortalCode);
            Assert.Equal("127.0.0.2", login.Caller.RemoteHostAddress);
        }

        [Fact]
        public void LogoutClosesTheEntryBySessionOrByLoginGuid()
        {
            HttpContext first = NewContext();
            HttpContext second = NewContext();
            second.Session[Claim + "LoginGUID"] = "guid-2";
            AlneDexUtils.LogUserLogin(first.Session, first.Request, "127.0.0.2");
            AlneDexUtils.LogUserLogin(second.Session, second.Request, "127.0.0.2");

            // Both contexts share session id session-1, yet this closes only the first entry. The
            // second, whose session holds a LoginGUID, stays open until the GUID overload closes
            // it.
            AlneDexUtils.LogUserLogout(first.Session, first.Request, "127.0.0.2");
            Assert.NotNull(CommunityData.AccessLog[0].LogoutDate);
            Assert.Null(CommunityData.AccessLog[1].LogoutDate);

            AlneDexUtils.LogUserLogout(AlneDexUtils.STSRequestMessageInfo(), "guid-2");
            Assert.NotNull(CommunityData.AccessLog[1].LogoutDate);
        }

        [Fact]
        public void PasswordAlertCountsTheDaysLeft()
        {
            HttpContext context = NewContext();
            HttpSessionStateBase session = AlneDexUtils.HttpSessionStateBase(context.Session);
            HttpRequestBase request = AlneDexUtils.HttpRequestBase(context.Request);
            // Access 5 is the one the session names. The test edits the fixture object in place
            // and expects the next call to see the change.
            UserAccessDataContract access = CommunityData.UserAccesses[0];

            access.PasswordDate = DateTime.UtcNow.AddDays(10).AddHours(1);
            // A password date 10 days and 1 hour ahead gives 10, not 11, with 5 as the last
            // argument.
            Assert.Equal(10, AlneDexUtils.DisplayPasswordAlert(session, request, 5));
            access.PasswordDate = DateTime.UtcNow.AddDays(-1);
            // A date one day in the past gives 1, and one 20 days ahead gives 0.
            Assert.Equal(1, AlneDexUtils.DisplayPasswordAlert(session, request, 5));
            access.PasswordDate = DateTime.UtcNow.AddDays(20);
            Assert.Equal(0, AlneDexUtils.DisplayPasswordAlert(session, request, 5));
        }

        #endregion // Logging

        #region Context, portals, CATs, applications, languages

        [Fact]
        public void UserContextIsValidInAPortalOfTheMembership()
        {
            HttpContext context = NewContext();
            // The login must be logged first; after the logout further down, validation fails even
            // for P1.
            AlneDexUtils.LogUserLogin(context.Session, context.Request, "127.0.0.2");
            string redirectURL, newPortalCode;

            Assert.True(AlneDexUtils.ValidateUserContext(context.Session, context.Request, "P1", Realm, out redirectURL, out newPortalCode));
            Assert.False(AlneDexUtils.ValidateUserContext(context.Session, context.Request, "P2", Realm, out redirectURL, out newPortalCode));
            // P2 is refused, and the portal of U1's C1 membership, P1, is handed back with its URL
            // as the redirect.
            Assert.Equal("P1", newPortalCode);
            Assert.Equal("https://p1.alnedex.test/", redirectURL);

            AlneDexUtils.LogUserLogout(context.Session, context.Request, "127.0.0.2");
            Assert.False(AlneDexUtils.ValidateUserContext(context.Session, context.Request, "P1", Realm, out redirectURL, out newPortalCode));
        }

        [Fact]
        public void PortalCodeIsTheMarketplaceConfigurations()
        {
            // MC1 is P1's MarketplaceConfigurationCode.
            Assert.Equal("P1", AlneDexUtils.GetPortalCode("MC1"));
        }

        [Fact]
        public void CatNumberIsTheMemberships()
        {
            Assert.Equal("CAT-1", AlneDexUtils.GetCATNumber("U1", "C1"));
            // U2 has no membership in C2, so the CAT is null; CAT-1 is set only on U1's C1
            // membership.
            Assert.Null(AlneDexUtils.GetCATNumber("U2", "C2"));
        }

        [Fact]
        public void MarketplaceApplicationIsFoundByBaseAddress()
        {
            Assert.True(AlneDexUtils.IsMarketplaceApplication(Realm));
            // The realm matches with or without its trailing slash; another host and an empty
            // string do not.
            Assert.True(AlneDexUtils.IsMarketplaceApplication(Realm.TrimEnd('/')));
            Assert.False(AlneDexUtils.IsMarketplaceApplication("https://other.alnedex.test"));
            Assert.False(AlneDexUtils.IsMarketplaceApplication(""));
        }

        [Fact]
        public void LanguageIsTheUsersElseTheCompanysElseTheMasterOne()
        {
            // U1's own fr wins over the company. U2 has no language, so C1's default de is used.
            // C2 has no default but has culture es-ES. Unknown company C9 falls back to en.
            Assert.Equal("fr", AlneDexUtils.GetUserOrCompanyLanguage("U1", "C2"));
            Assert.Equal("de", AlneDexUtils.GetUserOrCompanyLanguage("U2", "C1"));
            Assert.Equal("es-ES", AlneDexUtils.GetUserOrCompanyLanguage("U2", "C2"));
            Assert.Equal("en", AlneDexUtils.GetUserOrCompanyLanguage("U2", "C9"));
        }

        #endregion // Context, portals, CATs, applications, languages
    }
}
