// Stand-in for iText 7's PdfFont and PdfFontFactory (iText.Kernel.Font): fonts read from a page's resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iText.IO.Source;
using iText.Kernel.Pdf;

namespace iText.Kernel.Font
{
    public abstract partial class PdfFont
    {
        protected PdfDictionary fontDictionary;

        protected PdfFont(PdfDictionary fontDictionary) { this.fontDictionary = fontDictionary; }

        public PdfDictionary GetPdfObject() => fontDictionary;

        /// <summary>The character codes in shown bytes, with where each starts and how many bytes it takes.</summary>
        internal virtual IEnumerable<(int Code, int Start, int Length)> Codes(byte[] bytes) =>
            bytes.Select((b, i) => ((int)b, i, 1));

        /// <summary>A code's advance in thousandths of the font size.</summary>
        internal abstract double CodeWidth(int code);

        /// <summary>The text a code shows.</summary>
        internal virtual string CodeText(int code) => ((char)code).ToString();

        /// <summary>Ascent and descent in thousandths of the font size.</summary>
        internal abstract double AscentUnits { get; }

        internal abstract double DescentUnits { get; }
    }

    public static partial class PdfFontFactory
    {
        /// <summary>Helvetica in WinAnsiEncoding, not embedded.</summary>
        public static PdfFont CreateFont()
        {
            var dict = new PdfDictionary();
            dict.Put(PdfName.Type, PdfName.Font);
            dict.Put(PdfName.Subtype, new PdfName("Type1"));
            dict.Put(PdfName.BaseFont, new PdfName("Helvetica"));
            dict.Put(PdfName.Encoding, new PdfName("WinAnsiEncoding"));
            return new DocumentFont(dict);
        }

        /// <summary>The font a font dictionary describes; throws for a missing dictionary or a kind it cannot read.</summary>
        public static PdfFont CreateFont(PdfDictionary fontDictionary) =>
            new DocumentFont(fontDictionary ?? throw new ArgumentNullException(nameof(fontDictionary)));
    }

    /// <summary>
    /// A font of a document: simple fonts (Type1, TrueType) with their widths, base encoding and Differences, and Type0
    /// Identity-H fonts with W/DW; ToUnicode where present.
    /// </summary>
    internal sealed class DocumentFont : PdfFont
    {
        private readonly Dictionary<int, double> _widths = new Dictionary<int, double>();
        private readonly Dictionary<int, string> _text = new Dictionary<int, string>();
        private readonly bool _composite, _standard;
        private readonly string _baseFont;
        private readonly double _defaultWidth, _ascent = 718, _descent = -207;

        public DocumentFont(PdfDictionary dict) : base(dict)
        {
            string subtype = dict.GetAsName(PdfName.Subtype)?.GetValue();
            string baseFont = _baseFont = dict.GetAsName(PdfName.BaseFont)?.GetValue() ?? string.Empty;
            PdfDictionary metrics = dict;
            if (subtype == "Type0")
            {
                _composite = true;
                metrics = dict.GetAsArray(PdfName.DescendantFonts)?.GetAsDictionary(0)
                    ?? throw new NotSupportedException("A Type0 font without a descendant font.");
                string encoding = dict.GetAsName(PdfName.Encoding)?.GetValue();
                if (encoding != "Identity-H" && encoding != "Identity-V") throw new NotSupportedException("CMap " + encoding + " is not read.");
                _defaultWidth = metrics.GetAsNumber(PdfName.DW)?.GetValue() ?? 1000;
                ReadW(metrics.GetAsArray(PdfName.W));
            }
            else if (subtype == "Type1" || subtype == "TrueType")
            {
                ReadSimpleEncoding(dict.Get(PdfName.Encoding), baseFont);
                PdfArray widths = dict.GetAsArray(PdfName.Widths);
                int first = dict.GetAsInt(PdfName.FirstChar) ?? 0;
                for (int i = 0; widths != null && i < widths.Size(); i++)
                    _widths[first + i] = widths.GetAsNumber(i)?.GetValue() ?? 0;
                _defaultWidth = dict.GetAsDictionary(PdfName.FontDescriptor)?.GetAsNumber(new PdfName("MissingWidth"))?.GetValue() ?? 0;
                // The standard fonts may leave out their widths: Courier's are fixed, the others are in FontTables.
                _standard = widths == null;
                if (_standard && baseFont.StartsWith("Courier", StringComparison.Ordinal)) _defaultWidth = 600;
            }
            else
            {
                throw new NotSupportedException("Font type " + subtype + " is not read.");
            }
            PdfDictionary descriptor = metrics.GetAsDictionary(PdfName.FontDescriptor);
            PdfArray bbox = descriptor?.GetAsArray(new PdfName("FontBBox"));
            _ascent = descriptor?.GetAsNumber(new PdfName("Ascent"))?.GetValue() ?? bbox?.GetAsNumber(3)?.GetValue() ?? _ascent;
            _descent = descriptor?.GetAsNumber(new PdfName("Descent"))?.GetValue() ?? bbox?.GetAsNumber(1)?.GetValue() ?? _descent;
            if (dict.Get(PdfName.ToUnicode) is PdfStream toUnicode) ReadToUnicode(toUnicode.GetBytes());
        }

