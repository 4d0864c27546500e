/*
 * Runs one sign-in from start to finish against in-memory data. It fills the static CommunityData
 * lists with two users, one company, one portal and one relying party, then turns the
 * certificate's thumbprint into a user code through a mapper loaded by type name. That code goes
 * into an in-process session together with the company, access, portal and realm, each under a key
 * built from the Claim prefix. AlneDexUtils then reads that session to build session info, log the
 * login, validate the context and log the logout, so the session has to be filled before any of
 * those calls.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.SessionState;
using AlneDex.Services.Community;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Thinktecture.IdentityServer;

namespace AlneDex.STS.Security.Example
{
    /// <summary>
    /// Does the STS host's part: fills the Community data, loads the user mapper and calls the sign-in page's helpers.
    /// </summary>
    public static class Program
    {
        private const string Realm = "https://marketplace.alnedex.example/";
        private const string Claim = "http://www.alnedex.com/AlneDex.STS.Claim/";

        public static void Main()
        {
            // The certificate file must sit beside the executable. Its thumbprint is used both for
            // user 1's certificate access and for the mapper lookup below, so the two see the same
            // value.
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.cer"));

            #region A small organisation

            CommunityData.Users.Add(new UserDataContract { Id = 1, Code = "ANN", DisplayName = "Ann Smith" });
            CommunityData.Users.Add(new UserDataContract { Id = 2, Code = "BOB", DisplayName = "Bob Jones" });
            // User 1 gets two accesses. Id 11 is the Internet access that the session names as the
            // logged-in access below. Id 12 is the certificate access that carries the thumbprint.
            CommunityData.UserAccesses.Add(new UserAccessDataContract { Id = 11, Code = "ANN-PWD", UserId = 1, UserName = "ann", AccessType = AccessTypesDataContract.Internet });
            CommunityData.UserAccesses.Add(new UserAccessDataContract { Id = 12, Code = "ANN-CERT", UserId = 1, UserName = "ann.cert", AccessType = AccessTypesDataContract.Certificate, Thumbprint = certificate.Thumbprint });
            CommunityData.Delegations.Add(new UserDelegationDataContract { UserId = 2, DelegatedUserId = 1 });
            CommunityData.Companies.Add(new CompanyDataContract { Id = 21, Code = "ACME", Name = "Acme Ltd", IsBuyer = true, DefaultLanguageCode = "de" });
            CommunityData.Portals.Add(new PortalDataContract { Id = 31, Code = "MAIN", URL = "https://portal.alnedex.example/" });
            // Only user 1's membership sets an Administrator mode. User 2's membership leaves that
            // field at the contract's default.
            CommunityData.Memberships.Add(new MembershipDataContract { UserId = 1, CompanyId = 21, PortalId = 31, IsActive = true, AdministrativeMode = AdministrativeModesDataContract.Administrator });
            CommunityData.Memberships.Add(new MembershipDataContract { UserId = 2, CompanyId = 21, PortalId = 31, IsActive = true });
            // This realm is the same constant that is stored as CurrentRealm and passed to
            // ValidateUserContext, so all three agree.
            CommunityData.RelyingParties.Add(new RelyingPartyDataContract { Name = "Marketplace", Realm = Realm });

            #endregion // A small organisation

            // Type.GetType returns null if the assembly or type cannot be found, and
            // CreateInstance then throws ArgumentNullException. The cast requires the type to
            // derive from UserMapperBase.
            UserMapperBase mapper = (UserMapperBase)Activator.CreateInstance(Type.GetType("AlneDex.STS.Security.AlneDexUserMapper, AlneDex.STS.Security"));
            string userCode;
            // The returned flag is not checked, so userCode goes into the session either way.
            mapper.TryGetUserCodeFromThumbprint(certificate.Thumbprint, out userCode);
            Console.WriteLine("Certificate user: " + userCode);

            // Empty file-path and query strings and a response that discards its output are enough
            // to build an HttpContext that a session can be attached to.
            HttpContext context = new HttpContext(new HttpRequest("", "https://sts.alnedex.example/", ""), new HttpResponse(TextWriter.Null));
            // Attaches a new, writable, cookie-based, in-process session with a 20-minute timeout
            // and a fresh GUID id, because a bare HttpContext has no session.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString(), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpSessionState session = context.Session;
            session[Claim + "LoggedInUserCode"] = userCode;
            session[Claim + "LoggedInCompanyCode"] = "ACME";
            // The access id is stored as a long, 11L, which matches access id 11 above.
            session[Claim + "LoggedInUserAccessId"] = 11L;
            session[Claim + "LoggedInPortalCode"] = "MAIN";
            session[Claim + "CurrentRealm"] = Realm;
            session[Claim + "LoginGUID"] = Guid.NewGuid().ToString();

            // Values is enumerated, so the result is a keyed collection of UserInfo, and each
            // entry lists the keys of its CompanyList.
            foreach (UserInfo user in AlneDexUtils.BuildSessionInfo(session, context.Request, "ann", "MAIN").Values)
            {
                Console.WriteLine("Session user: " + user.Code + " (" + user.Name + "), companies: " + string.Join(", ", user.CompanyList.Keys));
            }

            AlneDexUtils.LogUserLogin(session, context.Request, "127.0.0.1");
            // Concatenating a null session value prints nothing after the label.
            Console.WriteLine("Login logged as entry " + session["UserAccessLoggingId"]);

            string redirectURL, newPortalCode;
            // redirectURL and newPortalCode are filled by the check but not used afterwards.
            Console.WriteLine("Context valid in MAIN: " + AlneDexUtils.ValidateUserContext(session, context.Request, "MAIN", Realm, out redirectURL, out newPortalCode));

            AlneDexUtils.LogUserLogout(session, context.Request, "127.0.0.1");
            // The first AccessLog entry is read because this method adds nothing to AccessLog
            // before the login is logged.
            Console.WriteLine("Entry closed at logout: " + CommunityData.AccessLog[0].LogoutDate.HasValue);
            // The company's DefaultLanguageCode "de" is the only language value set in this data.
            Console.WriteLine("Language: " + AlneDexUtils.GetUserOrCompanyLanguage(userCode, "ACME"));
        }
    }
}
