/*
 * Turns the signatures attached to one document version into CertificateInfo records for stamps.
 * GetInfosForStamps finds the version's file snapshot and collects the signature requests that
 * have at least one sign. For each request it takes the last sign id, finds the matching .sig file
 * in the same snapshot, parses it as CMS data and reads the first signer and its certificate.
 * Validity dates come from the signer's timestamp certificate when one can be read, otherwise from
 * the signing certificate, and every date is converted to local time.
 */
using Ascon.Pilot.SDK;
using CryptoProvider.CryptoAPI.Common;
using Org.BouncyCastle.Cms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PdfGraphicLayers
{
    internal class CertificateReader
    {
        private IFileProvider _fileProvider;
        private IObjectsRepository _repository;

        /// <summary>
        /// Suffix a snapshot file name must end with to be read as a signature file; EndsWith here
        /// uses its default culture-sensitive comparison.
        /// </summary>
        public const string SIG_EXTENSION = ".sig";
        public CertificateReader(IFileProvider fileProvider, IObjectsRepository repository)
        {
            _fileProvider = fileProvider;
            _repository = repository;
        }
        /// <summary>
        /// Flattens the signature requests of every file in the snapshot and drops those with no
        /// signs. The query is evaluated lazily, and an empty array is returned when the version's
        /// snapshot is not found.
        /// </summary>
        public IEnumerable<ISignatureRequest> GetSignatureRequests(IDataObject document, DateTime documentVersion)
        {
            var filesSnapshot = Tools.GetFilesSnapshot(document, documentVersion);
            if (filesSnapshot == null)
                return new ISignatureRequest[0];

            return filesSnapshot.Files.SelectMany(x => x.SignatureRequests).
                Where(y => y.Signs.Any());
        }
        public IEnumerable<CertificateInfo> GetInfosForStamps(IDataObject document, DateTime documentVersion)
        {
            var filesSnapshot = Tools.GetFilesSnapshot(document, documentVersion);
            if (filesSnapshot == null)
                return new CertificateInfo[0];
            // Materialised once because it is checked with Any and then iterated; it looks up the
            // same snapshot again.
            var signatureRequests = GetSignatureRequests(document, documentVersion).ToList();
            if (!signatureRequests.Any())
                return new CertificateInfo[0];

            var result = new List<CertificateInfo>();
            foreach (var sr in signatureRequests)
            {
                // Only the last sign id of a request is used, so earlier signs on the same request
                // produce no record.
                var signFileId = sr.Signs.LastOrDefault();

                if (string.IsNullOrEmpty(signFileId))
                    continue;
                // The sign id must parse as a Guid, and the file must be in the same snapshot with
                // a name ending in .sig; otherwise the request is skipped.
                var sigFile = filesSnapshot.Files.FirstOrDefault(x => x.Id.Equals(Guid.Parse(signFileId)) &&
                    x.Name.EndsWith(SIG_EXTENSION));
                if (sigFile == null)
                    continue;
                // An exception while reading or parsing this signature skips only this request,
                // and records already collected are kept.
                try
                {
                    using (var stream = _fileProvider.OpenRead(sigFile))
                    {
                        var signedData = GetSignedData(stream);
                        // A null from GetSignedData and an empty signer set both lead to the
                        // continue below; only the first signer is used.
                        var signer = signedData?.GetSignerInfos().GetSigners().FirstOrDefault();
                        if (signer == null)
                            continue;

                        // Picks the certificate embedded in the CMS data that matches the signer's
                        // id; if the signature carries no such certificate, no record is made.
                        var certificateBC = signedData.GetCertificates().
                            EnumerateMatches(signer.SignerID).FirstOrDefault();

                        if (certificateBC == null)
                            continue;

                        // Re-encodes the BouncyCastle certificate as an X509Certificate2 to read
                        // Subject and Thumbprint; it is disposed after the record is built.
                        using (var cert = new X509Certificate2(certificateBC.GetEncoded()))
                        {
                            var organisationUnit = _repository.GetOrganisationUnit(sr.PositionId);

                            var timestampInfo = TryGetTimestampInfo(signer);
                            // Example: with a readable timestamp, ValidFrom and ValidTo are the
                            // timestamp certificate's NotBefore and NotAfter rather than the
                            // signer's. Without one, Timestamp is null and the signing
                            // certificate's dates are used.
                            var certificateInfo = new CertificateInfo
                            {
                                Id = signFileId,
                                Role = sr.Role,
                                Position = organisationUnit?.Title,
                                Subject = cert.Subject,
                                Thumbprint = cert.Thumbprint,
                                ValidFrom = (timestampInfo?.timeStampCertificate.NotBefore ?? cert.NotBefore).ToLocalTime(),
                                ValidTo = (timestampInfo?.timeStampCertificate.NotAfter ?? cert.NotAfter).ToLocalTime(),
                                Timestamp = timestampInfo?.timeStampToken.TimeStampInfo.GenTime.ToLocalTime(),
                                SignDate = Asn1Helper.GetSignDate(signer)?.ToLocalTime()
                            };

                            result.Add(certificateInfo);
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return result;
        }
        /// <summary>
        /// Reads the whole stream without moving its position. It tries the bytes as binary CMS
        /// first and, if that throws, as Base64 text of CMS; it returns null when both fail.
        /// </summary>
        private static CmsSignedData GetSignedData(Stream signatureStream)
        {
            var arr = Tools.StreamToArray(signatureStream);
            try
            {
                return new CmsSignedData(arr);
            }
            catch
            {
                try
                {
                    return new CmsSignedData(ConvertFromBase64(new MemoryStream(arr)));
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns the signer's timestamp token together with its certificate only when both are
        /// found. A missing token, a missing certificate or any exception gives null, so the caller
        /// falls back to the signing certificate.
        /// </summary>
        private static (Org.BouncyCastle.Tsp.TimeStampToken timeStampToken, Org.BouncyCastle.X509.X509Certificate timeStampCertificate)? TryGetTimestampInfo(SignerInformation signer)
        {
            try
            {
                var timestampToken = Asn1Helper.GetTimestampToken(signer);
                if (timestampToken == null)
                    return null;

                var timestampCertificate = Asn1Helper.GetTimeStampCertificate(timestampToken, out _);
                return timestampCertificate == null ? null : (timestampToken, timestampCertificate);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the rest of the stream as text and decodes it as Base64. Disposing the reader also
        /// disposes the given stream, and text that is not valid Base64 throws FormatException.
        /// </summary>
        public static byte[] ConvertFromBase64(Stream stream)
        {
            using (var sr = new StreamReader(stream))
            {
                return Convert.FromBase64String(sr.ReadToEnd());
            }
        }
    }
}
