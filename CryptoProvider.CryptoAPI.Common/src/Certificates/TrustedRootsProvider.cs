/*
 * Reads the root certificates from the current user's and the local machine's Root stores and
 * turns each one into a BouncyCastle TrustAnchor, so the system's trusted roots can be used with
 * BouncyCastle PKIX path checks.
 */
using Org.BouncyCastle.Pkix;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace CryptoProvider.CryptoAPI.Common.Certificates
{
    internal class TrustedRootsProvider
    {
        public static HashSet<TrustAnchor> GetTrustedRoots()
        {
            var rootCertificates = new X509Certificate2Collection();

            using (var rootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                rootStore.Open(OpenFlags.ReadOnly);
                rootCertificates.AddRange(rootStore.Certificates);
            }

            using (var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                rootStore.Open(OpenFlags.ReadOnly);
                rootCertificates.AddRange(rootStore.Certificates);
            }

            // Each store is opened read-only and closed by its using block before the conversion
            // starts.
            var trustedRoots = new HashSet<TrustAnchor>();
            foreach (var certificate in rootCertificates)
            {
                // RawData holds the certificate's DER encoding, which BouncyCastle parses into its
                // own certificate type.
                var cert = new Org.BouncyCastle.X509.X509Certificate(certificate.RawData);
                // The null second argument means the anchor carries no name constraints.
                trustedRoots.Add(new TrustAnchor(cert, null));
            }

            return trustedRoots;
        }
    }
}
