/*
 * Static helpers that find a document's file snapshots and files by version, copy streams to byte
 * arrays and pack stamp data as a UTF-8 JSON stream. Snapshots are searched with the actual
 * snapshot first and the previous ones after it, so the first match wins.
 */
using Ascon.Pilot.SDK;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PdfGraphicLayers
{
    public static class Tools
    {
        /// <summary>
        /// Finds the snapshot created exactly at version and returns its first file ending in the
        /// PDF extension, compared case-insensitively. It throws InvalidOperationException when
        /// either the snapshot or a PDF file is missing, whereas GetFilesSnapshot returns null.
        /// </summary>
        public static IFile GetPdfFile(this IDataObject document, DateTime? version)
        {
            var snapshot = document.AllFileSnapshots().FirstOrDefault(x => x.Created == version);
            if (snapshot == null)
                throw new InvalidOperationException(
                    $"Document {document.Id} version {version} not found");

            var file = snapshot.Files.FirstOrDefault(x => x.Name.EndsWith(StampApplier.PDF_EXTENSION, StringComparison.InvariantCultureIgnoreCase));
            if (file == null)
                throw new InvalidOperationException(
                    "Document " + document.DisplayName + " does not contain PDF files");

            return file;
        }

        /// <summary>
        /// The actual snapshot first, then the previous ones.
        /// </summary>
        public static IEnumerable<IFilesSnapshot> AllFileSnapshots(this IDataObject document)
        {
            return document.PreviousFileSnapshots.Prepend(document.ActualFileSnapshot);
        }

        /// <summary>
        /// A null version means the actual snapshot. Otherwise it returns the snapshot whose
        /// Created has the same Ticks, or null when none matches, which CertificateReader turns
        /// into empty results.
        /// </summary>
        public static IFilesSnapshot GetFilesSnapshot(IDataObject document, DateTime? documentVersion)
        {
            if (!documentVersion.HasValue)
                return document.ActualFileSnapshot;

            var snapshots = new List<IFilesSnapshot>() { document.ActualFileSnapshot };
            snapshots.AddRange(document.PreviousFileSnapshots);
            return snapshots.FirstOrDefault(snapshot => snapshot.Created.Ticks.Equals(documentVersion.Value.Ticks));
        }
        /// <summary>
        /// Copies from the current position to the end and then restores that position, so the
        /// stream must be seekable and can be read again afterwards.
        /// </summary>
        public static byte[] StreamToArray(Stream stream)
        {
            var initialPosition = stream.Position;
            try
            {
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    return ms.ToArray();
                }
            }
            finally
            {
                stream.Position = initialPosition;
            }
        }
        /// <summary>
        /// Serializes the stamp position to JSON and writes its UTF-8 bytes to a new MemoryStream.
        /// The stream is returned with Position at its end, so a reader must seek to the start
        /// first, and the caller owns and disposes it.
        /// </summary>
        public static Stream GetStreamFromStampData(StampPosition stampPosition)
        {
            var stampPositionJson = StampPositionSerializer.SerializeToJson(stampPosition);
            var stampPositionBytes = Encoding.UTF8.GetBytes(stampPositionJson);

            var memoryStream = new MemoryStream();
            memoryStream.Write(stampPositionBytes, 0, stampPositionBytes.Length);

            return memoryStream;
        }
    }
}
