// Stand-in for iText 7's annotations (iText.Kernel.Pdf.Annot): PdfAnnotation and PdfStampAnnotation.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Annot
{
    /// <summary>
    /// Builds the annotation dictionary with /Type, /Subtype and /Rect at construction; each setter
    /// writes /NM, /F or the normal appearance into it and returns the annotation.
    /// </summary>
    public class PdfAnnotation
    {
        public const int PRINT = 4;

        private readonly PdfDictionary _dict;

        protected PdfAnnotation(Rectangle rect, string subtype)
        {
            _dict = new PdfDictionary();
            _dict.Put(PdfName.Type, new PdfName("Annot"));
            _dict.Put(PdfName.Subtype, new PdfName(subtype));
            _dict.Put(PdfName.Rect, new PdfArray(rect));
        }

        public PdfDictionary GetPdfObject() => _dict;

        public PdfAnnotation SetName(PdfString name)
        {
            _dict.Put(PdfName.NM, name);
            return this;
        }

        /// <summary>Adds the flag to /F.</summary>
        public PdfAnnotation SetFlag(int flag)
        {
            _dict.Put(PdfName.F, new PdfNumber((_dict.GetAsInt(PdfName.F) ?? 0) | flag));
            return this;
        }

        public PdfAnnotation SetNormalAppearance(PdfDictionary appearance)
        {
            _dict.GetOrPutDictionary(PdfName.AP).Put(PdfName.N, appearance);
            return this;
        }
    }

    public class PdfStampAnnotation : PdfAnnotation
    {
        public PdfStampAnnotation(Rectangle rect) : base(rect, "Stamp") { }
    }
}
