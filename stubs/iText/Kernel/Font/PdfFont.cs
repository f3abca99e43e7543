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
        internal virtual double CodeWidth(int code) => 0;

        /// <summary>The text a code shows.</summary>
        internal virtual string CodeText(int code) => ((char)code).ToString();

        /// <summary>Ascent and descent in thousandths of the font size.</summary>
        internal virtual double AscentUnits => 718;

        internal virtual double DescentUnits => -207;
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
    /// fonts with Identity or embedded CMaps and W/DW; ToUnicode where present.
    /// </summary>
    internal sealed class DocumentFont : PdfFont
    {
        private readonly Dictionary<int, double> _widths = new Dictionary<int, double>();
        private readonly Dictionary<int, string> _text = new Dictionary<int, string>();
        private readonly List<(int Length, long Low, long High)> _codespace = new List<(int, long, long)>();
        private readonly Dictionary<long, int> _cids = new Dictionary<long, int>();
        private readonly bool _composite, _standard;
        private readonly double _defaultWidth, _ascent = 718, _descent = -207;

        public DocumentFont(PdfDictionary dict) : base(dict)
        {
            string subtype = dict.GetAsName(PdfName.Subtype)?.GetValue();
            string baseFont = dict.GetAsName(PdfName.BaseFont)?.GetValue() ?? string.Empty;
            PdfDictionary metrics = dict;
            if (subtype == "Type0")
            {
                _composite = true;
                metrics = dict.GetAsArray(PdfName.DescendantFonts)?.GetAsDictionary(0)
                    ?? throw new NotSupportedException("A Type0 font without a descendant font.");
                ReadEncodingCMap(dict.Get(PdfName.Encoding));
                _defaultWidth = metrics.GetAsNumber(PdfName.DW)?.GetValue() ?? 1000;
                ReadW(metrics.GetAsArray(PdfName.W));
            }
            else if (subtype == "Type1" || subtype == "TrueType" || subtype == "MMType1")
            {
                ReadSimpleEncoding(dict.Get(PdfName.Encoding), baseFont);
                PdfArray widths = dict.GetAsArray(PdfName.Widths);
                int first = dict.GetAsInt(PdfName.FirstChar) ?? 0;
                for (int i = 0; widths != null && i < widths.Size(); i++)
                    _widths[first + i] = widths.GetAsNumber(i)?.GetValue() ?? 0;
                _defaultWidth = dict.GetAsDictionary(PdfName.FontDescriptor)?.GetAsNumber(new PdfName("MissingWidth"))?.GetValue() ?? 0;
                // The standard fonts may leave out their widths: Courier's are fixed, the others are taken as Helvetica's.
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
            for (int i = 0; i < bytes.Length;)
            {
                // The shortest byte sequence inside a codespace range is the code; two bytes when none fits.
                int length = 0;
                long value = 0;
                for (int n = 1; n <= 4 && i + n <= bytes.Length && length == 0; n++)
                {
                    value = (value << 8) | bytes[i + n - 1];
                    if (_codespace.Any(r => r.Length == n && value >= r.Low && value <= r.High)) length = n;
                }
                if (length == 0) length = Math.Min(2, bytes.Length - i);
                long code = 0;
                for (int k = 0; k < length; k++) code = (code << 8) | bytes[i + k];
                yield return ((int)code, i, length);
                i += length;
            }
        }

        internal override double CodeWidth(int code)
        {
            int key = _composite ? Cid(code) : code;
            if (_widths.TryGetValue(key, out double w)) return w;
            if (_standard && _text.TryGetValue(code, out string s) && s.Length > 0) return FontTables.HelveticaWidth(s[0]);
            return _defaultWidth;
        }

        internal override string CodeText(int code) => _text.TryGetValue(code, out string s) ? s : string.Empty;

        private int Cid(int code) => _cids.Count == 0 ? code : _cids.TryGetValue(code, out int cid) ? cid : 0;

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

        private void ReadEncodingCMap(PdfObject encoding)
        {
            string name = (encoding as PdfName)?.GetValue();
            if (name == "Identity-H" || name == "Identity-V")
            {
                _codespace.Add((2, 0, 0xFFFF));
                return;
            }
            if (!(encoding is PdfStream cmap)) throw new NotSupportedException("CMap " + name + " is not read.");
            ReadCMap(cmap.GetBytes(), (code, value, index) => _cids[code] = ((value as PdfNumber)?.IntValue() ?? 0) + index);
        }

        private void ReadToUnicode(byte[] cmap)
        {
            ReadCMap(cmap, (code, value, index) =>
            {
                byte[] b = (value as PdfString)?.GetValueBytes();
                if (b == null || b.Length < 2) return;
                // A range adds its offset to the last UTF-16 unit of the start value.
                b = (byte[])b.Clone();
                int last = ((b[b.Length - 2] << 8) | b[b.Length - 1]) + index;
                b[b.Length - 2] = (byte)(last >> 8);
                b[b.Length - 1] = (byte)last;
                _text[(int)code] = Encoding.BigEndianUnicode.GetString(b);
            });
        }

        /// <summary>
        /// Reads codespace ranges into the codespace and hands each mapped code of the char and range sections to the
        /// action with its value and its offset in the range.
        /// </summary>
        private void ReadCMap(byte[] bytes, Action<long, PdfObject, int> map)
        {
            var tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(bytes)));
            var parser = new Pdf.Canvas.Parser.Util.PdfCanvasParser(tokens, null);
            var operands = new List<PdfObject>();
            string section = null;
            bool ownCodespace = _composite && _codespace.Count == 0;
            while (parser.Parse(operands).Count > 0)
            {
                string op = operands[operands.Count - 1].ToString();
                if (op.StartsWith("begin", StringComparison.Ordinal)) section = op.Substring(5);
                // The parser stops at each keyword, so a section's entries arrive as the operands of its end keyword.
                if (section == null || op != "end" + section) continue;
                int step = section.EndsWith("range", StringComparison.Ordinal) ? 3 : 2;
                for (int i = 0; i + step <= operands.Count - 1; i += step)
                {
                    byte[] lo = (operands[i] as PdfString)?.GetValueBytes();
                    if (lo == null) continue;
                    long low = Number(lo), high = step == 3 ? Number((operands[i + 1] as PdfString)?.GetValueBytes() ?? lo) : low;
                    PdfObject value = operands[i + step - 1];
                    if (section == "codespacerange")
                    {
                        if (ownCodespace) _codespace.Add((lo.Length, low, high));
                        continue;
                    }
                    for (long code = low; code <= high && code - low < 0x10000; code++)
                        map(code, value is PdfArray each ? (code - low < each.Size() ? each.Get((int)(code - low)) : null) : value, value is PdfArray ? 0 : (int)(code - low));
                }
                section = null;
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

        private static long Number(byte[] bytes) => bytes.Aggregate(0L, (v, b) => (v << 8) | b);
    }
}
