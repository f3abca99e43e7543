using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PdfTool;

/// <summary>
/// Finds a marker text on a page, form XObjects included, and returns the box of each occurrence in drawing order.
/// </summary>
internal static class TextAnchorSearcher
{
    public static IReadOnlyList<Rectangle> Find(PdfPage page, string marker)
    {
        // An empty marker would match everywhere, so it matches nowhere.
        if (string.IsNullOrEmpty(marker))
            return Array.Empty<Rectangle>();
        var glyphs = new GlyphCollector();
        new FontTolerantCanvasProcessor(glyphs, PdfFontFactory.CreateFont()).ProcessPageContent(page);
        return glyphs.Find(marker);
    }

    /// <summary>
    /// The glyph's box in user space, from its descent line to its ascent line.
    /// </summary>
    public static Rectangle GetCharRect(TextRenderInfo info)
    {
        LineSegment ascent = info.GetAscentLine(), descent = info.GetDescentLine();
        Vector[] corners = { ascent.GetStartPoint(), ascent.GetEndPoint(), descent.GetStartPoint(), descent.GetEndPoint() };
        float left = corners.Min(p => p.Get(Vector.I1)), right = corners.Max(p => p.Get(Vector.I1));
        float bottom = corners.Min(p => p.Get(Vector.I2)), top = corners.Max(p => p.Get(Vector.I2));
        return new Rectangle(left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// A processor that draws text in a font it cannot read (missing from the resources or of a kind not read) with a
    /// stand-in, so one broken font does not stop the whole page.
    /// </summary>
    internal class FontTolerantCanvasProcessor : PdfCanvasProcessor
    {
        public FontTolerantCanvasProcessor(IEventListener listener, PdfFont missingFontStandIn)
            : base(listener)
        {
            MissingFontStandIn = missingFontStandIn;
        }

        /// <summary>
        /// Callers compare fonts with it by reference to tell text whose codes were only guessed.
        /// </summary>
        public PdfFont MissingFontStandIn { get; }

        protected override PdfFont GetFont(PdfDictionary fontDict)
        {
            try
            {
                return base.GetFont(fontDict);
            }
            catch (Exception)
            {
                return MissingFontStandIn;
            }
        }
    }

    /// <summary>
    /// The page's text in drawing order with each character's box; a jump to another line breaks the text, so a
    /// marker is only found on one line.
    /// </summary>
    private sealed class GlyphCollector : IEventListener
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<Rectangle?> _boxes = new List<Rectangle?>();
        private Vector? _lastEnd;

        public void EventOccurred(IEventData data, EventType type)
        {
            foreach (TextRenderInfo glyph in ((TextRenderInfo)data).GetCharacterRenderInfos())
            {
                Rectangle box = GetCharRect(glyph);
                LineSegment baseline = glyph.GetBaseline();
                // A glyph further than a line height from where the last one ended starts a new line.
                if (_lastEnd != null
                    && baseline.GetStartPoint().Subtract(_lastEnd).Length() > Math.Max(box.GetHeight(), box.GetWidth()))
                {
                    Append('\n', null);
                }
                _lastEnd = baseline.GetEndPoint();
                foreach (char c in glyph.GetText())
                    Append(c, box);
            }
        }

        public ICollection<EventType> GetSupportedEvents() => new[] { EventType.RENDER_TEXT };

        public IReadOnlyList<Rectangle> Find(string marker)
        {
            string text = _text.ToString();
            var found = new List<Rectangle>();
            for (int at = text.IndexOf(marker, StringComparison.Ordinal); at >= 0;
                 at = text.IndexOf(marker, at + marker.Length, StringComparison.Ordinal))
            {
                found.Add(Rectangle.GetCommonRectangle(
                    _boxes.Skip(at).Take(marker.Length).OfType<Rectangle>().ToArray()));
            }
            return found;
        }

        private void Append(char c, Rectangle? box)
        {
            _text.Append(c);
            _boxes.Add(box);
        }
    }
}
