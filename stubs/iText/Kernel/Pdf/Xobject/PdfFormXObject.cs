// Stand-in for iText 7's XObjects (iText.Kernel.Pdf.Xobject): PdfXObject and PdfFormXObject.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Xobject
{
    /// <summary>
    /// Each call wraps the dictionary in a new PdfResources here, whereas iText keeps one
    /// PdfResources per form XObject.
    /// </summary>
    public abstract class PdfXObject
    {
        private readonly PdfStream _stream;

        protected PdfXObject(PdfStream stream) { _stream = stream; }

        public PdfStream GetPdfObject() => _stream;
    }

    public class PdfFormXObject : PdfXObject
    {
        public PdfFormXObject(Rectangle bbox) : base(new PdfStream())
        {
            PdfStream s = GetPdfObject();
            s.Put(PdfName.Type, PdfName.XObject);
            s.Put(PdfName.Subtype, PdfName.Form);
            s.Put(PdfName.BBox, new PdfArray(bbox));
        }

        public PdfResources GetResources() => new PdfResources(GetPdfObject().GetOrPutDictionary(PdfName.Resources));
    }
}
