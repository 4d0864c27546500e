// Stand-in for the AlneDex Community Users service and its contracts: the client answers in process from CommunityData.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Users
{
    #region Data contracts

    /// <summary>
    /// UsersServiceClient answers in process from the static lists of CommunityData, ignores the
    /// caller in each request and releases nothing on Dispose. Its login, logout and failed-login
    /// calls write to the shared AccessLog and FailedLogins lists, so their effects outlast the
    /// client and are seen by AdministrationServiceClient.ValidateUserContext. Login ids are the
    /// log's count plus one, so the first entry gets 1. Logout stamps the current UTC time on the
    /// first open matching entry and does nothing when none matches. Lookups of a user by id use
    /// First, so an access or delegation whose user is missing from Users makes the call throw.
    /// </summary>
    public enum AccessTypesDataContract
    {
        Internet,
        Certificate,
        Delegated
    }

    public class UserDataContract
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public string DefaultMarketplaceURL { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public string LanguageCode { get; set; }
    }

    public class UserAccessDataContract
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public byte[] Password { get; set; }
        public AccessTypesDataContract AccessType { get; set; }
        public string Thumbprint { get; set; }
        public long? CertificateId { get; set; }
        public DateTime? PasswordDate { get; set; }
    }

    /// <summary>
    /// UserId delegated to DelegatedUserId.
    /// </summary>
    public class UserDelegationDataContract
    {
        public long UserId { get; set; }
        public long DelegatedUserId { get; set; }
    }

    public class MembershipDataContract
    {
        public long UserId { get; set; }
        public long CompanyId { get; set; }
        public long PortalId { get; set; }
        public bool IsActive { get; set; }
        public AdministrativeModesDataContract AdministrativeMode { get; set; }
        public string CAT { get; set; }
    }

    /// <summary>
    /// An entry of the access log: open until LogoutDate is set.
    /// </summary>
    public class UserAccessLoggingDataContract
    {
        public long AccessLoggingId { get; set; }
        public UserAccessLoginRequestMessage Login { get; set; }
        public DateTime? LogoutDate { get; set; }
    }

    public class GetUserAccessByCertificateThumbprintQueryResultSetDataContract
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public byte[] Password { get; set; }
        public long UserId { get; set; }
    }

    public class GetUserByUserNameQueryResultSetDataContract
    {
        public long UserId { get; set; }
        public string UserCode { get; set; }
        public string DisplayName { get; set; }
        public string DefaultMarketplaceURL { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
    }

    #endregion // Data contracts

    #region Messages

    public class GetUserAccessByCertificateThumbprintRequestMessage : RequestMessage
    {
        public GetUserAccessByCertificateThumbprintRequestMessage(IRequestCaller caller) : base(caller) { }
        public string Thumbprint { get; set; }
        public byte[] Certificate { get; set; }
    }

    public class GetUserAccessByCertificateThumbprintResponseMessage : ResponseMessage<GetUserAccessByCertificateThumbprintQueryResultSetDataContract> { }

    public class UserGetByIdRequestMessage : RequestMessage
    {
        public UserGetByIdRequestMessage(IRequestCaller caller) : base(caller) { }
        public long Id { get; set; }
    }

    public class UserGetByIdResponseMessage : ResponseMessage<UserDataContract> { }

    public class GetUserByUserNameRequestMessage : RequestMessage
    {
        public GetUserByUserNameRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserName { get; set; }
    }

    public class GetUserByUserNameResponseMessage : ResponseMessage<QueryResultListDataContract<GetUserByUserNameQueryResultSetDataContract>> { }

    public class GetUserByUserAccessCodeRequestMessage : RequestMessage
    {
        public GetUserByUserAccessCodeRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserAccessCode { get; set; }
    }

    public class GetUserByUserAccessCodeResponseMessage : ResponseMessage<GetUserByUserNameQueryResultSetDataContract> { }

    public class GetDelegatedUsersByUserIdRequestMessage : RequestMessage
    {
        public GetDelegatedUsersByUserIdRequestMessage(IRequestCaller caller) : base(caller) { }
        public long UserId { get; set; }
    }

    public class GetDelegatedUsersByUserIdResponseMessage : ResponseMessage<QueryResultListDataContract<UserDataContract>> { }

    public class UserIsAdministratorRequestMessage : RequestMessage
    {
        public UserIsAdministratorRequestMessage(IRequestCaller caller) : base(caller) { }
        public long UserId { get; set; }
        public long CompanyId { get; set; }
        public long PortalId { get; set; }
    }

    public class UserIsAdministratorResponseMessage
    {
        public AdministrativeModesDataContract AdministratorMode { get; set; }
    }

    public class UserAccessGetByIdRequestMessage : RequestMessage
    {
        public UserAccessGetByIdRequestMessage(IRequestCaller caller) : base(caller) { }
        public long Id { get; set; }
    }

    public class UserAccessGetByIdResponseMessage : ResponseMessage<UserAccessDataContract> { }

    public class UserAccessLoginRequestMessage : RequestMessage
    {
        public UserAccessLoginRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserCode { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public AccessTypesDataContract AccessType { get; set; }
        public string BusinessCertificateThumbPrint { get; set; }
        public long BusinessCertificateId { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string PortalCode { get; set; }
        public string ApplicationName { get; set; }
        public bool IsUserManualLogin { get; set; }
        public string LoginGUID { get; set; }
        public bool LoginWithCertificateWithoutProperValidation { get; set; }
        public bool NoCRLorOCSP { get; set; }
    }

    public class UserAccessLoginResponseMessage
    {
        public long AccessLoggingId { get; set; }
    }

    public class UserAccessLogoutRequestMessage : RequestMessage
    {
        public UserAccessLogoutRequestMessage(IRequestCaller caller) : base(caller) { }
        public long UserAccessLoggingId { get; set; }
        public string LoginGUID { get; set; }
    }

    public class UserAccessFailedLoginRequestMessage : RequestMessage
    {
        public UserAccessFailedLoginRequestMessage(IRequestCaller caller) : base(caller) { }
        public AccessTypesDataContract AccessType { get; set; }
        public string ApplicationName { get; set; }
        public string PortalCode { get; set; }
        public string Username { get; set; }
        public string ThumbPrint { get; set; }
        public string Description { get; set; }
    }

    public class MembershipDetailGetByUserAndCompanyRequestMessage : RequestMessage
    {
        public MembershipDetailGetByUserAndCompanyRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
    }

    public class MembershipDetailGetByUserAndCompanyResponseMessage : ResponseMessage<QueryResultListDataContract<MembershipDataContract>> { }

    public class GetUserLanguageRequestMessage : RequestMessage
    {
        public GetUserLanguageRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserCode { get; set; }
    }

    public class GetUserLanguageResponseMessage : ResponseMessage<UserDataContract> { }

    #endregion // Messages

    public class UsersServiceClient : IDisposable
    {
        #region Accesses

        /// <summary>
        /// The certificate access whose thumbprint is the one asked, ignoring case.
        /// </summary>
        public GetUserAccessByCertificateThumbprintResponseMessage GetUserAccessByCertificateThumbprint(GetUserAccessByCertificateThumbprintRequestMessage request)
        {
            UserAccessDataContract access = CommunityData.UserAccesses.FirstOrDefault(a => a.AccessType == AccessTypesDataContract.Certificate
                && string.Equals(a.Thumbprint, request.Thumbprint, StringComparison.OrdinalIgnoreCase));
            return new GetUserAccessByCertificateThumbprintResponseMessage
            {
                QueryResult = access == null ? null : new GetUserAccessByCertificateThumbprintQueryResultSetDataContract
                {
                    Id = access.Id,
                    Code = access.Code,
                    Password = access.Password,
                    UserId = access.UserId
                }
            };
        }

        public UserAccessGetByIdResponseMessage UserAccessGetById(UserAccessGetByIdRequestMessage request)
        {
            return new UserAccessGetByIdResponseMessage { QueryResult = CommunityData.UserAccesses.FirstOrDefault(a => a.Id == request.Id) };
        }

        /// <summary>
        /// Appends an entry to the access log, with the next id.
        /// </summary>
        public UserAccessLoginResponseMessage UserAccessLogin(UserAccessLoginRequestMessage request)
        {
            UserAccessLoggingDataContract entry = new UserAccessLoggingDataContract
            {
                AccessLoggingId = CommunityData.AccessLog.Count + 1,
                Login = request
            };
            CommunityData.AccessLog.Add(entry);
            return new UserAccessLoginResponseMessage { AccessLoggingId = entry.AccessLoggingId };
        }

        /// <summary>
        /// Closes the open entry with that id, or with that LoginGUID when one is given.
        /// </summary>
        public void UserAccessLogout(UserAccessLogoutRequestMessage request)
        {
            UserAccessLoggingDataContract entry = CommunityData.AccessLog.FirstOrDefault(e => e.LogoutDate == null
                && (request.LoginGUID != null ? e.Login.LoginGUID == request.LoginGUID : e.AccessLoggingId == request.UserAccessLoggingId));
            if (entry != null)
            {
                entry.LogoutDate = DateTime.UtcNow;
            }
        }

        public void UserAccessFailedLogin(UserAccessFailedLoginRequestMessage request)
        {
            CommunityData.FailedLogins.Add(request);
        }

        #endregion // Accesses

        #region Users

        public UserGetByIdResponseMessage UserGetById(UserGetByIdRequestMessage request)
        {
            return new UserGetByIdResponseMessage { QueryResult = CommunityData.Users.FirstOrDefault(u => u.Id == request.Id) };
        }

        /// <summary>
        /// The user of each access with that user name.
        /// </summary>
        public GetUserByUserNameResponseMessage GetUserByUserName(GetUserByUserNameRequestMessage request)
        {
            return new GetUserByUserNameResponseMessage
            {
                QueryResult = new QueryResultListDataContract<GetUserByUserNameQueryResultSetDataContract>(
                    CommunityData.UserAccesses.Where(a => a.UserName == request.UserName).Select(UserOf).ToList())
            };
        }

        public GetUserByUserAccessCodeResponseMessage GetUserByUserAccessCode(GetUserByUserAccessCodeRequestMessage request)
        {
            UserAccessDataContract access = CommunityData.UserAccesses.FirstOrDefault(a => a.Code == request.UserAccessCode);
            return new GetUserByUserAccessCodeResponseMessage { QueryResult = access == null ? null : UserOf(access) };
        }

        /// <summary>
        /// The users who delegated to that user.
        /// </summary>
        public GetDelegatedUsersByUserIdResponseMessage GetDelegatedUsersByUserId(GetDelegatedUsersByUserIdRequestMessage request)
        {
            return new GetDelegatedUsersByUserIdResponseMessage
            {
                QueryResult = new QueryResultListDataContract<UserDataContract>(
                    CommunityData.Delegations.Where(d => d.DelegatedUserId == request.UserId).Select(d => CommunityData.Users.First(u => u.Id == d.UserId)).ToList())
            };
        }

        public GetUserLanguageResponseMessage GetUserLanguage(GetUserLanguageRequestMessage request)
        {
            return new GetUserLanguageResponseMessage { QueryResult = CommunityData.Users.FirstOrDefault(u => u.Code == request.UserCode) };
        }

        private static GetUserByUserNameQueryResultSetDataContract UserOf(UserAccessDataContract access)
        {
            UserDataContract user = CommunityData.Users.First(u => u.Id == access.UserId);
            return new GetUserByUserNameQueryResultSetDataContract
            {
                UserId = user.Id,
                UserCode = user.Code,
                DisplayName = user.DisplayName,
                DefaultMarketplaceURL = user.DefaultMarketplaceURL,
                DefaultMarketplaceConfiguration = user.DefaultMarketplaceConfiguration
            };
        }

        #endregion // Users

        #region Memberships

        /// <summary>
        /// The administrative mode of the user's active membership in that company and portal, else None.
        /// </summary>
        public UserIsAdministratorResponseMessage UserIsAdministrator(UserIsAdministratorRequestMessage request)
        {
            MembershipDataContract membership = CommunityData.Memberships.FirstOrDefault(m => m.IsActive
                && m.UserId == request.UserId && m.CompanyId == request.CompanyId && m.PortalId == request.PortalId);
            return new UserIsAdministratorResponseMessage
            {
                AdministratorMode = membership == null ? AdministrativeModesDataContract.None : membership.AdministrativeMode
            };
        }

        public MembershipDetailGetByUserAndCompanyResponseMessage MembershipDetailGetByUserAndCompany(MembershipDetailGetByUserAndCompanyRequestMessage request)
        {
            return new MembershipDetailGetByUserAndCompanyResponseMessage
            {
                QueryResult = new QueryResultListDataContract<MembershipDataContract>(CommunityData.MembershipsOf(request.UserCode, request.CompanyCode).ToList())
            };
        }

        #endregion // Memberships

        public void Dispose()
        {
        }
    }
}
