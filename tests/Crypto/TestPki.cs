/*
 * Builds an in-memory test PKI. It makes RSA certificates whose validity is set relative to one
 * Now, detached CMS signatures over the fixed Document, and RFC 3161 timestamp tokens from the Tsa
 * certificate, made with BouncyCastle and added as unsigned attributes. Static fields are
 * initialized in text order, so Now exists before any certificate uses it. Every signature here is
 * detached, so each decode or verification must supply the same Document bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CryptoProvider.CryptoAPI.Common;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace PdfGraphicLayers.Tests.Crypto
{
    /// <summary>
    /// Certificates, detached signatures and timestamp tokens made for the tests.
    /// </summary>
    internal static class TestPki
    {
        public static readonly byte[] Document = { 1, 2, 3, 4, 5 };
        /// <summary>
        /// It must come before the certificate fields, since Cert reads it during static
        /// initialization.
        /// </summary>
        public static readonly DateTime Now = DateTime.UtcNow;
        public static readonly X509Certificate2 Trusted = Cert("Иванов Иван", -1, 365);
        /// <summary>
        /// Its validity ended 30 days ago; it started 400 days ago.
        /// </summary>
        public static readonly X509Certificate2 Expired = Cert("Expired", -400, -30);
        public static readonly X509Certificate2 Untrusted = Cert("Untrusted", -1, 365);
        /// <summary>
        /// The ±1000-day window covers any backdated genTime the tests use.
        /// </summary>
        public static readonly X509Certificate2 Tsa = Cert("TSA", -1000, 1000, tsa: true);
        /// <summary>
        /// The issuer is created inline and kept nowhere, so no store can complete Issued's chain.
        /// Issued's window of -1 to 300 days lies inside the issuer's -2 to 400.
        /// </summary>
        public static readonly X509Certificate2 Issued = Cert("Issued", -1, 300, Cert("Absent CA", -2, 400));

        public static X509Certificate2 Cert(string cn, int fromDays, int toDays, X509Certificate2 issuer = null, bool tsa = false)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (tsa)
            {
                // The extension is marked critical, as RFC 3161 asks of a TSA certificate's
                // time-stamping key usage.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
            }

            if (issuer == null)
            {
                // Self-signed certificates are marked as critical CA certificates with no path
                // length limit, so they can act as roots.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request.CreateSelfSigned(Now.AddDays(fromDays), Now.AddDays(toDays));
            }

            byte[] serial = RandomNumberGenerator.GetBytes(8);
            // Create returns a certificate without the key; CopyWithPrivateKey attaches it so
            // CmsSigner can sign with it.
            return request.Create(issuer, Now.AddDays(fromDays), Now.AddDays(toDays), serial).CopyWithPrivateKey(key);
        }

        /// <summary>
        /// Attributes named by OID carry a DER NULL: the level depends on their presence only. The
        /// policy identifier is signed, as CAdES-EPES has it; the others are unsigned.
        /// </summary>
        public static byte[] Sign(X509Certificate2 cert, DateTime? signingTime = null, string role = null, params string[] unsignedOids)
        {
            // Only the signer's certificate is embedded, so chain building has to find issuers in
            // the stores.
            var signer = new CmsSigner(cert) { IncludeOption = X509IncludeOption.EndCertOnly };
            if (signingTime.HasValue)
            {
                signer.SignedAttributes.Add(new Pkcs9SigningTime(signingTime.Value));
            }
            if (role != null)
            {
                signer.SignedAttributes.Add(Asn1Helper.EncodeCommentAttribute(role));
            }
            foreach (string oid in unsignedOids)
            {
                var attributes = oid == PkcsObjectIdentifiers.IdAAEtsSigPolicyID.Id ? signer.SignedAttributes : signer.UnsignedAttributes;
                attributes.Add(new AsnEncodedData(oid, new byte[] { 5, 0 }));
            }

            // The detached flag keeps Document out of the encoded signature.
            var cms = new SignedCms(new ContentInfo(Document), true);
            cms.ComputeSignature(signer);
            return cms.Encode();
        }

        /// <summary>
        /// Adds a signature timestamp token from Tsa, over the signature value or over other bytes.
        /// </summary>
        public static byte[] AddTimestamp(byte[] signature, DateTime genTime, bool overOtherBytes = false)
        {
            // Decoding a detached signature needs the same content to be attached again.
            var cms = new SignedCms(new ContentInfo(Document), true);
            cms.Decode(signature);
            SignerInfo signer = cms.SignerInfos[0];
            // A signature timestamp normally covers the signature value; Document is used only to
            // produce a mismatching token.
            byte[] stamped = overOtherBytes ? Document : signer.GetSignature();

            var tsaCert = DotNetUtilities.FromX509Certificate(Tsa);
            var generator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(Tsa.GetRSAPrivateKey()).Private, tsaCert, TspAlgorithms.Sha256, "1.2.3.4");
            generator.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert }));
            var requestGenerator = new TimeStampRequestGenerator();
            // Requesting the certificate makes the token include the TSA certificate from the
            // store set above.
            requestGenerator.SetCertReq(true);
            TimeStampRequest request = requestGenerator.Generate(TspAlgorithms.Sha256, SHA256.HashData(stamped));
            // The serial is always 1, and genTime comes from the caller, so tests can backdate the
            // token.
            byte[] token = generator.Generate(request, BigInteger.One, genTime).GetEncoded();

            // Unsigned attributes are outside the signed digest, so adding the token leaves the
            // signature valid.
            signer.AddUnsignedAttribute(new AsnEncodedData(PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id, token));
            return cms.Encode();
        }

        public static SignerInfo Signer(byte[] signature)
        {
            var cms = new SignedCms(new ContentInfo(Document), true);
            cms.Decode(signature);
            // Single throws unless there is exactly one signer.
            return cms.SignerInfos.Cast<SignerInfo>().Single();
        }
    }
}
