using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text.RegularExpressions;
using CryptoProvider.CryptoAPI.Common.Properties;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace CryptoProvider.CryptoAPI.Common
{
    public static class SigningUtils
    {
        public const string SIG_EXTENSION = "sig";

        /// <summary>
        /// Takes the text after CN= up to a comma or newline, matching upper or lower case only.
        /// </summary>
        private static readonly Regex _cnRegex = new Regex(@"(?:CN|cn)=([^\n,]+)");

        /// <summary>
        /// Sets stream to byte array.
        /// </summary>
        /// <param name="stream">Stream object</param>
        /// <returns>Array</returns>
        public static byte[] StreamToArray(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns value of the CN atttibute in the certificate.
        /// </summary>
        /// <param name="str">Certificate name.</param>
        /// <returns>Value.</returns>
        public static string GetCNPart(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            MatchCollection matches = _cnRegex.Matches(str);

            if (matches.Count == 0)
            {
                return string.Empty;
            }

            // Splitting on '=' keeps only the text before a second '='; for "CN=a=b" the result is
            // "a".
            return matches[0].Value.Split('=')[1];
        }

        /// <summary>
        /// Checks if certificate is self-signed.
        /// </summary>
        /// <param name="certificateData">Certificate bytes.</param>
        /// <returns>True, if the certificate is self-signed, otherwise false.</returns>
        public static bool IsCertificateSelfSigned(byte[] certificateData)
        {
            X509Certificate cert = new X509CertificateParser().ReadCertificate(certificateData);
            // Self-signed here means subject and issuer names are equivalent; the signature itself
            // is not checked.
            return cert?.SubjectDN?.Equivalent(cert?.IssuerDN) ?? false;
        }

        /// <summary>
        /// Returns signing time of the signer.
        /// </summary>
        /// <param name="signer">Signer object.</param>
        /// <param name="cadesLevel">CADES-level.</param>
        public static string GetSignDate(SignerInfo signer, CadesLevel cadesLevel)
        {
            // Below CAdES-T the signed signing-time attribute is shown; from CAdES-T upwards the
            // signature carries a timestamp and its time is used.
            string dateTimeString = cadesLevel < CadesLevel.CadesT ? GetSigningTime(signer) : GetTimeStampTime(signer);
            return string.IsNullOrEmpty(dateTimeString) ? Resources.UnknownDateTime : dateTimeString;
        }

        private static string GetSigningTime(SignerInfo signerInfo)
        {
            DateTime? time = Asn1Helper.GetSignDate(signerInfo);
            if (!time.HasValue)
            {
                return string.Empty;
            }

            // Converted to local time and formatted in the current culture's short date and time
            // pattern.
            DateTime localDate = time.Value.ToLocalTime();
            return localDate.ToString("g");
        }

        private static string GetTimeStampTime(SignerInfo signerInfo)
        {
            TimeStampToken token = Asn1Helper.GetTimestampToken(signerInfo);
            DateTime localDate = token.TimeStampInfo.GenTime.ToLocalTime();

            return localDate.ToString("g");
        }

    }
}
