// Stand-in for the AlneDex Community Companies service and its contracts: the client answers in process from CommunityData.
using System;
using System.Linq;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Companies
{
    #region Data contracts

    /// <summary>
    /// CompaniesServiceClient answers in process from the static lists of CommunityData, ignores
    /// the caller in each request and releases nothing on Dispose. The company list it returns
    /// copies only id, code, name and marketplace defaults from each company. It takes the
    /// administrative mode from the matching membership, not from the company record.
    /// </summary>
    public class CompanyDataContract
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public AdministrativeModesDataContract AdministrativeUser { get; set; }
        public string DefaultMarketplaceURL { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public bool IsBuyer { get; set; }
        public bool IsSupplier { get; set; }
        public string DefaultLanguageCode { get; set; }
        public string CultureCode { get; set; }
    }

    #endregion // Data contracts

    #region Messages

    public class GetCompaniesByUserActiveMembershipAndPortalCodeRequestMessage : RequestMessage
    {
        public GetCompaniesByUserActiveMembershipAndPortalCodeRequestMessage(IRequestCaller caller) : base(caller) { }
        public long UserId { get; set; }
        public string PortalCode { get; set; }
    }

    public class GetCompaniesByUserActiveMembershipAndPortalCodeResponseMessage : ResponseMessage<QueryResultListDataContract<CompanyDataContract>> { }

    public class GetCompanyLocalizationSettingsRequestMessage : RequestMessage
    {
        public GetCompanyLocalizationSettingsRequestMessage(IRequestCaller caller) : base(caller) { }
        public string CompanyCode { get; set; }
    }

    public class GetCompanyLocalizationSettingsResponseMessage : ResponseMessage<CompanyDataContract> { }

    #endregion // Messages

    public class CompaniesServiceClient : IDisposable
    {
        /// <summary>
        /// The companies in which the user has an active membership in that portal, with the membership's mode.
        /// </summary>
        public GetCompaniesByUserActiveMembershipAndPortalCodeResponseMessage GetCompaniesByUserActiveMembershipAndPortalCode(GetCompaniesByUserActiveMembershipAndPortalCodeRequestMessage request)
        {
            return new GetCompaniesByUserActiveMembershipAndPortalCodeResponseMessage
            {
                QueryResult = new QueryResultListDataContract<CompanyDataContract>(
                    (from m in CommunityData.Memberships
                     join c in CommunityData.Companies on m.CompanyId equals c.Id
                     join p in CommunityData.Portals on (long?)m.PortalId equals p.Id
                     where m.IsActive && m.UserId == request.UserId && p.Code == request.PortalCode
                     select new CompanyDataContract
                     {
                         Id = c.Id,
                         Code = c.Code,
                         Name = c.Name,
                         AdministrativeUser = m.AdministrativeMode,
                         DefaultMarketplaceURL = c.DefaultMarketplaceURL,
                         DefaultMarketplaceConfiguration = c.DefaultMarketplaceConfiguration
                     }).ToList())
            };
        }

        public GetCompanyLocalizationSettingsResponseMessage GetCompanyLocalizationSettings(GetCompanyLocalizationSettingsRequestMessage request)
        {
            return new GetCompanyLocalizationSettingsResponseMessage { QueryResult = CommunityData.Companies.FirstOrDefault(c => c.Code == request.CompanyCode) };
        }

        public void Dispose()
        {
        }
    }
}
