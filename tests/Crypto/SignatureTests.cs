/*
 * Tests how CAdES signatures built by TestPki are read and checked. SignatureAttributeTests covers
 * the level that Asn1Helper derives from attribute presence, which date GetSignDate reports, and
 * role and CN parsing. SignatureValidatorTests covers the validator that SignatureValidatorFactory
 * picks for a level, document checks and certificate-chain messages. For that class,
 * TrustedRootsFixture puts the self-signed test roots into the CurrentUser Root store and takes
 * them out again afterwards. Chain results therefore depend on which TestPki certificates are in
 * that store.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoProvider.CryptoAPI.Common;
using CryptoProvider.CryptoAPI.Common.Properties;
using CryptoProvider.CryptoAPI.Common.SignatureValidators;
using Org.BouncyCastle.Asn1.Pkcs;
using Xunit;
using static PdfGraphicLayers.Tests.Crypto.TestPki;

namespace PdfGraphicLayers.Tests.Crypto
{
    // Inside the namespace, so it wins over the plug-in's PdfGraphicLayers.Resources namespace.
    using Resources = CryptoProvider.CryptoAPI.Common.Properties.Resources;

    public class SignatureAttributeTests
    {
        /// <summary>
        /// Expected levels by attribute set: "arch" with "esc" gives CadesA, but without it the
        /// level stays CadesC, and "arch" alone stays CadesBes.
        /// </summary>
        [Theory]
        [InlineData("", CadesLevel.CadesBes)]
        [InlineData("pol", CadesLevel.CadesEpes)]
        [InlineData("pol ts", CadesLevel.CadesT)]
        [InlineData("ts cref", CadesLevel.CadesT)]
        [InlineData("ts cref rref", CadesLevel.CadesC)]
        [InlineData("ts cref rref cval rval", CadesLevel.CadesC)]
        [InlineData("ts cref rref cval rval esc", CadesLevel.CadesXLT1)]
        [InlineData("ts cref rref cval rval ccts", CadesLevel.CadesXLT2)]
        [InlineData("ts cref rref cval rval esc arch", CadesLevel.CadesA)]
        [InlineData("ts cref rref cval rval arch", CadesLevel.CadesC)]
        [InlineData("arch", CadesLevel.CadesBes)]
        public void CadesLevelFollowsAttributes(string attributes, CadesLevel expected)
        {
            // Maps the short words used in InlineData to the attribute OIDs that Sign adds.
            var oids = new System.Collections.Generic.Dictionary<string, string>
            {
                ["pol"] = PkcsObjectIdentifiers.IdAAEtsSigPolicyID.Id,
                ["ts"] = PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id,
                ["cref"] = PkcsObjectIdentifiers.IdAAEtsCertificateRefs.Id,
                ["rref"] = PkcsObjectIdentifiers.IdAAEtsRevocationRefs.Id,
                ["cval"] = PkcsObjectIdentifiers.IdAAEtsCertValues.Id,
                ["rval"] = PkcsObjectIdentifiers.IdAAEtsRevocationValues.Id,
                ["esc"] = PkcsObjectIdentifiers.IdAAEtsEscTimeStamp.Id,
                ["ccts"] = PkcsObjectIdentifiers.IdAAEtsCertCrlTimestamp.Id,
                ["arch"] = PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp.Id,
            };
            // RemoveEmptyEntries makes "" give no attributes; a word missing from the map would
            // throw KeyNotFoundException.
            string[] unsigned = attributes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => oids[a]).ToArray();

            // No signing time and no role, so only the listed attributes affect the level.
            Assert.Equal(expected, Asn1Helper.GetCadesType(Sign(Trusted, null, null, unsigned), true));
        }

        [Theory]
        [InlineData("", true, false, "signing")]
        [InlineData("pol", true, false, "signing")]
        [InlineData("", true, true, "timestamp")]
        [InlineData("", false, false, "unknown")]
        public void SignDateComesFromSigningTimeBelowCadesTAndFromTimestampAbove(string policy, bool withSigningTime, bool timestamped, string expected)
        {
            // The two fixed instants are a day apart, so the expected text shows which of them
            // GetSignDate chose.
            DateTime signingTime = new DateTime(2024, 3, 1, 10, 30, 0, DateTimeKind.Utc);
            DateTime stampTime = new DateTime(2024, 3, 2, 11, 45, 0, DateTimeKind.Utc);
            // Any non-empty policy argument adds the signed policy attribute, which moves the
            // level to CadesEpes.
            string[] unsigned = policy == "" ? new string[0] : new[] { PkcsObjectIdentifiers.IdAAEtsSigPolicyID.Id };
            byte[] signature = Sign(Trusted, withSigningTime ? signingTime : null, null, unsigned);
            if (timestamped)
            {
                signature = AddTimestamp(signature, stampTime);
            }

            CadesLevel level = Asn1Helper.GetCadesType(signature, true);
            // The level is passed in because the tested rule picks the date source by level.
            string text = SigningUtils.GetSignDate(Signer(signature), level);

            // Dates are expected as local time in the current culture's "g" pattern; with neither
            // source present, the resource text for an unknown date is expected.
            string expectedText = expected == "signing" ? signingTime.ToLocalTime().ToString("g")
                : expected == "timestamp" ? stampTime.ToLocalTime().ToString("g")
                : Resources.UnknownDateTime;
            Assert.Equal(expectedText, text);
        }

        [Fact]
        public void SignerRoleNameAndSelfSignedAreRead()
        {
            // Sign encodes the role through Asn1Helper.EncodeCommentAttribute, so this checks a
            // round trip.
            byte[] signature = Sign(Trusted, null, "Утверждающий");
            var signer = Signer(signature);

            Assert.Equal("Утверждающий", Asn1Helper.GetSignerRole(signer));
            Assert.Null(Asn1Helper.GetSignerRole(Signer(Sign(Trusted))));
            Assert.Equal("Иванов Иван", SigningUtils.GetCNPart(signer.Certificate.Subject));
            // A subject with no CN part gives an empty string, not null.
            Assert.Equal(string.Empty, SigningUtils.GetCNPart("O=Test, C=RU"));
            Assert.True(SigningUtils.IsCertificateSelfSigned(Trusted.RawData));
            // Issued is signed by the unstored "Absent CA", so it is not self-signed.
            Assert.False(SigningUtils.IsCertificateSelfSigned(Issued.RawData));
        }
    }

    /// <summary>
    /// Adds the test roots to the CurrentUser Root store for the class and removes them after.
    /// </summary>
    public sealed class TrustedRootsFixture : IDisposable
    {
        /// <summary>
        /// Untrusted and Issued's CA are left out on purpose, so chain tests can fail on them.
        /// </summary>
        private readonly X509Certificate2[] _roots = { Trusted, Expired, Tsa };

        public TrustedRootsFixture()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var root in _roots)
            {
                // The copy comes from raw DER, so the store entry carries no private key.
                store.Add(X509CertificateLoader.LoadCertificate(root.RawData));
            }
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var root in _roots)
            {
                store.Remove(root);
            }
        }
    }

    /// <summary>
    /// xUnit creates the fixture once before this class's first test and disposes it after the last
    /// one.
    /// </summary>
    public class SignatureValidatorTests : IClassFixture<TrustedRootsFixture>
    {
        private static SignatureValidator Validator(byte[] signature, byte[] document = null)
        {
            // Unless a document is given, it is TestPki.Document, the content that Sign signed as
            // detached data.
            return SignatureValidatorFactory.GetValidator(Asn1Helper.GetCadesType(signature, true), signature, document ?? Document);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GoodSignaturePassesAndChangedDocumentFails(bool timestamped)
        {
            byte[] signature = Sign(Trusted, Now);
            if (timestamped)
            {
                signature = AddTimestamp(signature, Now);
            }
            SignatureValidator validator = Validator(signature);

            // With a timestamp token the level reaches CadesT, and the factory is expected to
            // return the timestamp validator.
            Assert.IsType(timestamped ? typeof(TimeStampSignatureValidator) : typeof(DefaultSignatureValidator), validator);
            // Failure is signalled by an exception, so there is no result to assert.
            validator.ValidateSignature();
            Assert.True(validator.ValidateCertificate(out string message), message);
            Assert.Equal(string.Empty, message);
            // Two different bytes no longer match the detached signature's digest.
            Assert.ThrowsAny<CryptographicException>(() => Validator(signature, new byte[] { 9, 9 }).ValidateSignature());
        }

        [Fact]
        public void TimestampOverOtherBytesThrows()
        {
            // The token's imprint is the hash of Document instead of the signature value, so it
            // does not cover this signature.
            byte[] signature = AddTimestamp(Sign(Trusted, Now), Now, overOtherBytes: true);

            Assert.ThrowsAny<Exception>(() => Validator(signature).ValidateSignature());
        }

        /// <summary>
        /// Worked row: Expired is valid from 400 to 30 days ago, so a timestamp 100 days ago falls
        /// inside its window and passes. Trusted starts one day ago, so the same timestamp falls
        /// before its window.
        /// </summary>
        [Theory]
        [InlineData("untrusted", 0, nameof(Resources.UntrustedRootCertificateMessage))]
        [InlineData("issued", 0, nameof(Resources.PartialChainCertificateMessage))]
        [InlineData("expired", 0, nameof(Resources.NotTimeValidCertificateMessage))]
        [InlineData("expired", 100, null)]
        [InlineData("trusted", 100, nameof(Resources.NotTimeValidCertificateMessage))]
        public void CertificateChainGivesItsMessage(string certificate, int stampedDaysAgo, string expected)
        {
            // Any other name, including "trusted", uses Trusted.
            var cert = certificate switch
            {
                "untrusted" => Untrusted,
                "issued" => Issued,
                "expired" => Expired,
                _ => Trusted,
            };
            byte[] signature = Sign(cert, Now);
            if (stampedDaysAgo > 0)
            {
                // Certificates are checked at the timestamp time, not now.
                signature = AddTimestamp(signature, Now.AddDays(-stampedDaysAgo));
            }

            bool valid = Validator(signature).ValidateCertificate(out string message);

            // Valid exactly when no message is expected; the message is looked up by resource
            // name.
            Assert.Equal(expected == null, valid);
            Assert.Equal(expected == null ? string.Empty : Resources.ResourceManager.GetString(expected), message);
        }
    }
}
