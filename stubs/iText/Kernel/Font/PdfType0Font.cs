// Stand-in for iText 7's PdfType0Font and its factory method (iText.Kernel.Font): a TrueType file embedded as Type0 Identity-H.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using iText.IO.Font;
using iText.Kernel.Pdf;

namespace iText.Kernel.Font
{
    public abstract partial class PdfFont
    {
        /// <summary>The codes that show the text in this font.</summary>
        public virtual byte[] ConvertToBytes(string text) => throw new NotSupportedException("Only a font made for drawing encodes text.");

        /// <summary>
        /// Embeds a TrueType file as a Type0 font with Identity-H codes. The constructor builds the
        /// font, CIDFont and descriptor dictionaries. ConvertToBytes turns text into two-byte glyph
        /// ids and records each new glyph with its text, and Rewrite then renames the subset and
        /// refreshes the widths, the embedded file and the ToUnicode map. GetWidth, GetAscent and
        /// GetDescent also run ConvertToBytes, so in this stub measured text joins the subset,
        /// whereas iText measures without marking glyphs as used.
        /// </summary>
        public float GetWidth(string text, float fontSize) =>
            (float)(Codes(ConvertToBytes(text)).Sum(c => CodeWidth(c.Code)) * fontSize / 1000);

        /// <summary>Makes the font an indirect object of the document, so every form that shows it shares it.</summary>
        internal virtual void MakeIndirect(PdfDocument document) => fontDictionary.MakeIndirect(document);

        /// <summary>The highest point of the text's glyphs above the baseline.</summary>
        public virtual float GetAscent(string text, float fontSize) => (float)(AscentUnits * fontSize / 1000);

        /// <summary>The lowest point of the text's glyphs, negative below the baseline.</summary>
        public virtual float GetDescent(string text, float fontSize) => (float)(DescentUnits * fontSize / 1000);
    }

    public static partial class PdfFontFactory
    {
        public enum EmbeddingStrategy
        {
            FORCE_EMBEDDED,
        }

        /// <summary>A TrueType font file for drawing; Identity-H is the one encoding made here.</summary>
        public static PdfFont CreateFont(byte[] fontProgram, string encoding, EmbeddingStrategy embeddingStrategy)
        {
            // Any other encoding throws here, whereas iText makes a simple TrueType font for it;
            // the embedding strategy argument is ignored.
            if (encoding != PdfEncodings.IDENTITY_H) throw new NotSupportedException("Encoding " + encoding + " is not made here.");
            return new PdfType0Font(new TrueTypeProgram(fontProgram));
        }
    }

    /// <summary>
    /// Codes are glyph ids. The widths, the ToUnicode map and the embedded subset cover the glyphs shown so far and are
    /// written again whenever a text brings new ones, so the font is whole whenever the document is saved.
    /// </summary>
    public class PdfType0Font : PdfFont
    {
        private readonly TrueTypeProgram _program;
        private readonly SortedDictionary<int, string> _used = new SortedDictionary<int, string>();
        private readonly PdfDictionary _cidFont = new PdfDictionary(), _descriptor = new PdfDictionary();
        private readonly PdfStream _fontFile = new PdfStream(), _toUnicode = new PdfStream();

        internal PdfType0Font(TrueTypeProgram program) : base(new PdfDictionary())
        {
            _program = program;
            fontDictionary.Put(PdfName.Type, PdfName.Font);
            fontDictionary.Put(PdfName.Subtype, new PdfName("Type0"));
            fontDictionary.Put(PdfName.Encoding, new PdfName(PdfEncodings.IDENTITY_H));
            fontDictionary.Put(PdfName.DescendantFonts, new PdfArray(new PdfObject[] { _cidFont }));
            fontDictionary.Put(PdfName.ToUnicode, _toUnicode);
            _cidFont.Put(PdfName.Type, PdfName.Font);
            _cidFont.Put(PdfName.Subtype, new PdfName("CIDFontType2"));
            var info = new PdfDictionary();
            info.Put(new PdfName("Registry"), new PdfString("Adobe"));
            info.Put(new PdfName("Ordering"), new PdfString("Identity"));
            info.Put(new PdfName("Supplement"), new PdfNumber(0));
            _cidFont.Put(new PdfName("CIDSystemInfo"), info);
            _cidFont.Put(PdfName.FontDescriptor, _descriptor);
            _cidFont.Put(PdfName.DW, new PdfNumber(1000));
            _cidFont.Put(new PdfName("CIDToGIDMap"), new PdfName("Identity"));
            _descriptor.Put(PdfName.Type, PdfName.FontDescriptor);
            int flags = 32 | (program.FixedPitch ? 1 : 0) | (program.ItalicAngle != 0 ? 64 : 0);
            _descriptor.Put(new PdfName("Flags"), new PdfNumber(flags));
            _descriptor.Put(new PdfName("FontBBox"), new PdfArray(program.BBox.Select(v => (double)Scale(v))));
            _descriptor.Put(new PdfName("ItalicAngle"), new PdfNumber(program.ItalicAngle));
            _descriptor.Put(new PdfName("Ascent"), new PdfNumber(Scale(program.Ascender)));
            _descriptor.Put(new PdfName("Descent"), new PdfNumber(Scale(program.Descender)));
            _descriptor.Put(new PdfName("CapHeight"), new PdfNumber(Scale(program.CapHeight)));
            _descriptor.Put(new PdfName("StemV"), new PdfNumber(80));
            _descriptor.Put(new PdfName("FontFile2"), _fontFile);
            Rewrite();
        }

