/*
 * Collects the helper calls a token service makes on behalf of a web session. It builds service
 * request headers from the ASP.NET session and request, and uses them to log logins and logouts,
 * load the signed-in user with their delegated users and companies, and check context, client
 * types, admin mode, password expiry, portal, language and token data. Every overload that takes
 * the concrete HttpSessionState and HttpRequest wraps them and hands off to the
 * HttpSessionStateBase/HttpRequestBase version. Most calls build their header through
 * STSRequestMessageInfo(session, request), so they read the same session entries. LogUserLogin
 * writes the UserAccessLoggingId session entry, which LogUserLogout and ValidateUserContext later
 * read.
 */
using Microsoft.IdentityModel.Claims;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Common;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Thinktecture.IdentityServer;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.MvcLib.TreeModel.ValueNodes;

namespace AlneDex.STS.Security
{
    /// <summary>
    /// Stateless static helpers: each method opens its own service client in a using block, makes
    /// one or more calls, and disposes the client before it returns, so no connection outlives a
    /// call.
    /// </summary>
    public static class AlneDexUtils
    {
        #region Wrapper methods

        /// <summary>
        /// Wraps the concrete session in HttpSessionStateWrapper so the concrete-type overloads
        /// below can pass it to the shared HttpSessionStateBase implementations.
        /// </summary>
        public static HttpSessionStateBase HttpSessionStateBase(HttpSessionState sessionState)
        {
            return new HttpSessionStateWrapper(sessionState);
        }

        /// <summary>
        /// Request counterpart of the session wrapper; the concrete-type overloads use both
        /// wrappers together before delegating.
        /// </summary>
        public static HttpRequestBase HttpRequestBase(HttpRequest httpRequest)
        {
            return new HttpRequestWrapper(httpRequest);
        }

        #endregion // Wrapper methods

        #region Default RequestMessageInfo

        /// <summary>
        /// Constructs a default RequestMessageInfo used by the STS, in services calls, to parse the request header
        /// </summary>
        /// <returns></returns>
        public static RequestMessageInfo STSRequestMessageInfo()
        {
            // Fills the header with the system application name, system company and user codes and
            // the configured IP address from CommonSettings. Calls with no session, such as
            // GetPortalCode, GetCATNumber and GetUserOrCompanyLanguage, use this header unchanged.
            return new RequestMessageInfo()
            {
                ApplicationName = CommonSettings.ApplicationName,
                CompanyCode = CommonSettings.SystemCompanyCode,
                UserCode = CommonSettings.SystemUserCode,
                FrontEndAddress = CommonSettings.IpAddress
            };
        }

