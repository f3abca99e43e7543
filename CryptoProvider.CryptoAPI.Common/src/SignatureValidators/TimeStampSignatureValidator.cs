/*
 * Validates signatures that carry a signature timestamp. ValidateSignature checks the CMS
 * signature and then that the timestamp covers this signature's value. ValidateCertificate takes
 * the token's generation time as the reference instant. It checks the token against its authority
 * certificate, that certificate's validity at that instant and its chain, then that the signer
 * certificate was valid at that instant, and finally the signer chain. Any unexpected exception
 * ends in false with an empty message.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CryptoProvider.CryptoAPI.Common.Certificates;
using CryptoProvider.CryptoAPI.Common.Properties;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Tsp;

namespace CryptoProvider.CryptoAPI.Common.SignatureValidators
{
    public class TimeStampSignatureValidator : SignatureValidator
    {
        public TimeStampSignatureValidator(byte[] signatureData, byte[] documentData) : base(signatureData, documentData)
        {
            
        }

        public override void ValidateSignature()
        {
            Cms.CheckSignature(true);
            CheckTimeStampSignature(Signer);
        }

        public override bool ValidateCertificate(out string message)
        {
            try
            {                
                // A signer without a timestamp yields a null token, which makes the following
                // calls throw into the outer catch.
                TimeStampToken timestampToken = Asn1Helper.GetTimestampToken(Signer);                
                var tspCertificate = Asn1Helper.GetTimeStampCertificate(timestampToken, out var certificateChain);

                try
                {
                    timestampToken.Validate(tspCertificate);
                }
                catch (TspValidationException)
                {
                    message = Resources.TimeStampCertificateValidationErrorMessage;
                    return false;
                }

                DateTime timeStampValidationDate = timestampToken.TimeStampInfo.GenTime;

                try
                {
                    tspCertificate.CheckValidity(timeStampValidationDate);
                }
                catch (Exception exc) when (exc is CertificateExpiredException || exc is CertificateNotYetValidException)
                {
                    message = Resources.NotTimeValidCertificateMessage;
                    return false;
                }                

                bool isValidTspCertificate;
                // A chain shipped in the token is checked by PKIX against the trusted roots;
                // otherwise the system chain builder runs with time checks off, since validity at
                // the timestamp time was checked above.
                if (certificateChain.Any())
                {
                    isValidTspCertificate = CertificatesChainValidator.ValidateCertificateChain(certificateChain, out message);                 
                }
                else
                {
                    isValidTspCertificate = CheckCertificate(new X509Certificate(tspCertificate.GetEncoded()), true, out message);
                }

                if (!isValidTspCertificate)
                {
                    return false;
                }

                X509Certificate2 signerCertificate = Signer.Certificate;
                // The signer certificate's local-time bounds are converted to UTC before comparing
                // them with GenTime.
                if (timeStampValidationDate < signerCertificate.NotBefore.ToUniversalTime() ||
                    timeStampValidationDate > signerCertificate.NotAfter.ToUniversalTime())
                {
                    message = Resources.NotTimeValidCertificateMessage;
                    return false;
                }

                // Time checks are off here, so a signer certificate that has since expired still
                // passes if it was valid when the timestamp was made.
                return CheckCertificate(signerCertificate, true, out message);                
            }
            catch (Exception)
            {
                message = string.Empty;
                return false;
            }            
        }

        private void CheckTimeStampSignature(SignerInfo signer)
        {
            TimeStampToken token = Asn1Helper.GetTimestampToken(signer);

            byte[] expected = token.TimeStampInfo.GetMessageImprintDigest();
            byte[] signature = signer.GetSignature();
            // The imprint must equal the digest of the signer's signature value under the hash
            // algorithm named in the token; a mismatch throws.
            byte[] actual = DigestUtilities.CalculateDigest(token.TimeStampInfo.HashAlgorithm.Algorithm, signature);

            if (!expected.SequenceEqual(actual))
            {
                throw new Exception("time stamp hash is different");
            }

        }
    }
}