        internal override double AscentUnits => _ascent;

        internal override double DescentUnits => _descent;

        internal override IEnumerable<(int Code, int Start, int Length)> Codes(byte[] bytes)
        {
            if (!_composite)
            {
                foreach (var c in base.Codes(bytes)) yield return c;
                yield break;
            }
            // Identity codes are two bytes, a last odd byte alone.
            for (int i = 0; i < bytes.Length; i += 2)
                yield return (i + 1 < bytes.Length ? (bytes[i] << 8) | bytes[i + 1] : bytes[i], i, Math.Min(2, bytes.Length - i));
        }

        internal override double CodeWidth(int code)
        {
            if (_widths.TryGetValue(code, out double w)) return w;
            if (_standard && _text.TryGetValue(code, out string s) && s.Length > 0) return FontTables.StandardWidth(_baseFont, s[0]);
            return _defaultWidth;
        }

        internal override string CodeText(int code) => _text.TryGetValue(code, out string s) ? s : string.Empty;

        private void ReadSimpleEncoding(PdfObject encoding, string baseFont)
        {
            PdfDictionary dict = encoding as PdfDictionary;
            string baseName = (encoding as PdfName)?.GetValue() ?? dict?.GetAsName(new PdfName("BaseEncoding"))?.GetValue();
            // Symbolic standard fonts have their own encoding, unknown here, so their codes are their own text.
            bool symbolic = baseFont == "Symbol" || baseFont == "ZapfDingbats";
            for (int code = 0; code < 256; code++)
            {
                char c = symbolic && baseName == null ? (char)code : FontTables.Decode(baseName ?? "StandardEncoding", code);
                if (c != '\0') _text[code] = c.ToString();
            }
            int next = 0;
            foreach (PdfObject item in dict?.GetAsArray(PdfName.Differences) ?? new PdfArray())
            {
                if (item is PdfNumber n) next = n.IntValue();
                else if (item is PdfName name)
                {
                    char c = FontTables.ByName(name.GetValue());
                    if (c != '\0') _text[next] = c.ToString();
                    else _text.Remove(next);
                    next++;
                }
            }
        }

        /// <summary>The bfchar and bfrange sections of a ToUnicode CMap.</summary>
        private void ReadToUnicode(byte[] cmap)
        {
            var parser = new Pdf.Canvas.Parser.Util.PdfCanvasParser(
                new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(cmap))), null);
            var operands = new List<PdfObject>();
            // The parser stops at each keyword, so a section's entries arrive as the operands of its end keyword.
            while (parser.Parse(operands).Count > 0)
            {
                string op = operands[operands.Count - 1].ToString();
                int step = op == "endbfchar" ? 2 : op == "endbfrange" ? 3 : 0;
                for (int i = 0; step > 0 && i + step < operands.Count; i += step)
                {
                    long low = Number(operands[i]), high = Number(operands[i + step - 2]);
                    PdfObject value = operands[i + step - 1];
                    for (long code = low; code >= 0 && code <= high && code - low < 0x10000; code++)
                    {
                        // A range's single target counts up in its last UTF-16 unit; an array holds one target a code.
                        int offset = (int)(code - low);
                        byte[] b = (value as PdfString ?? (value as PdfArray)?.Skip(offset).FirstOrDefault() as PdfString)?.GetValueBytes();
                        if (b == null || b.Length < 2) continue;
                        b = (byte[])b.Clone();
                        int last = ((b[b.Length - 2] << 8) | b[b.Length - 1]) + (value is PdfArray ? 0 : offset);
                        b[b.Length - 2] = (byte)(last >> 8);
                        b[b.Length - 1] = (byte)last;
                        _text[(int)code] = Encoding.BigEndianUnicode.GetString(b);
                    }
                }
            }
        }

        private void ReadW(PdfArray w)
        {
            for (int i = 0; w != null && i + 1 < w.Size();)
            {
                int first = w.GetAsNumber(i).IntValue();
                if (w.Get(i + 1) is PdfArray list)
                {
                    for (int k = 0; k < list.Size(); k++) _widths[first + k] = list.GetAsNumber(k)?.GetValue() ?? 0;
                    i += 2;
                }
                else if (i + 2 < w.Size())
                {
                    int last = w.GetAsNumber(i + 1).IntValue();
                    double width = w.GetAsNumber(i + 2).GetValue();
                    for (int k = first; k <= last; k++) _widths[k] = width;
                    i += 3;
                }
                else break;
            }
        }

        private static long Number(PdfObject code) => (code as PdfString)?.GetValueBytes().Aggregate(0L, (v, b) => (v << 8) | b) ?? -1;
    }
}
