/*
 * Checks a certificate chain against the roots TrustedRootsProvider supplies, using BouncyCastle
 * PKIX path validation with revocation checking switched off. A path validator failure maps to
 * false with the timestamp-certificate message; other exceptions, such as those raised while
 * building the path, reach the caller.
 */
using System.Collections.Generic;
using CryptoProvider.CryptoAPI.Common.Properties;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.X509;

namespace CryptoProvider.CryptoAPI.Common.Certificates
{
    internal class CertificatesChainValidator
    {
        public static bool ValidateCertificateChain(IList<X509Certificate> chain, out string message)
        {
            try
            {
                HashSet<TrustAnchor> trustedRoots = TrustedRootsProvider.GetTrustedRoots();
                PkixCertPath certificationPath = new PkixCertPath(chain);

                PkixParameters pkixParameters = new PkixParameters(trustedRoots);
                pkixParameters.IsRevocationEnabled = false;

                PkixCertPathValidator certPathValidator = new PkixCertPathValidator();
                certPathValidator.Validate(certificationPath, pkixParameters);

                message = string.Empty;
                return true;
            }
            catch (PkixCertPathValidatorException)
            {
                message = Resources.TimeStampCertificateValidationErrorMessage;
                return false;
            }
        }
    }
}