        /// <summary>A font descriptor must be indirect; making each holder indirect turns the parts it holds into references.</summary>
        internal override void MakeIndirect(PdfDocument document)
        {
            if (fontDictionary.IsIndirect()) return;
            _descriptor.MakeIndirect(document);
            _cidFont.MakeIndirect(document);
            base.MakeIndirect(document);
        }

        internal override double AscentUnits => Scale(_program.Ascender);

        internal override double DescentUnits => Scale(_program.Descender);

        public override byte[] ConvertToBytes(string text)
        {
            var bytes = new List<byte>();
            int known = _used.Count;
            for (int i = 0; i < text.Length; i++)
            {
                int codePoint = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i];
                string shown = char.ConvertFromUtf32(codePoint);
                i += shown.Length - 1;
                int glyph = _program.GetGlyph(codePoint);
                if (!_used.ContainsKey(glyph)) _used[glyph] = shown;
                bytes.Add((byte)(glyph >> 8));
                bytes.Add((byte)glyph);
            }
            if (_used.Count != known) Rewrite();
            return bytes.ToArray();
        }

        internal override IEnumerable<(int Code, int Start, int Length)> Codes(byte[] bytes)
        {
            for (int i = 0; i + 1 < bytes.Length; i += 2) yield return ((bytes[i] << 8) | bytes[i + 1], i, 2);
        }

        internal override double CodeWidth(int code) => Scale(_program.GetAdvance(code));

        /// <summary>
        /// In this stub the ascent can fall below zero and the descent can rise above it, whereas
        /// iText starts both from zero, so an apostrophe alone gives a zero descent there.
        /// </summary>
        public override float GetAscent(string text, float fontSize) =>
            GlyphsOf(text).Select(g => Scale(_program.GetYBounds(g).YMax)).DefaultIfEmpty(0).Max() * fontSize / 1000;

        public override float GetDescent(string text, float fontSize) =>
            GlyphsOf(text).Select(g => Scale(_program.GetYBounds(g).YMin)).DefaultIfEmpty(0).Min() * fontSize / 1000;

        private IEnumerable<int> GlyphsOf(string text) => Codes(ConvertToBytes(text)).Select(c => c.Code);

        private float Scale(int units) => units * 1000f / _program.UnitsPerEm;

        private void Rewrite()
        {
            // Six capitals from the glyph set tag the subset, so two different subsets never share a name.
            int hash = _used.Keys.Aggregate(17, (h, g) => unchecked(h * 31 + g));
            // The tag is derived from the glyph ids, so one glyph set always gets one name,
            // whereas iText picks six random capitals.
            string tag = new string(Enumerable.Range(0, 6).Select(i => (char)('A' + (int)(((uint)hash >> (i * 5)) % 26))).ToArray());
            var name = new PdfName(tag + "+" + _program.PostScriptName.Replace(" ", string.Empty));
            fontDictionary.Put(PdfName.BaseFont, name);
            _cidFont.Put(PdfName.BaseFont, name);
            _descriptor.Put(new PdfName("FontName"), name);
            var widths = new PdfArray();
            foreach (int glyph in _used.Keys)
            {
                widths.Add(new PdfNumber(glyph));
                widths.Add(new PdfArray(new[] { (double)Math.Round(CodeWidth(glyph)) }));
            }
            _cidFont.Put(PdfName.W, widths);
            byte[] subset = _program.Subset(_used.Keys);
            _fontFile.SetData(subset);
            _fontFile.Put(new PdfName("Length1"), new PdfNumber(subset.Length));
            _toUnicode.SetData(Encoding.ASCII.GetBytes(ToUnicodeCMap()));
        }

        private string ToUnicodeCMap()
        {
            var map = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
                + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n"
                + "/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // A bfchar section holds at most 100 entries.
            foreach (var block in _used.Where(u => u.Key != 0).Select((u, i) => (u, i)).GroupBy(x => x.i / 100))
            {
                map.Append(block.Count()).Append(" beginbfchar\n");
                foreach (var (u, _) in block)
                {
                    map.Append('<').Append(u.Key.ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                    foreach (byte b in Encoding.BigEndianUnicode.GetBytes(u.Value)) map.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                    map.Append(">\n");
                }
                map.Append("endbfchar\n");
            }
            return map.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n").ToString();
        }
    }
}
