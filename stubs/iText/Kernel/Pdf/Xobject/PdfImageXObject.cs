// Stand-in for iText 7's PdfImageXObject (iText.Kernel.Pdf.Xobject): a PNG or JPEG image made an XObject by PDFsharp.
using System.IO;
using iText.IO.Image;
using PdfSharp.Drawing;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject : PdfXObject
    {
        public PdfImageXObject(ImageData image) : base(ToStream(image)) { }

        /// <summary>Pixels across.</summary>
        public float GetWidth() => GetPdfObject().GetAsInt(new PdfName("Width")) ?? 0;

        public float GetHeight() => GetPdfObject().GetAsInt(new PdfName("Height")) ?? 0;

        private static PdfStream ToStream(ImageData image)
        {
            // PDFsharp builds the image (and its alpha as /SMask) in a scratch document; the
            // copies are free objects that become indirect in whichever document uses them.
            var scratch = new Sharp.PdfDocument();
            using (XImage picture = XImage.FromStream(new MemoryStream(image.Bytes)))
            {
                return Copy(new Sharp.Advanced.PdfImage(scratch, picture));
            }
        }

        private static PdfStream Copy(Sharp.PdfDictionary source)
        {
            var copy = new PdfStream(source.Stream.Value);
            foreach (string key in source.Elements.Keys)
            {
                Sharp.PdfItem item = source.Elements[key];
                copy.Inner.Elements[key] = item is Sharp.Advanced.PdfReference r && r.Value is Sharp.PdfDictionary d && d.Stream != null
                    ? Copy(d).Inner
                    : item;
            }
            return copy;
        }
    }
}
