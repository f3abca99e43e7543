// Stand-in for iText 7's encoding names (iText.IO.Font.PdfEncodings).
namespace iText.IO.Font
{
    public static class PdfEncodings
    {
        /// <summary>Two-byte codes that are glyph ids, for a Type0 font.</summary>
        public const string IDENTITY_H = "Identity-H";
    }
}
