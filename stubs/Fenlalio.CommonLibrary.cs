// Stand-in for Fenlalio.CommonLibrary, the maker's common library, which can't be had:
// only the members that src/ calls, doing their work in process.
using System;
using System.Configuration;
using System.Diagnostics;
using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.SOA
{
    /// <summary>
    /// What a request message can be built from: the caller's header.
    /// </summary>
    public interface IRequestCaller
    {
        ApplicationNamesEnum ApplicationName { get; }
        string CompanyCode { get; }
        string UserCode { get; }
        string FrontEndAddress { get; }
        string AuthenticationMethod { get; }
        string SessionId { get; }
        string RemoteHostAddress { get; }
    }

    public class RequestMessageInfo : IRequestCaller
    {
        public ApplicationNamesEnum ApplicationName { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
        public string FrontEndAddress { get; set; }
        public string AuthenticationMethod { get; set; }
        public string SessionId { get; set; }
        public string RemoteHostAddress { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// The STS and the relying-party applications.
    /// </summary>
    public enum ApplicationNamesEnum
    {
        STS,
        Marketplace,
        Community,
        Administration
    }

    /// <summary>
    /// Settings read from the running program's appSettings, keys named as the properties.
    /// </summary>
    public static class CommonSettings
    {
        public static ApplicationNamesEnum ApplicationName
        {
            get { return (ApplicationNamesEnum)Enum.Parse(typeof(ApplicationNamesEnum), ConfigurationManager.AppSettings["ApplicationName"]); }
        }

        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }

        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        public static string IpAddress
        {
            get { return ConfigurationManager.AppSettings["IpAddress"]; }
        }

        public static string PortalCode
        {
            get { return ConfigurationManager.AppSettings["PortalCode"]; }
        }
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public class LogHelper
    {
        public static LogHelper Instance { get; } = new LogHelper();

        public void Error(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }
}

namespace Fenlalio.CommonLibrary.MvcLib.TreeModel.ValueNodes
{
    public class StringValueNode
    {
        public string Value { get; set; }

        public bool HasValue
        {
            get { return Value != null; }
        }
    }
}

namespace Fenlalio.CommonLibrary.Services.Contracts.Common
{
    public enum AdministrativeModesDataContract
    {
        None,
        Administrator,
        SuperAdministrator
    }
}

namespace Fenlalio.CommonLibrary.Services.Contracts.Certificatekb
{
    public class BusinessCertificateDataContract
    {
        public long Id { get; set; }
        public string Thumbprint { get; set; }
        public string Subject { get; set; }
    }
}
