// Stand-in for the host SDK's PDF stamper contract: the stamper, its document context, modes and dragged-stamp arguments.
using System;
using System.IO;

namespace Ascon.Pilot.SDK
{
    public enum PdfStamperMode
    {
        View,
        Print
    }

    public sealed class PdfDocumentContext
    {
        public PdfDocumentContext(IDataObject document, DateTime version)
        {
            Document = document;
            Version = version;
        }

        public IDataObject Document { get; }
        /// <summary>
        /// Created time of the files snapshot shown.
        /// </summary>
        public DateTime Version { get; }
    }

    public sealed class StampPositionArgs
    {
        public StampPositionArgs(PdfDocumentContext context, string stampId, double x, double y)
        {
            Context = context;
            StampId = stampId;
            X = x;
            Y = y;
        }

        public PdfDocumentContext Context { get; }
        public string StampId { get; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Draws stamps on a document's PDF before the host shows or prints it.
    /// </summary>
    public interface IPdfStamper
    {
        bool CanAddStamps(PdfDocumentContext context);
        /// <summary>
        /// Rewrites the stream in place with the stamped PDF.
        /// </summary>
        void AddStamps(Stream stream, PdfStamperMode mode, PdfDocumentContext context);
        void OnStampPositionChanged(StampPositionArgs args);
    }
}
