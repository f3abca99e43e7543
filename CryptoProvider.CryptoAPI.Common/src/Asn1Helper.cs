/*
 * Reads and writes CMS signer attributes for both the .NET SignedCms signer type and the
 * BouncyCastle one: signing time, a BMP-string comment used as the signer role, and the signature
 * timestamp token. GetTimeStampCertificate pulls the timestamp authority certificate and any
 * shipped chain out of that token. GetCadesType parses a signature and grades its first signer by
 * which CAdES attributes it carries. Decoding failures in the date and role getters become null,
 * while the timestamp and CAdES helpers let parse errors propagate.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using SignerInfo = System.Security.Cryptography.Pkcs.SignerInfo;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace CryptoProvider.CryptoAPI.Common
{
    public static class Asn1Helper
    {
        /// <summary>
        /// Attribute OID shared by EncodeCommentAttribute, DecodeCommentAttribute and
        /// GetSignerRole, so the written and read forms match.
        /// </summary>
        private const string COMMENT_OID = "1.2.643.2.45.1.1.1";

        /// <summary>
        /// Returns date of the signature creation.
        /// </summary>
        /// <param name="signerInfo">Signer information.</param>
        /// <returns>Date time.</returns>
        public static DateTime? GetSignDate(SignerInfo signerInfo)
        {
            CryptographicAttributeObject attr = GetSignedAttribute(signerInfo, PkcsObjectIdentifiers.Pkcs9AtSigningTime.ToString());
            if (attr == null)
            {
                return null;
            }

            try
            {
                // Only the first value is decoded; an attribute with no values or a malformed
                // value throws inside the try and yields null.
                Pkcs9SigningTime signingTime = new Pkcs9SigningTime(attr.Values[0].RawData);
                return signingTime.SigningTime;
            }
            catch (Exception)
            {                
                return null;
            }
        }

        public static DateTime? GetSignDate(SignerInformation signerInfo)
        {
            // A signer without signed attributes, or without the signing-time attribute, gets null
            // here; Time.GetInstance accepts both UTCTime and GeneralizedTime encodings.
            Attribute attr = signerInfo.SignedAttributes?[CmsAttributes.SigningTime];
            if (attr == null || attr.AttrValues.Count == 0)
            {
                return null;
            }

            try
            {
                return Org.BouncyCastle.Asn1.Cms.Time.GetInstance(attr.AttrValues[0]).ToDateTime();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetSignerRole(SignerInfo signerInfo)
        {
            CryptographicAttributeObject attr = GetSignedAttribute(signerInfo, COMMENT_OID);
            if (attr == null)
            {
                return null;
            }

            try
            {
                // Any parse error from the comment value becomes null, so callers never see a
                // decoding exception.
                return DecodeCommentAttribute(attr);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static CryptographicAttributeObject EncodeCommentAttribute(string value)
        {
            Oid oid = new Oid(COMMENT_OID);
            // The text is stored as a single DER BMPString value, the form DecodeCommentAttribute
            // expects back.
            byte[] raw = new DerBmpString(value).GetDerEncoded();
            AsnEncodedData data = new AsnEncodedData(oid, raw);

            return new CryptographicAttributeObject(oid, new AsnEncodedDataCollection(data));
        }

        public static string DecodeCommentAttribute(CryptographicAttributeObject attribute)
        {
            if(attribute.Values.Count == 0)
            {
                return null;
            }
            
            // Only the first value is read; a value of another ASN.1 type gives null, and any
            // exception from parsing reaches the caller.
            DerBmpString value = Asn1Object.FromByteArray(attribute.Values[0].RawData) as DerBmpString;
            if (value != null)
            {
                return value.ToString();
            }

            return null;
        }

        public static TimeStampToken GetTimestampToken(SignerInfo signerInfo)
        {
            // The first unsigned attribute with the signature-timestamp OID wins, and only its
            // first value is parsed, as a CMS SignedData holding the token; no such attribute
            // yields null, while bad bytes throw.
            foreach (CryptographicAttributeObject attr in signerInfo.UnsignedAttributes)
            {
                if (attr.Oid.Value == PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id)
                {
                    return new TimeStampToken(new CmsSignedData(attr.Values[0].RawData));
                }
            }

            return null;
        }

        public static TimeStampToken GetTimestampToken(SignerInformation signerInfo)
        {
            Attribute attr = signerInfo.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            if (attr == null || attr.AttrValues.Count == 0)
            {
                return null;
            }

            // The stored ASN.1 value is re-encoded to bytes so it can be reparsed as CMS
            // SignedData.
            return new TimeStampToken(new CmsSignedData(attr.AttrValues[0].GetEncoded()));
        }

        public static X509Certificate GetTimeStampCertificate(TimeStampToken token, out IList<X509Certificate> certChain)
        {
            // certChain is always assigned, possibly empty; when the token carries certificate
            // values, their first entry is taken as the timestamp authority certificate.
            certChain = GetCertificatesChainFromUnsignedAttributes(token);
            if (certChain.Any())
            {
                return certChain.First();
            }

            // Otherwise the token's own certificate store is searched for the certificate matching
            // its signer ID, and a copy is built from its encoding; no match returns null.
            X509Certificate certificate = token.GetCertificates()
                .EnumerateMatches(token.SignerID).FirstOrDefault();

            if (certificate != null)
            {
                return new X509Certificate(certificate.GetEncoded());
            }

            return null;
        }

        public static CadesLevel GetCadesType(byte[] signature, bool isSelfSigned)
        {
            CmsSignedData cms = new CmsSignedData(signature);
            // Only the first signer is graded; a signature with no signers makes First throw.
            SignerInformation signerInfo = cms.GetSignerInfos().GetSigners().First();
            return GetCadesType(signerInfo, isSelfSigned);
        }

        private static CryptographicAttributeObject GetSignedAttribute(SignerInfo signerInfo, string oid)
        {
            if (signerInfo.SignedAttributes == null)
            {
                return null;
            }

            foreach (CryptographicAttributeObject attr in signerInfo.SignedAttributes)
            {
                if (attr.Oid.Value == oid)
                {
                    return attr;
                }
            }

            return null;
        }

        private static List<X509Certificate> GetCertificatesChainFromUnsignedAttributes(TimeStampToken token)
        {
            List<X509Certificate> certificates = new List<X509Certificate>();
            if (token.UnsignedAttributes != null)
            {
                // Only the first certificate-values attribute and its first value are used; each
                // element of that sequence is parsed as one certificate, in stored order.
                Attribute attribute = token.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertValues).FirstOrDefault() as Attribute;
                Asn1Sequence sequence = attribute?.AttrValues.FirstOrDefault() as Asn1Sequence;
                if (sequence != null && sequence.Any())
                {
                    foreach (var value in sequence)
                    {
                        certificates.Add(new X509CertificateParser().ReadCertificate(value.GetEncoded()));
                    }
                }
            }

            return certificates;
        }

        /// <summary>
        /// Each level needs the one before: EPES needs a signed policy attribute, T a signature timestamp,
        /// C needs T plus certificate and revocation refs, X-L needs C plus certificate and
        /// revocation values. A later match overwrites an earlier one, so T wins over EPES.
        /// </summary>
        private static CadesLevel GetCadesType(SignerInformation signerInfo, bool isSelfSignedCertificate)
        {
            CadesLevel level = CadesLevel.CadesBes;

            var policyIndicator = signerInfo.SignedAttributes?.GetAll(PkcsObjectIdentifiers.IdAAEtsSigPolicyID);
            bool isEpes = policyIndicator?.Count > 0;
            level = isEpes ? CadesLevel.CadesEpes : level;

            // Without unsigned attributes a signature can reach no level above EPES.
            if(signerInfo.UnsignedAttributes == null)
            {
                return level;
            }

            var timestampValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
            bool isT = timestampValues != null && timestampValues.Count > 0;
            level = isT ? CadesLevel.CadesT : level;

            var certificatesRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertificateRefs);
            var revocationRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationRefs);
            // Example: a timestamp plus certificate and revocation refs but no values gives
            // CadesC, which the next check returns. Refs without a timestamp leave the level at
            // BES or EPES.
            bool isC = isT && (revocationRefs?.Count > 0) && (certificatesRefs?.Count > 0);
            level = isC ? CadesLevel.CadesC : level;

            var certificateValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertValues)?.Count > 0;
            var revocationValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationValues)?.Count > 0;
            bool isXLBaseCondition = isC && revocationValues && certificateValues;

            if (!isXLBaseCondition)
            {
                return level;
            }

            bool hasEscTimeStamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp)?.Count > 0;
            var isXLT1 = isXLBaseCondition & hasEscTimeStamp;
            // The two X-L variants are tested independently; when both timestamps are present, the
            // later assignment makes the level CadesXLT2.
            level = isXLT1 ? CadesLevel.CadesXLT1 : level;

            bool hasCertCrlTimestamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertCrlTimestamp)?.Count > 0;
            var isXLT2 = isXLBaseCondition & hasCertCrlTimestamp;
            level = isXLT2 ? CadesLevel.CadesXLT2 : level;

            bool isA = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp)?.Count > 0;
            // Archive status also needs one of the X-L variants; with the archive timestamp but
            // neither X-L timestamp, the level stays CadesC.
            level = (isXLT1 | isXLT2) && isA ? CadesLevel.CadesA : level;

            return level;
        }
    }
}
