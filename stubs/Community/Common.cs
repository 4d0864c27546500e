// Stand-in for the AlneDex Community Common, Applications and Certificatekb services and their contracts:
// the clients answer in process from CommunityData.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Fenlalio.CommonLibrary.Services.Contracts.Certificatekb;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Common
{
    /// <summary>
    /// The three clients answer in process from the static lists of CommunityData and ignore the
    /// caller in each request, and their Dispose methods release nothing. GetClientType reports a
    /// company it cannot find as neither buyer nor supplier. BusinessCertificateCreate parses the
    /// bytes as a certificate and keys the stored record by thumbprint. It numbers each new record
    /// as the list's count plus one.
    /// </summary>
    public class GetClientTypeRequestMessage : RequestMessage
    {
        public GetClientTypeRequestMessage(IRequestCaller caller) : base(caller) { }
        public string CompanyCode { get; set; }
    }

    public class GetClientTypeResponseMessage
    {
        public bool IsBuyer { get; set; }
        public bool IsSupplier { get; set; }
    }

    public class CommonServiceClient : IDisposable
    {
        /// <summary>
        /// Whether the company buys and whether it supplies.
        /// </summary>
        public GetClientTypeResponseMessage GetClientType(GetClientTypeRequestMessage request)
        {
            Companies.CompanyDataContract company = CommunityData.Companies.FirstOrDefault(c => c.Code == request.CompanyCode);
            return new GetClientTypeResponseMessage
            {
                IsBuyer = company != null && company.IsBuyer,
                IsSupplier = company != null && company.IsSupplier
            };
        }

        public void Dispose()
        {
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Applications
{
    public class ApplicationDataContract
    {
        public string BaseAddress { get; set; }
        public long? MarketplaceConfigurationId { get; set; }
    }

    public class GetMarketplaceConfigurationIdByApplicationBaseAddressRequestMessage : RequestMessage
    {
        public GetMarketplaceConfigurationIdByApplicationBaseAddressRequestMessage(IRequestCaller caller) : base(caller) { }
        public string ApplicationBaseAddress { get; set; }
    }

    public class GetMarketplaceConfigurationIdByApplicationBaseAddressResponseMessage : ResponseMessage<ApplicationDataContract> { }

    public class ApplicationsServiceClient : IDisposable
    {
        public GetMarketplaceConfigurationIdByApplicationBaseAddressResponseMessage GetMarketplaceConfigurationIdByApplicationBaseAddress(GetMarketplaceConfigurationIdByApplicationBaseAddressRequestMessage request)
        {
            return new GetMarketplaceConfigurationIdByApplicationBaseAddressResponseMessage
            {
                QueryResult = CommunityData.Applications.FirstOrDefault(a => a.BaseAddress == request.ApplicationBaseAddress)
            };
        }

        public void Dispose()
        {
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Certificatekb
{
    public class BusinessCertificateCreateRequestMessage : RequestMessage
    {
        public BusinessCertificateCreateRequestMessage(IRequestCaller caller) : base(caller) { }
        public byte[] CertificateData { get; set; }
    }

    public class BusinessCertificateCreateResponseMessage
    {
        public BusinessCertificateDataContract Certificate { get; set; }
    }

    public class CertificatekbServiceClient : IDisposable
    {
        /// <summary>
        /// The business certificate of that DER certificate: stored on the first call, the same record after.
        /// </summary>
        public BusinessCertificateCreateResponseMessage BusinessCertificateCreate(BusinessCertificateCreateRequestMessage request)
        {
            X509Certificate2 certificate = new X509Certificate2(request.CertificateData);
            BusinessCertificateDataContract stored = CommunityData.BusinessCertificates.FirstOrDefault(b => b.Thumbprint == certificate.Thumbprint);
            if (stored == null)
            {
                stored = new BusinessCertificateDataContract
                {
                    Id = CommunityData.BusinessCertificates.Count + 1,
                    Thumbprint = certificate.Thumbprint,
                    Subject = certificate.Subject
                };
                CommunityData.BusinessCertificates.Add(stored);
            }
            return new BusinessCertificateCreateResponseMessage { Certificate = stored };
        }

        public void Dispose()
        {
        }
    }
}
