using Fenlalio.CommonLibrary.Services.Contracts.Common;

namespace AlneDex.STS.Security
{
    /// <summary>
    /// A company of a user, with how the user administers it.
    /// </summary>
    public class CompanyInfo
    {
        public long CompanyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public AdministrativeModesDataContract AdministrativeMode { get; set; }
        public string DefaultMarketplaceURL { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
    }
}
