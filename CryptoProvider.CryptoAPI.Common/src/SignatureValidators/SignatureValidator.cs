/*
 * Shared base for signature validators: the constructor decodes a detached CMS signature against
 * the document bytes, and subclasses add their checks on top of Cms and Signer. CheckCertificate
 * builds the chain twice and turns the first recognised chain status into a message.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CryptoProvider.CryptoAPI.Common.Certificates;
using CryptoProvider.CryptoAPI.Common.Properties;

namespace CryptoProvider.CryptoAPI.Common.SignatureValidators
{
    public abstract class SignatureValidator
    {
        protected readonly SignedCms Cms;

        protected SignatureValidator(byte[] signatureData, byte[] documentData)
        {
            // Detached mode means the document bytes supply the signed content; malformed
            // signature data throws from Decode.
            Cms = new SignedCms(new ContentInfo(documentData), true);
            Cms.Decode(signatureData);
        }

        public abstract void ValidateSignature();

        public abstract bool ValidateCertificate(out string message);

        /// <summary>
        /// Only the first signer is used; a signature without signers throws on access.
        /// </summary>
        public SignerInfo Signer => Cms.SignerInfos[0];

        protected bool CheckCertificate(X509Certificate certificate, bool ignoreTimeValid, out string message)
        {
            using X509Certificate2 chainCertificate = new X509Certificate2(certificate);

            using X509Chain chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority |
                                        X509VerificationFlags.IgnoreNotTimeValid
                }
            };

            // The first build ignores revocation, unknown roots and validity dates, so it fails
            // only on structural chain problems.
            bool isValidChain = chain.Build(chainCertificate);

            bool isValidCrl = false;
            if (isValidChain)
            {
                chain.Reset();
                // The second build checks revocation online and drops the unknown-root allowance;
                // dates are checked unless ignoreTimeValid is set.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.VerificationFlags = ignoreTimeValid
                ? X509VerificationFlags.IgnoreNotTimeValid
                : X509VerificationFlags.NoFlag;

                isValidCrl = chain.Build(chainCertificate);
            }

            if (isValidChain && isValidCrl)
            {
                message = string.Empty;
                return true;
            }

            // The statuses come from the last build performed; the first one the resolver has a
            // message for is returned, otherwise a generic message.
            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {                
                if (ChainStatusMessageResolver.TryGetFirstMessage(chainStatus, out message))
                {
                    return false;                    
                }
            }

            message = Resources.CertificateValidationErrorMessage;
            return false;
        }
    }
}
