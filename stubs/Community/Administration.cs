// Stand-in for the AlneDex Community Administration service and its contracts: the client answers in process from CommunityData.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Administration
{
    #region Data contracts

    /// <summary>
    /// Each client call reads the static lists of CommunityData in process and builds its response
    /// from them, so a call's result depends on what the program and earlier calls have put there.
    /// The caller in each request is never read, and Dispose releases nothing. PortalSearch pages
    /// with 1-based inclusive indexes, so StartIdx 2 and EndIdx 3 skip one portal and take two.
    /// ValidateUserContext reads the access log that UsersServiceClient.UserAccessLogin fills, so a
    /// context validates after such a login and stops validating once UserAccessLogout closes the
    /// entry.
    /// </summary>
    public class PortalDataContract
    {
        public long? Id { get; set; }
        public string Code { get; set; }
        public string URL { get; set; }
        public string MarketplaceConfigurationCode { get; set; }
    }

    public class RelyingPartyDataContract
    {
        public string Name { get; set; }
        public string Realm { get; set; }
    }

    public class PortalSearchQueryParametersDataContract
    {
        public string Code { get; set; }
        public int StartIdx { get; set; }
        public int EndIdx { get; set; }
    }

    public class GetPortalByMarketplaceConfigurationCodeQueryResultSetDataContract
    {
        public string PortalCode { get; set; }
    }

    #endregion // Data contracts

    #region Messages

    public class GetRelyingPartyByRealmRequestMessage : RequestMessage
    {
        public GetRelyingPartyByRealmRequestMessage(IRequestCaller caller) : base(caller) { }
        public string Realm { get; set; }
    }

    public class GetRelyingPartyByRealmResponseMessage : ResponseMessage<RelyingPartyDataContract> { }

    public class PortalSearchRequestMessage : RequestMessage
    {
        public PortalSearchRequestMessage(IRequestCaller caller) : base(caller) { }
        public PortalSearchQueryParametersDataContract QueryParameters { get; set; }
    }

    public class PortalSearchResponseMessage : ResponseMessage<QueryResultListDataContract<PortalDataContract>> { }

    public class GetPortalByMarketplaceConfigurationCodeRequestMessage : RequestMessage
    {
        public GetPortalByMarketplaceConfigurationCodeRequestMessage(IRequestCaller caller) : base(caller) { }
        public string MarketplaceConfigurationCode { get; set; }
    }

    public class GetPortalByMarketplaceConfigurationCodeResponseMessage : ResponseMessage<GetPortalByMarketplaceConfigurationCodeQueryResultSetDataContract> { }

    public class ValidateUserContextRequestMessage : RequestMessage
    {
        public ValidateUserContextRequestMessage(IRequestCaller caller) : base(caller) { }
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
        public string LoginGUID { get; set; }
        public string PortalCode { get; set; }
        public string Realm { get; set; }
        public long UserAccessLoggingId { get; set; }
    }

    public class ValidateUserContextResponseMessage
    {
        public bool IsValid { get; set; }
        public string RedirectURL { get; set; }
        public string NewPortalCode { get; set; }
    }

    #endregion // Messages

    public class AdministrationServiceClient : IDisposable
    {
        public GetRelyingPartyByRealmResponseMessage GetRelyingPartyByRealm(GetRelyingPartyByRealmRequestMessage request)
        {
            return new GetRelyingPartyByRealmResponseMessage { QueryResult = CommunityData.RelyingParties.FirstOrDefault(r => r.Realm == request.Realm) };
        }

        /// <summary>
        /// The portals with that code, from StartIdx to EndIdx (1-based, inclusive); Count is all of them.
        /// </summary>
        public PortalSearchResponseMessage PortalSearch(PortalSearchRequestMessage request)
        {
            PortalSearchQueryParametersDataContract query = request.QueryParameters;
            List<PortalDataContract> portals = CommunityData.Portals.Where(p => p.Code == query.Code).ToList();
            return new PortalSearchResponseMessage
            {
                QueryResult = new QueryResultListDataContract<PortalDataContract>(portals.Skip(query.StartIdx - 1).Take(query.EndIdx - query.StartIdx + 1).ToList())
                {
                    Count = portals.Count
                }
            };
        }

        public GetPortalByMarketplaceConfigurationCodeResponseMessage GetPortalByMarketplaceConfigurationCode(GetPortalByMarketplaceConfigurationCodeRequestMessage request)
        {
            PortalDataContract portal = CommunityData.Portals.FirstOrDefault(p => p.MarketplaceConfigurationCode == request.MarketplaceConfigurationCode);
            return new GetPortalByMarketplaceConfigurationCodeResponseMessage
            {
                QueryResult = portal == null ? null : new GetPortalByMarketplaceConfigurationCodeQueryResultSetDataContract { PortalCode = portal.Code }
            };
        }

        /// <summary>
        /// Valid when the access-log entry (by id, else by LoginGUID) is open and the user's, the realm is a relying party's
        /// and the user has an active membership in that company in that portal; else names another portal of such a membership.
        /// </summary>
        public ValidateUserContextResponseMessage ValidateUserContext(ValidateUserContextRequestMessage request)
        {
            Users.UserAccessLoggingDataContract entry = CommunityData.AccessLog.FirstOrDefault(e => request.UserAccessLoggingId != 0
                ? e.AccessLoggingId == request.UserAccessLoggingId : e.Login.LoginGUID == request.LoginGUID);
            List<PortalDataContract> portals = (from m in CommunityData.MembershipsOf(request.UserCode, request.CompanyCode)
                                                join p in CommunityData.Portals on (long?)m.PortalId equals p.Id
                                                where m.IsActive
                                                select p).ToList();

            ValidateUserContextResponseMessage response = new ValidateUserContextResponseMessage
            {
                IsValid = entry != null && entry.LogoutDate == null && entry.Login.UserCode == request.UserCode
                    && CommunityData.RelyingParties.Any(r => r.Realm == request.Realm) && portals.Any(p => p.Code == request.PortalCode)
            };
            PortalDataContract otherPortal = portals.FirstOrDefault(p => p.Code != request.PortalCode);
            if (!response.IsValid && otherPortal != null)
            {
                response.NewPortalCode = otherPortal.Code;
                response.RedirectURL = otherPortal.URL;
            }
            return response;
        }

        public void Dispose()
        {
        }
    }
}
