// Stand-in for the AlneDex Community services (WCF servers that can't be had): the one store that their
// in-process clients answer from, and the message base classes. No network, no WCF hosting.
using System.Collections.Generic;
using System.Linq;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Applications;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using Fenlalio.CommonLibrary.Services.Contracts.Certificatekb;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community
{
    /// <summary>
    /// The services' data: a program or a test fills the first lists, the services write the last three.
    /// </summary>
    public static class CommunityData
    {
        public static List<UserDataContract> Users = new List<UserDataContract>();
        public static List<UserAccessDataContract> UserAccesses = new List<UserAccessDataContract>();
        public static List<UserDelegationDataContract> Delegations = new List<UserDelegationDataContract>();
        public static List<CompanyDataContract> Companies = new List<CompanyDataContract>();
        public static List<MembershipDataContract> Memberships = new List<MembershipDataContract>();
        public static List<PortalDataContract> Portals = new List<PortalDataContract>();
        public static List<RelyingPartyDataContract> RelyingParties = new List<RelyingPartyDataContract>();
        public static List<ApplicationDataContract> Applications = new List<ApplicationDataContract>();

        public static List<UserAccessLoggingDataContract> AccessLog = new List<UserAccessLoggingDataContract>();
        public static List<UserAccessFailedLoginRequestMessage> FailedLogins = new List<UserAccessFailedLoginRequestMessage>();
        public static List<BusinessCertificateDataContract> BusinessCertificates = new List<BusinessCertificateDataContract>();

        /// <summary>
        /// The memberships of the user with that code in the company with that code.
        /// </summary>
        public static IEnumerable<MembershipDataContract> MembershipsOf(string userCode, string companyCode)
        {
            return from m in Memberships
                   join u in Users on m.UserId equals u.Id
                   join c in Companies on m.CompanyId equals c.Id
                   where u.Code == userCode && c.Code == companyCode
                   select m;
        }
    }

    #region Messages

    /// <summary>
    /// A request, built from the caller's header.
    /// </summary>
    public abstract class RequestMessage
    {
        protected RequestMessage(IRequestCaller caller)
        {
            Caller = caller;
        }

        public IRequestCaller Caller { get; }
    }

    /// <summary>
    /// A response carrying what the query found, or null.
    /// </summary>
    public abstract class ResponseMessage<T>
    {
        public T QueryResult { get; set; }
    }

    /// <summary>
    /// A list result: Count is all the matches, Items those asked for.
    /// </summary>
    public class QueryResultListDataContract<T>
    {
        public QueryResultListDataContract(List<T> items)
        {
            Items = items;
            Count = items.Count;
        }

        public int Count { get; set; }
        public List<T> Items { get; set; }
    }

    #endregion // Messages
}
