// Stand-in for iText 7's text event data (iText.Kernel.Pdf.Canvas.Parser.Data): a shown string and its glyphs.
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Font;
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    public interface IEventData
    {
    }

    /// <summary>One shown string, or one glyph of it, with the text state it was shown in.</summary>
    public class TextRenderInfo : IEventData
    {
        private readonly PdfString _string;
        private readonly CanvasGraphicsState _gs;
        private readonly Matrix _textMatrix;
        private readonly List<(int Code, int Start, int Length)> _codes;

        internal TextRenderInfo(PdfString shown, CanvasGraphicsState gs, Matrix textMatrix)
        {
            _string = shown;
            _gs = gs;
            _textMatrix = textMatrix;
            _codes = gs.Font.Codes(shown.GetValueBytes()).ToList();
        }

        /// <summary>How far the text matrix moves after the string, in text space.</summary>
        internal float Advance => _codes.Sum(GlyphAdvance);

        public PdfString GetPdfString() => _string;

        public string GetText() => string.Concat(_codes.Select(c => _gs.Font.CodeText(c.Code)));

        public PdfFont GetFont() => _gs.Font;

        public int GetTextRenderMode() => _gs.RenderMode;

        /// <summary>One info per glyph, each with its own code bytes and place.</summary>
        public IList<TextRenderInfo> GetCharacterRenderInfos()
        {
            var result = new List<TextRenderInfo>();
            Matrix tm = _textMatrix;
            byte[] bytes = _string.GetValueBytes();
            foreach (var c in _codes)
            {
                result.Add(new TextRenderInfo(new PdfString(bytes.Skip(c.Start).Take(c.Length).ToArray()), _gs, tm));
                tm = new Matrix(GlyphAdvance(c), 0).Multiply(tm);
            }
            return result;
        }

        public LineSegment GetBaseline() => LineAt(_gs.Rise);

        public LineSegment GetAscentLine() => LineAt(_gs.Rise + (float)(_gs.Font.AscentUnits / 1000 * _gs.FontSize));

        public LineSegment GetDescentLine() => LineAt(_gs.Rise + (float)(_gs.Font.DescentUnits / 1000 * _gs.FontSize));

        /// <summary>A line over the glyphs' own widths, leaving out the spacing after the last one, in user space.</summary>
        private LineSegment LineAt(float y)
        {
            float width = Advance;
            if (_codes.Count > 0) width -= (_gs.CharSpacing + WordSpacing(_codes[_codes.Count - 1])) * _gs.HorizontalScaling;
            return new LineSegment(new Vector(0, y, 1), new Vector(width, y, 1)).TransformBy(_textMatrix.Multiply(_gs.Ctm));
        }

        private float GlyphAdvance((int Code, int Start, int Length) c)
        {
            return ((float)(_gs.Font.CodeWidth(c.Code) / 1000 * _gs.FontSize) + _gs.CharSpacing + WordSpacing(c)) * _gs.HorizontalScaling;
        }

        // Word spacing applies to the single-byte code 32 only.
        private float WordSpacing((int Code, int Start, int Length) c) => c.Code == 32 && c.Length == 1 ? _gs.WordSpacing : 0;
    }
}