        /// <summary>
        /// Starts from the system defaults and replaces each value only where the session holds
        /// one. It then may replace the application name through a relying-party lookup by realm,
        /// and finally sets the authentication method, session id and caller address. All
        /// session-aware methods in this class build their header here, so when CurrentRealm is set
        /// each of them makes an extra GetRelyingPartyByRealm call first.
        /// </summary>
        public static RequestMessageInfo STSRequestMessageInfo(HttpSessionStateBase session, HttpRequestBase request)
        {
            RequestMessageInfo reqMessageInfo = STSRequestMessageInfo();

            // A missing session entry leaves the system value in place. With no
            // LoggedInCompanyCode entry, for example, the header keeps
            // CommonSettings.SystemCompanyCode.
            if (session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"] != null)
                reqMessageInfo.CompanyCode = (string)session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"];
            if (session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode"] != null)
                reqMessageInfo.UserCode = (string)session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode"];
            if (session["http://www.alnedex.com/AlneDex.STS.Claim/CurrentRealm"] != null)
            {
                // The entry is read with ToString, so any stored object type is accepted here. An
                // empty string skips the realm lookup and keeps the default application name.
                string currentRealm = session["http://www.alnedex.com/AlneDex.STS.Claim/CurrentRealm"].ToString();
                if (!string.IsNullOrEmpty(currentRealm))
                {
                    using (AdministrationServiceClient proxy = new AdministrationServiceClient())
                    {
                        // The realm lookup sends its own header built from settings values rather
                        // than the session-derived one being assembled.
                        RequestMessageInfo realmRequestMessageInfo = new RequestMessageInfo()
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemUserCode,
                            UserCode = CommonSettings.SystemUserCode
                        };
                        GetRelyingPartyByRealmRequestMessage requestMsg = new GetRelyingPartyByRealmRequestMessage(realmRequestMessageInfo);
                        requestMsg.Realm = currentRealm;

                        GetRelyingPartyByRealmResponseMessage response = proxy.GetRelyingPartyByRealm(requestMsg);
                        if (response != null && response.QueryResult != null)
                        {
                            // Make sure the requestMessageInfo application name matches the STS CurrentRealm (the correct RPApp)
                            reqMessageInfo.ApplicationName = (ApplicationNamesEnum)Enum.Parse(typeof(ApplicationNamesEnum), response.QueryResult.Name);
                        }
                    }
                }
            }
            // A missing entry falls back to the unspecified authentication-method URI. The direct
            // string cast throws InvalidCastException if the entry holds some other type.
            reqMessageInfo.AuthenticationMethod = (string)session["http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod"] ?? "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified";
            reqMessageInfo.SessionId = session.SessionID;
            // Callers such as LogUserLogin and LogUserLogout overwrite this with an address they
            // receive as a parameter.
            reqMessageInfo.RemoteHostAddress = request.UserHostAddress;

            return reqMessageInfo;
        }

        #endregion // Default RequestMessageInfo

        #region Client Types

        public static void GetClientTypes(HttpSessionState session, HttpRequest request, string userCode, string companyCode, out bool IsBuyer, out bool IsSupplier)
        {
            GetClientTypes(HttpSessionStateBase(session), HttpRequestBase(request), userCode, companyCode, out IsBuyer, out IsSupplier);
        }
        /// <summary>
        /// Asks the common service whether companyCode is a buyer and/or a supplier. The header
        /// carries userCode as the user, and the response flags are copied straight into the out
        /// parameters.
        /// </summary>
        public static void GetClientTypes(HttpSessionStateBase session, HttpRequestBase request, string userCode, string companyCode, out bool IsBuyer, out bool IsSupplier)
        {
            using (CommonServiceClient commonClient = new CommonServiceClient())
            {
                RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
                reqMessageInfo.UserCode = userCode;
                // The header's company is forced to the system company code, replacing any
                // logged-in company from the session. The company being asked about travels only
                // in the message body.
                reqMessageInfo.CompanyCode = CommonSettings.SystemCompanyCode;

                GetClientTypeRequestMessage msgRequest = new GetClientTypeRequestMessage(reqMessageInfo);
                msgRequest.CompanyCode = companyCode;

                // The response is dereferenced without a null check, so a null reply raises
                // NullReferenceException before the out parameters are assigned.
                GetClientTypeResponseMessage response = commonClient.GetClientType(msgRequest);
                IsBuyer = response.IsBuyer;
                IsSupplier = response.IsSupplier;
            }
        }

        #endregion // Client Types

        #region Session Info

        public static Dictionary<string, UserInfo> BuildSessionInfo(HttpSessionState session, HttpRequest request, string userRef, string portalCode, bool isUsername = true)
        {
            return BuildSessionInfo(HttpSessionStateBase(session), HttpRequestBase(request), userRef, portalCode, isUsername);
        }
        /// <summary>
        /// Returns a dictionary keyed by user code. It holds the signed-in user and every delegated
        /// user, and each entry carries the companies where that user has an active membership in
        /// the given portal. Three service clients stay open together because the user, delegation
        /// and company calls run inside one nested block.
        /// </summary>
        public static Dictionary<string, UserInfo> BuildSessionInfo(HttpSessionStateBase session, HttpRequestBase request, string userRef, string portalCode, bool isUsername = true)
        {
            Dictionary<string, UserInfo> usersData = new Dictionary<string, UserInfo>();

            using (UsersServiceClient proxy = new UsersServiceClient())
            {
                using (CompaniesServiceClient proxyCompanies = new CompaniesServiceClient())
                {
                    using (AdministrationServiceClient proxyAdmin = new AdministrationServiceClient())
                    {
                        RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
                        // userRef goes into the header's user code as given, even when it is an
                        // access code or a user name rather than a user code.
                        reqMessageInfo.UserCode = userRef;

                        UserInfo userLogged = null;
                        // Logged User
                        if (isUsername)
                        {
                            GetUserByUserNameRequestMessage reqUserName = new GetUserByUserNameRequestMessage(reqMessageInfo);
                            reqUserName.UserName = userRef;

                            GetUserByUserNameResponseMessage userLoggedRespUserName = proxy.GetUserByUserName(reqUserName);
                            // An empty result list makes Items[0] throw
                            // ArgumentOutOfRangeException, so an unknown user name ends the whole
                            // call with an exception instead of an empty dictionary.
                            userLogged = new UserInfo
                            {
                                UserId = userLoggedRespUserName.QueryResult.Items[0].UserId,
                                Code = userLoggedRespUserName.QueryResult.Items[0].UserCode,
                                Name = userLoggedRespUserName.QueryResult.Items[0].DisplayName,
                                DefaultMarketplaceURL = userLoggedRespUserName.QueryResult.Items[0].DefaultMarketplaceURL,
                                DefaultMarketplaceConfiguration = userLoggedRespUserName.QueryResult.Items[0].DefaultMarketplaceConfiguration
                            };
                        }
                        else
                        {
                            GetUserByUserAccessCodeRequestMessage reqAccessCode = new GetUserByUserAccessCodeRequestMessage(reqMessageInfo);
                            reqAccessCode.UserAccessCode = userRef;

                            GetUserByUserAccessCodeResponseMessage userLoggedRespAccessCode = proxy.GetUserByUserAccessCode(reqAccessCode);
                            userLogged = new UserInfo
                            {
                                UserId = userLoggedRespAccessCode.QueryResult.UserId,
                                Code = userLoggedRespAccessCode.QueryResult.UserCode,
                                Name = userLoggedRespAccessCode.QueryResult.DisplayName,
                                DefaultMarketplaceURL = userLoggedRespAccessCode.QueryResult.DefaultMarketplaceURL,
                                DefaultMarketplaceConfiguration = userLoggedRespAccessCode.QueryResult.DefaultMarketplaceConfiguration
                            };
                        }

                        // The signed-in user goes in first. Dictionary.Add throws
                        // ArgumentException on a repeated key, so this order means a delegated
                        // user with the same code as the signed-in user fails at the later Add.
                        usersData.Add(userLogged.Code, userLogged);
                        // Delegated Users

                        GetDelegatedUsersByUserIdRequestMessage reqDelUsers = new GetDelegatedUsersByUserIdRequestMessage(reqMessageInfo);
                        reqDelUsers.UserId = userLogged.UserId;
                        // Delegation is looked up by the signed-in user's numeric id, not by the
                        // userRef passed in.
                        GetDelegatedUsersByUserIdResponseMessage usersDelRes = proxy.GetDelegatedUsersByUserId(reqDelUsers);
                        // A null or empty delegation result leaves the dictionary with only the
                        // signed-in user.
                        if (usersDelRes.QueryResult != null && usersDelRes.QueryResult.Count > 0)
                        {
                            foreach (var usedel in usersDelRes.QueryResult.Items)
                            {
                                // Two delegated users that share a code make this Add throw
                                // ArgumentException and abort the build.
                                usersData.Add(usedel.Code, new UserInfo
                                {
                                    UserId = usedel.Id,
                                    Code = usedel.Code,
                                    Name = usedel.DisplayName,
                                    DefaultMarketplaceURL = usedel.DefaultMarketplaceURL,
                                    DefaultMarketplaceConfiguration = usedel.DefaultMarketplaceConfiguration
                                });
                            }
                        }

                        // Makes one company call per dictionary entry. A signed-in user with two
                        // delegated users, for example, causes three
                        // GetCompaniesByUserActiveMembershipAndPortalCode calls.
                        foreach (var item in usersData.Values)
                        {
                            // Companies
                            GetCompaniesByUserActiveMembershipAndPortalCodeRequestMessage reqCompByUser = new GetCompaniesByUserActiveMembershipAndPortalCodeRequestMessage(reqMessageInfo);
                            reqCompByUser.UserId = item.UserId;
                            // portalCode is passed through unchanged, so the service decides what
                            // a null or empty portal code matches.
                            reqCompByUser.PortalCode = portalCode;

                            GetCompaniesByUserActiveMembershipAndPortalCodeResponseMessage companiesRes = proxyCompanies.GetCompaniesByUserActiveMembershipAndPortalCode(reqCompByUser);
                            if (companiesRes.QueryResult != null && companiesRes.QueryResult.Count > 0)
                            {
                                foreach (var compdata in companiesRes.QueryResult.Items)
                                {
                                    CompanyInfo companyInfo = new CompanyInfo
                                    {
                                        CompanyId = compdata.Id,
                                        Code = compdata.Code,
                                        Name = compdata.Name,
                                        AdministrativeMode = compdata.AdministrativeUser,
                                        DefaultMarketplaceURL = compdata.DefaultMarketplaceURL,
                                        DefaultMarketplaceConfiguration = compdata.DefaultMarketplaceConfiguration
                                    };
                                    // The first company with a given code wins and later
                                    // duplicates are dropped silently, unlike the user Adds above,
                                    // which throw.
                                    if (!item.CompanyList.ContainsKey(companyInfo.Code))
                                        item.CompanyList.Add(companyInfo.Code, companyInfo);
                                }
                            }
                        }
                    }
                }
            }

            return usersData;
        }
        /// <summary>
        /// Returns None unless both ids are nonzero and the administrator check returns a response.
        /// Otherwise it forwards the service's AdministratorMode for the user, company and resolved
        /// portal id.
        /// </summary>
        public static Fenlalio.CommonLibrary.Services.Contracts.Common.AdministrativeModesDataContract AdministratorMode(HttpSessionStateBase session, HttpRequestBase request, long userId, long companyId, string portalCode)
        {
            Fenlalio.CommonLibrary.Services.Contracts.Common.AdministrativeModesDataContract adminMode = Fenlalio.CommonLibrary.Services.Contracts.Common.AdministrativeModesDataContract.None;
            // Portal id stays 0 when portalCode is null or empty or the search finds nothing, and
            // that 0 is then sent as PortalId.
            long? portalId = 0;

            if (userId != 0 && companyId != 0)
            {
                // The header is built once and shared by the portal search and the administrator
                // check.
                RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
                using (AdministrationServiceClient proxyAdmin = new AdministrationServiceClient())
                {
                    if (portalCode != null && portalCode.Length > 0)
                    {
                        // Asks for results 1 through 5 by code, but only the first returned
                        // portal's id is used.
                        PortalSearchRequestMessage portalReqMsg = new PortalSearchRequestMessage(reqMessageInfo)
                        {
                            QueryParameters = new PortalSearchQueryParametersDataContract
                            {
                                Code = portalCode,
                                StartIdx = 1,
                                EndIdx = 5
                            }
                        };
                        PortalSearchResponseMessage portalResMsg = proxyAdmin.PortalSearch(portalReqMsg);
                        if (portalResMsg.QueryResult != null && portalResMsg.QueryResult.Count > 0)
                        {
                            // Id.Value throws InvalidOperationException if the first portal's Id
                            // is null.
                            portalId = portalResMsg.QueryResult.Items[0].Id.Value;
                        }
                    }
                }

                using (UsersServiceClient proxy = new UsersServiceClient())
                {
                    UserIsAdministratorRequestMessage reqMessage = new UserIsAdministratorRequestMessage(reqMessageInfo)
                    {
                        UserId = userId,
                        CompanyId = companyId,
                        PortalId = portalId.Value
                    };

                    UserIsAdministratorResponseMessage response = proxy.UserIsAdministrator(reqMessage);

                    // A null response leaves adminMode at None.
                    if (response != null)
                    {
                        adminMode = response.AdministratorMode;
                    }
                }
            }
            return adminMode;
        }

        #endregion // Session Info

        #region Loggins

        public static void LogUserFailedLogin(HttpSessionState session, HttpRequest request, string username, string portalCode, string remoteHostAddress, string thumbPrint, string descriptionToAdd = null)
        {
            LogUserFailedLogin(HttpSessionStateBase(session), HttpRequestBase(request), username, portalCode, remoteHostAddress, thumbPrint, descriptionToAdd);
        }
        /// <summary>
        /// Records a failed login attempt. The access type is Certificate when thumbPrint is not
        /// null, empty or whitespace, and Internet otherwise, so a blank thumbprint such as "  "
        /// counts as an Internet login.
        /// </summary>
        public static void LogUserFailedLogin(HttpSessionStateBase session, HttpRequestBase request, string username, string portalCode, string remoteHostAddress, string thumbPrint, string descriptionToAdd = null)
        {
            RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
            using (UsersServiceClient userClient = new UsersServiceClient())
            {
                userClient.UserAccessFailedLogin(new UserAccessFailedLoginRequestMessage(reqMessageInfo)
                {
                    AccessType = string.IsNullOrWhiteSpace(thumbPrint) ? AccessTypesDataContract.Internet : AccessTypesDataContract.Certificate,
                    ApplicationName = remoteHostAddress,
                    PortalCode = portalCode,
                    Username = username,
                    ThumbPrint = thumbPrint,
                    Description = descriptionToAdd
                });
            }
        }

        public static void LogUserLogin(HttpSessionState session, HttpRequest request, string remoteHostAddress)
        {
            LogUserLogin(HttpSessionStateBase(session), HttpRequestBase(request), remoteHostAddress);
        }

        /// <summary>
        /// Creates the log entry for the user loggin action
        /// </summary>
        /// <param name="session">the session</param>
        /// <param name="remoteHostAddress">The remote Host Address</param>
        public static void LogUserLogin(HttpSessionStateBase session, HttpRequestBase request, string remoteHostAddress)
        {
            // Convert.ToInt64 turns a missing entry into 0, which passes this check; only a stored
            // -1 skips logging. The Id below then unboxes the entry directly with (long), so the
            // entry must hold a boxed long or that line throws.
            if (Convert.ToInt64(session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserAccessId"]) != -1)
            {
                RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
                // Replaces the address taken from the request with the one the caller supplies.
                reqMessageInfo.RemoteHostAddress = remoteHostAddress;

                using (UsersServiceClient proxy = new UsersServiceClient())
                {
                    UserAccessGetByIdResponseMessage response = proxy.UserAccessGetById(new UserAccessGetByIdRequestMessage(reqMessageInfo)
                    {
                        Id = (long)session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserAccessId"]
                    });

                    UserAccessDataContract userAccessCenterData = response.QueryResult;

                    // The user lookup uses the UserId from the access record just fetched, so the
                    // two calls must run in this order.
                    UserDataContract user = proxy.UserGetById(new UserGetByIdRequestMessage(reqMessageInfo)
                    {
                        Id = userAccessCenterData.UserId
                    }).QueryResult;

                    UserAccessLoginRequestMessage req = new UserAccessLoginRequestMessage(reqMessageInfo)
                    {
                        UserCode = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode"].ToString(),
                        Username = userAccessCenterData.UserName,
                        DisplayName = user.DisplayName
                    };

                    // A true DelegatedLogin flag overrides the stored access type. In that case no
                    // certificate thumbprint or certificate id is sent, even for certificate
                    // accounts.
                    if (session["http://www.alnedex.com/AlneDex.STS.Claim/DelegatedLogin"] != null && (bool)session["http://www.alnedex.com/AlneDex.STS.Claim/DelegatedLogin"])
                    {
                        req.AccessType = AccessTypesDataContract.Delegated;
                    }
                    else
                    {
                        req.AccessType = userAccessCenterData.AccessType;
                        if (userAccessCenterData.AccessType == AccessTypesDataContract.Certificate)
                        {
                            // For certificate access, a live client certificate on the request
                            // takes precedence over a thumbprint saved in the session. If neither
                            // is present, no thumbprint is sent.
                            if (request.ClientCertificate.IsPresent)
                            {
                                X509Certificate2 certificate = new X509Certificate2(request.ClientCertificate.Certificate);
                                req.BusinessCertificateThumbPrint = certificate != null ? certificate.Thumbprint : null;
                            }
                            else if (session["http://www.alnedex.com/AlneDex.STS.Claim/Thumbprint"] != null)
                            {
                                req.BusinessCertificateThumbPrint = session["http://www.alnedex.com/AlneDex.STS.Claim/Thumbprint"].ToString();
                            }

                            // The certificate id comes from the stored access record, independent
                            // of which thumbprint source was used above.
                            if (userAccessCenterData.CertificateId != null)
                            {
                                req.BusinessCertificateId = userAccessCenterData.CertificateId.Value;
                            }
                        }
                    }

                    if (session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"] != null)
                        req.CompanyCode = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"].ToString();
                    // A missing company name is sent as an empty string rather than null.
                    if (session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyName"] != null)
                        req.CompanyName = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyName"].ToString();
                    else
                        req.CompanyName = string.Empty;

                    // Portal code precedence: a StringValueNode that has a value, then a plain
                    // string entry, then CommonSettings.PortalCode when the entry is neither.
                    StringValueNode vnode = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInPortalCode"] as StringValueNode;
                    if (vnode != null && vnode.HasValue)
                    {
                        req.PortalCode = vnode.Value;
                    }
                    else
                    {
                        string vstring = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInPortalCode"] as string;
                        req.PortalCode = vstring ?? CommonSettings.PortalCode; // if you gave me a null value instead of a valuenode or nothing, you're defining your portalcode
                    }

                    // Uses the application name resolved by STSRequestMessageInfo, which may come
                    // from the current realm's relying party.
                    req.ApplicationName = reqMessageInfo.ApplicationName.ToString();
                    // Convert.ToBoolean(null) is false and Convert.ToString(null) is an empty
                    // string, so missing entries become false and "" rather than throwing.
                    req.IsUserManualLogin = Convert.ToBoolean(session["http://www.alnedex.com/AlneDex.STS.Claim/IsManualLogin"]);
                    req.LoginGUID = Convert.ToString(session["http://www.alnedex.com/AlneDex.STS.Claim/LoginGUID"]);

                    // A missing entry yields false, the same result Convert.ToBoolean would give
                    // for null.
                    if (session["http://www.alnedex.com/AlneDex.STS.Claim/LoginWithCertificateWithoutProperValidation"] != null)
                    {
                        req.LoginWithCertificateWithoutProperValidation = Convert.ToBoolean(session["http://www.alnedex.com/AlneDex.STS.Claim/LoginWithCertificateWithoutProperValidation"]);
                    }
                    else
                    {
                        req.LoginWithCertificateWithoutProperValidation = false;
                    }

                    if (session["http://www.alnedex.com/AlneDex.STS.Claim/NoCRLorOCSP"] != null)
                    {
                        req.NoCRLorOCSP = Convert.ToBoolean(session["http://www.alnedex.com/AlneDex.STS.Claim/NoCRLorOCSP"]);
                    }
                    else
                    {
                        req.NoCRLorOCSP = false;
                    }

                    var loginResponse = proxy.UserAccessLogin(req);
                    // Session Add replaces any earlier value under this key, so a second login in
                    // the same session points logout at the newest logging id.
                    session.Add("UserAccessLoggingId", loginResponse.AccessLoggingId);
                }
            }
        }

        public static void LogUserLogout(HttpSessionState session, HttpRequest request, string remoteHostAddress)
        {
            LogUserLogout(HttpSessionStateBase(session), HttpRequestBase(request), remoteHostAddress);
        }

        /// <summary>
        /// Does nothing when UserAccessLoggingId is absent, for example when LogUserLogin never ran
        /// or skipped because the access id was -1.
        /// </summary>
        public static void LogUserLogout(HttpSessionStateBase session, HttpRequestBase request, string remoteHostAddress)
        {
            if (session["UserAccessLoggingId"] != null)
            {
                using (UsersServiceClient proxy = new UsersServiceClient())
                {
                    RequestMessageInfo reqMessageInfo = STSRequestMessageInfo(session, request);
                    reqMessageInfo.RemoteHostAddress = remoteHostAddress;

                    proxy.UserAccessLogout(new UserAccessLogoutRequestMessage(reqMessageInfo)
                    {
                        UserAccessLoggingId = (long)session["UserAccessLoggingId"]
                    });
                }
            }
        }

        /// <summary>
        /// Logs out by LoginGUID instead of by a session logging id, using a caller context rather
        /// than an HTTP session to build the header.
        /// </summary>
        public static void LogUserLogout(IRequestCaller ctx, string loginGUID)
        {
            using (UsersServiceClient proxy = new UsersServiceClient())
            {
                proxy.UserAccessLogout(new UserAccessLogoutRequestMessage(ctx)
                {
                    LoginGUID = loginGUID
                });
            }
        }

        #endregion // Loggins

        #region Password Alerts

        /// <summary>
        /// Returns how many days remain before the password date, for alert purposes. 0 means no
        /// alert: the record or date is missing, or 16 or more days remain. An expired password
        /// returns 1.
        /// </summary>
        public static int DisplayPasswordAlert(HttpSessionStateBase session, HttpRequestBase request, long userAccessId)
        {
            int daysPasswordExpiresIn = 0;

            using (UsersServiceClient proxy = new UsersServiceClient())
            {               
                UserAccessGetByIdResponseMessage response = proxy.UserAccessGetById(new UserAccessGetByIdRequestMessage(STSRequestMessageInfo(session, request))
                {
                    Id = userAccessId
                });
                if (response != null && response.QueryResult != null)
                {
                    if (response.QueryResult.PasswordDate != null)
                    {
                        // PasswordDate is compared with the current UTC time, so it is treated as
                        // a UTC expiry date.
                        TimeSpan ts = response.QueryResult.PasswordDate.Value - DateTime.Now.ToUniversalTime();
                        double daysLeft = ts.TotalDays;

                        // Convert.ToInt32 rounds half to even. For example, 3.6 days gives 4 and
                        // 2.5 days gives 2, while 20 days fails the under-16 test and leaves 0.
                        if (daysLeft > 0 && daysLeft < 16)
                        {
                            daysPasswordExpiresIn = Convert.ToInt32(daysLeft);
                        }
                        else if (daysLeft <= 0)
                        {
                            // An expired or just-expiring password also reports 1, so callers
                            // cannot tell it apart from one day left by the value alone.
                            daysPasswordExpiresIn = 1;
                        }
                    }
                }
            }

            return daysPasswordExpiresIn;
        }

        #endregion // Password Alerts

        #region Context Validation

        public static bool ValidateUserContext(HttpSessionState session, HttpRequest request, string portalCode, string realm, out string redirectURL, out string newPortalCode)
        {
            return ValidateUserContext(HttpSessionStateBase(session), HttpRequestBase(request), portalCode, realm, out redirectURL, out newPortalCode);
        }

        /// <summary>
        /// Asks the administration service whether the session's user, company, login GUID and
        /// logging id are still valid for the given portal and realm. When they are not, the
        /// service's redirect URL and new portal code are passed out.
        /// </summary>
        public static bool ValidateUserContext(HttpSessionStateBase session, HttpRequestBase request, string portalCode, string realm, out string redirectURL, out string newPortalCode)
        {            
            // LoggedInUserCode must be present; the other session values fall back to null or 0
            // when missing.
            string userCode = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode"].ToString();
            string companyCode = session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"] != null ? session["http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode"].ToString() : null;
            // With no logged access yet, 0 is sent as the logging id.
            long userAccessLoggingId = session["UserAccessLoggingId"] != null ? Convert.ToInt64(session["UserAccessLoggingId"]) : 0;
            string loginGUID = session["http://www.alnedex.com/AlneDex.STS.Claim/LoginGUID"] != null ? session["http://www.alnedex.com/AlneDex.STS.Claim/LoginGUID"].ToString() : null;
            
            bool isValid = false;
            redirectURL = null;
            newPortalCode = null;

            using (AdministrationServiceClient proxy = new AdministrationServiceClient())
            {
                ValidateUserContextRequestMessage reqMessage = new ValidateUserContextRequestMessage(STSRequestMessageInfo(session, request))
                {
                    UserCode = userCode, 
                    CompanyCode = companyCode,
                    LoginGUID = loginGUID,
                    PortalCode = portalCode,
                    Realm = realm,
                    UserAccessLoggingId = userAccessLoggingId
                };
                ValidateUserContextResponseMessage response = proxy.ValidateUserContext(reqMessage);

                isValid = response.IsValid;
                // Both out values stay null when the context is valid, so callers should read them
                // only after a false result.
                if (!isValid)
                {
                    redirectURL = response.RedirectURL;
                    newPortalCode = response.NewPortalCode;
                }
            }

            return isValid;
        }

        #endregion // context validation

        #region Marketplace Configurations

        /// <summary>
        /// Get the current user portal code
        /// </summary>
        /// <returns></returns>
        public static string GetPortalCode(string marketplaceConfigurationCode)
        {
            // Uses the system header only, so the result does not depend on any session. A null
            // QueryResult in the reply throws NullReferenceException.
            string portalCode = null;
            using (AdministrationServiceClient administrationClient = new AdministrationServiceClient())
            {
                GetPortalByMarketplaceConfigurationCodeResponseMessage returnMessage = administrationClient.GetPortalByMarketplaceConfigurationCode(
                    new GetPortalByMarketplaceConfigurationCodeRequestMessage(STSRequestMessageInfo())
                    {
                        MarketplaceConfigurationCode = marketplaceConfigurationCode
                    });

                portalCode = returnMessage.QueryResult.PortalCode;
            }

            return portalCode;
        }

        #endregion // Marketplace COnfigurations

        #region CATs

        /// <summary>
        /// Gets the CAT number of a certain user for certain company.
        /// <para>If the CAT number is not found, null will be returned</para>
        /// </summary>
        /// <param name="userCode">User Code</param>
        /// <param name="companyCode">Company Code</param>
        /// <returns></returns>
        public static string GetCATNumber(string userCode, string companyCode)
        {
            // Returns the CAT of the first membership detail found for the user and company, or
            // null when the response, result or item list is null or empty.
            string CAT = null;
            using (UsersServiceClient proxy = new UsersServiceClient())
            {
                MembershipDetailGetByUserAndCompanyResponseMessage response = proxy.MembershipDetailGetByUserAndCompany(new MembershipDetailGetByUserAndCompanyRequestMessage(STSRequestMessageInfo())
                {
                    CompanyCode = companyCode,
                    UserCode = userCode
                });

                if (response != null && response.QueryResult != null && response.QueryResult.Items.Count > 0)
                {
                    CAT = response.QueryResult.Items[0].CAT;
                } 
            }

            return CAT;
        }

        #endregion // CATs

        #region Application Management

        /// <summary>
        /// Reports whether the realm's base address maps to a marketplace configuration; a null or
        /// empty realm is false without any service call.
        /// </summary>
        public static bool IsMarketplaceApplication(string realm)
        {
            if (string.IsNullOrEmpty(realm))
            {
                return false;
            }
            
            // Normalises to a trailing slash before the lookup, so "abc" and "abc/" both query
            // "abc/".
            string baseAddress = realm[realm.Length - 1] == '/' ? realm : String.Format("{0}/", realm);

            AlneDex.Services.Community.Contracts.Applications.GetMarketplaceConfigurationIdByApplicationBaseAddressResponseMessage response = null;
            using (AlneDex.Services.Community.Contracts.Applications.ApplicationsServiceClient proxy = 
                new AlneDex.Services.Community.Contracts.Applications.ApplicationsServiceClient())
            {
                response = proxy.GetMarketplaceConfigurationIdByApplicationBaseAddress(
                    new AlneDex.Services.Community.Contracts.Applications.GetMarketplaceConfigurationIdByApplicationBaseAddressRequestMessage(
                        STSRequestMessageInfo())
                {
                    ApplicationBaseAddress = baseAddress
                });
            }

            if (response != null && response.QueryResult != null)
            {
                // true only when the service returns a non-null MarketplaceConfigurationId; a
                // missing response or result is false.
                return response.QueryResult.MarketplaceConfigurationId != null;
            }

            return false;
        }

        #endregion // application management

        #region Certificate Utils

        /// <summary>
        /// Extracts the token XML from a sign-in response document and reads it with the default
        /// handler collection. The resolver is set up so encrypted parts can be opened with the
        /// service certificate from StarterTokenServiceConfiguration.
        /// </summary>
        public static SecurityToken ReadSecurityToken(XmlDocument signInResponseXml)
        {
            // Create String Reader to wrap SignIn Response Token
            XmlTextReader responseReader = new XmlTextReader(new StringReader(signInResponseXml.DocumentElement.ChildNodes[0].ChildNodes[2].InnerXml));
            // DTD processing is prohibited, so a token carrying a document type declaration fails
            // to read.
            responseReader.DtdProcessing = DtdProcessing.Prohibit;
            var securityHandler = Microsoft.IdentityModel.Tokens.SecurityTokenHandlerCollection.CreateDefaultSecurityTokenHandlerCollection();

            List<SecurityToken> tokenList = new List<SecurityToken>();
            tokenList.Add(new X509SecurityToken((X509Certificate2)StarterTokenServiceConfiguration.Current.ServiceCertificate));
            // This line ensures that client is using same certificate for encryption of subject assertions that STS is using for signing
            SecurityTokenResolver sctResolver = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(
            tokenList.AsReadOnly(), false);

            // The resolver must be assigned before ReadToken so that encrypted content in the
            // token can be resolved during the read.
            securityHandler.Configuration.ServiceTokenResolver = sctResolver;
            SecurityToken token = securityHandler.ReadToken(responseReader);

            return token;
        }

        /// <summary>
        /// Validates the token with the first configured handler whose TokenType equals the token's
        /// runtime type. It returns false with a null principal when no handler matches, and any
        /// exception is logged and also yields false.
        /// </summary>
        public static bool ValidateSecutiryToken(SecurityToken token, out ClaimsPrincipal claimsPrincipal)
        {
            bool validToken = false;
            claimsPrincipal = null;
            try
            {
                // Identify proper token handler in the list and validate token
                for (int i = 0; i < StarterTokenServiceConfiguration.Current.SecurityTokenHandlers.Count; i++)
                {
                    // Matching uses exact type equality, so a token whose type derives from a
                    // handler's type is not matched by that handler.
                    if (StarterTokenServiceConfiguration.Current.SecurityTokenHandlers[i].TokenType.Equals(token.GetType()))
                    {
                        claimsPrincipal = new ClaimsPrincipal(StarterTokenServiceConfiguration.Current.SecurityTokenHandlers[i].ValidateToken(token));
                        if (claimsPrincipal == null) break;
                        validToken = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Error(ex);
            }

            return validToken;
        }

        #endregion // Certificate Utils

        #region Language Selection

        /// <summary>
        /// Looks up the language in order: the user's own language, then the company's default
        /// language, then the company's culture code, then the MasterLanguageCode app setting. The
        /// result is null if that setting is missing too.
        /// </summary>
        public static string GetUserOrCompanyLanguage(string userCode, string companyCode)
        {
            string languageCode = null;

            using (UsersServiceClient proxyUsers = new UsersServiceClient())
            {
                GetUserLanguageResponseMessage responseUserLang = proxyUsers.GetUserLanguage(new GetUserLanguageRequestMessage(STSRequestMessageInfo()) 
                { 
                    UserCode = userCode 
                });

                if (responseUserLang != null && responseUserLang.QueryResult != null)
                {
                    languageCode = responseUserLang.QueryResult.LanguageCode;
                }
            }

            // User doesn't have any language selected, go for the Buyer/Supplier
            // Fetch company profile preferred language
            if (String.IsNullOrEmpty(languageCode))
            {
                using (CompaniesServiceClient proxyCompanies = new CompaniesServiceClient())
                {
                    GetCompanyLocalizationSettingsResponseMessage response = proxyCompanies.GetCompanyLocalizationSettings(
                        new GetCompanyLocalizationSettingsRequestMessage(STSRequestMessageInfo()) 
                        { 
                            CompanyCode = companyCode 
                        });

                    if (response != null && response.QueryResult != null)
                    {
                        // The company default language is preferred over its culture code; the
                        // culture code is used only when the default is null or empty.
                        if (!String.IsNullOrEmpty(response.QueryResult.DefaultLanguageCode))
                        {
                            languageCode = response.QueryResult.DefaultLanguageCode;
                        }
                        else if (!String.IsNullOrEmpty(response.QueryResult.CultureCode))
                        {
                            languageCode = response.QueryResult.CultureCode;
                        }
                    }
                }
            }

            // Worst case scenarion, get the default Marketplace language
            if (String.IsNullOrEmpty(languageCode))
            {               
                languageCode = ConfigurationManager.AppSettings["MasterLanguageCode"];
            }

            return languageCode;
        }

        #endregion // Language Selection
    }
}
