using System.Collections.Generic;

namespace AlneDex.STS.Security
{
    /// <summary>
    /// A user that the session may act as, with the companies it belongs to in the portal.
    /// </summary>
    public class UserInfo
    {
        public long UserId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string DefaultMarketplaceURL { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }

        /// <summary>
        /// The user's companies, by company code.
        /// </summary>
        public Dictionary<string, CompanyInfo> CompanyList { get; } = new Dictionary<string, CompanyInfo>();
    }
}
