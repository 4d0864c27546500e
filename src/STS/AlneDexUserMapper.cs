/*
 * Resolves certificate thumbprints to user codes through the users service, and registers
 * certificates with the certificate service. The instance override makes two calls on one proxy:
 * it looks up the user access for the thumbprint, then fetches the user by the returned UserId and
 * yields that user's Code. The static overload makes a single lookup that also sends the raw
 * certificate bytes, and returns the access record's code, id and password. Each method opens and
 * disposes its own client, so the methods share no state.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel;
using Thinktecture.IdentityServer;
using System.Security.Cryptography.X509Certificates;
using Fenlalio.CommonLibrary;
using AlneDex.Services.Community.Contracts.Users;
using AlneDex.Services.Community;
using Fenlalio.CommonLibrary.Services.Contracts.Certificatekb;
using AlneDex.Services.Community.Contracts.Certificatekb;

namespace AlneDex.STS.Security
{ 
    public class AlneDexUserMapper : UserMapperBase
    { 
        public override bool TryGetUserCodeFromThumbprint(string thumbprint, out string userCode)
        {
            bool result = false;
            // userCode starts empty so callers get a non-null value when the method returns false,
            // whether no access matched or the user fetch returned null.
            userCode = string.Empty;

            UserDataContract user = null;
            using (UsersServiceClient proxy = new UsersServiceClient())
            {
                var requestMessage = new GetUserAccessByCertificateThumbprintRequestMessage(AlneDexUtils.STSRequestMessageInfo());
                requestMessage.Thumbprint = thumbprint;

                var responseMessage = proxy.GetUserAccessByCertificateThumbprint(requestMessage);
                // A null QueryResult means no user access matched the thumbprint, so the second
                // call is skipped and user stays null.
                if (responseMessage.QueryResult != null)
                {
                    var requestMessageInner = new UserGetByIdRequestMessage(AlneDexUtils.STSRequestMessageInfo());
                    requestMessageInner.Id = responseMessage.QueryResult.UserId;

                    var responseMessageInner = proxy.UserGetById(requestMessageInner);

                    user = responseMessageInner.QueryResult;
                }
            }

            if (user != null)
            {
                userCode = user.Code;
                result = true;
            }
            return result;
        }

        public static bool TryGetUserCodeFromThumbprint(X509Certificate2 certificate, out string userAccessCode, out long userAccessId, out byte[] password)
        {
            bool result = false;
            userAccessCode = string.Empty;
            password = null;
            // The id stays -1 when no access is found. On a match, the code, id and password all
            // come from the same query result.
            userAccessId = -1;

            GetUserAccessByCertificateThumbprintQueryResultSetDataContract user = null;
            using (UsersServiceClient proxy = new UsersServiceClient())
            {
                var requestMessage = new GetUserAccessByCertificateThumbprintRequestMessage(AlneDexUtils.STSRequestMessageInfo())
                {
                    Thumbprint = certificate.Thumbprint,
                    Certificate = certificate.GetRawCertData()

                };


                var responseMessage = proxy.GetUserAccessByCertificateThumbprint(requestMessage);
                if (responseMessage.QueryResult != null)
                {
                    user = responseMessage.QueryResult;
                }
            }

            if (user != null)
            {
                userAccessCode = user.Code;
                userAccessId = user.Id;
                password = user.Password;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Get the BusinessCertificate of a user
        /// </summary>
        public static BusinessCertificateDataContract GetBusinessCertificate(X509Certificate2 certificate)
        {
            BusinessCertificateDataContract result = null;
            using (CertificatekbServiceClient proxy = new CertificatekbServiceClient())
            {
                var requestMessage = new BusinessCertificateCreateRequestMessage(AlneDexUtils.STSRequestMessageInfo())
                {
                    CertificateData = certificate.GetRawCertData()
                };


                // This call sends the raw certificate to the create operation and returns the
                // certificate object from the response. The result is null only when the response
                // itself is null.
                var responseMessage = proxy.BusinessCertificateCreate(requestMessage);
                if (responseMessage != null)
                {
                    result = responseMessage.Certificate;
                }
            }
            
            return result;
        }
    }
}
