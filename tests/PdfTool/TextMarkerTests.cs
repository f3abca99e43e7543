/*
 * Checks marker search and hiding at the glyph level with iText. TextAnchorSearcher.Find returns
 * one rectangle per occurrence of a marker, built from font widths and the text state operators.
 * TextMarkerHider.Hide takes those rectangles, switches the matching glyphs to invisible render
 * mode in the page content, and returns the rectangles it could not handle. Glyphs reads the page
 * back through a canvas processor, so tests can compare each glyph's text, render mode and
 * baseline start before and after hiding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.IO.Font;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using PdfTool;
using Xunit;

namespace PdfGraphicLayers.Tests.PdfTool
{
    /// <summary>
    /// Markers found by TextAnchorSearcher and hidden by TextMarkerHider on pages of EngineTestPdf (Helvetica /F1,
    /// form /Fm1 drawing "@@FORM@@" at 100, 500).
    /// </summary>
    public class TextMarkerTests
    {
        // Helvetica at 12 pt: the box runs from the descent (-207) to the ascent (718).
        private const float Bottom = 700 - 2.484f, Height = 11.1f;

        /// <summary>
        /// Widths scale by 12/1000: "Sign: " gives 30.684, so x = 130.684, and "{{M}}" gives
        /// 26.028. The -500 inside the TJ array adds 6, and the spacing of 2 over four gaps adds 8.
        /// </summary>
        [Theory]
        // "Sign: " is 2557 units wide, "{{M}}" 2169.
        [InlineData("BT /F1 12 Tf 100 700 Td (Sign: {{M}}) Tj ET", "{{M}}", 130.684, Bottom, 26.028)]
        [InlineData("BT /F1 12 Tf 100 700 Td [(Sign: {{) -500 (M}})] TJ ET", "{{M}}", 130.684, Bottom, 32.028)]
        [InlineData("BT /F1 12 Tf 14 TL 100 714 Td ({{M}}) ' ET", "{{M}}", 100, Bottom, 26.028)]
        // The " operator's character spacing of 2 widens each gap after a glyph.
        [InlineData("BT /F1 12 Tf 14 TL 100 714 Td 0 2 ({{M}}) \" ET", "{{M}}", 100, Bottom, 34.028)]
        [InlineData("BT /F1 12 Tf 100 700 Td (Sign \\(M\\)) Tj ET", "(M)", 127.348, Bottom, 17.988)]
        // Times-Roman by its own standard widths: "Sign: " is 2362 units, "{{M}}" 2809.
        [InlineData("BT /F2 12 Tf 100 700 Td (Sign: {{M}}) Tj ET", "{{M}}", 128.344, Bottom, 33.708)]
        [InlineData("q 1 0 0 1 10 -100 cm /Fm1 Do Q", "@@FORM@@", 110, 400 - 2.484, 84.048)]
        public void FindsMarkerBox(string content, string marker, double x, double y, double width)
        {
            // Each page is one content stream; in the last case the cm translation moves the
            // form's marker from (100, 500) to (110, 400).
            PdfPage page = Open(EngineTestPdf.Make((content, 0))).GetPage(1);

            // Each case holds exactly one occurrence, so Find must return a single box.
            Rectangle box = Assert.Single(TextAnchorSearcher.Find(page, marker));

            Assert.Equal(x, box.GetX(), 2);
            Assert.Equal(y, box.GetY(), 2);
            Assert.Equal(width, box.GetWidth(), 2);
            Assert.Equal(Height, box.GetHeight(), 2);
        }

        [Theory]
        [InlineData("BT /F1 12 Tf 100 700 Td (Sign: {{M}} done) Tj ET")]
        [InlineData("BT /F1 12 Tf 100 700 Td [(Sign: {{) -500 (M}} done)] TJ ET")]
        [InlineData("BT /F1 12 Tf 14 TL 100 714 Td (Sign: {{M}} done) ' ET")]
        [InlineData("BT /F1 12 Tf 14 TL 100 714 Td 1 0.5 (Sign: {{M}} done) \" (after) Tj ET")]
        public void HidesExactlyTheMarkerGlyphs(string content)
        {
            PdfPage page = Open(EngineTestPdf.Make((content, 0))).GetPage(1);
            // Positions are read before hiding, so the comparison below proves that hiding changed
            // only render modes, not where any glyph sits.
            List<Glyph> before = Glyphs(page);

            IReadOnlyList<Rectangle> left = TextMarkerHider.Hide(page, TextAnchorSearcher.Find(page, "{{M}}"));

            // An empty result means every box was hidden.
            Assert.Empty(left);
            List<Glyph> after = Glyphs(page);
            Assert.Equal(before.Select(g => (g.Text, g.X, g.Y)), after.Select(g => (g.Text, g.X, g.Y)));
            // Invisible glyphs (render mode 3) show as '_', so the five glyphs of {{M}} become
            // five underscores while the rest stays visible.
            string shown = string.Concat(after.Select(g => g.Mode == 3 ? "_" : g.Text));
            Assert.Contains("Sign: _____ done", shown);
        }

        [Theory]
        // Text in a form XObject and text in a font the page lacks cannot be rewritten.
        [InlineData("/Fm1 Do", "@@FORM@@")]
        [InlineData("BT /F9 12 Tf 100 700 Td ({{M}}) Tj ET", "{{M}}")]
        public void ReturnsBoxesItCannotHideAndLeavesThePage(string content, string marker)
        {
            PdfPage page = Open(EngineTestPdf.Make((content, 0))).GetPage(1);
            // The content bytes are kept to prove the page is left byte for byte as it was.
            byte[] original = page.GetContentBytes();
            IReadOnlyList<Rectangle> boxes = TextAnchorSearcher.Find(page, marker);

            // When none can be hidden, the same boxes come back in the same order.
            Assert.Equal(boxes, TextMarkerHider.Hide(page, boxes));
            Assert.Equal(original, page.GetContentBytes());
        }

        [Fact]
        public void HidesWhatItCanAndReturnsTheRest()
        {
            // The marker appears twice, first in the page's own text and then through the form, so
            // boxes[0] can be hidden and boxes[1] cannot.
            PdfPage page = Open(EngineTestPdf.Make(("BT /F1 12 Tf 100 700 Td (@@FORM@@) Tj ET /Fm1 Do", 0))).GetPage(1);
            IReadOnlyList<Rectangle> boxes = TextAnchorSearcher.Find(page, "@@FORM@@");

            IReadOnlyList<Rectangle> left = TextMarkerHider.Hide(page, boxes);

            Assert.Equal(new[] { boxes[1] }, left);
            // The 'F' of the first marker turns invisible (mode 3), while the form's 'F' keeps
            // fill mode 0.
            Assert.Equal(new[] { 3, 0 }, Glyphs(page).Where(g => g.Text == "F").Select(g => g.Mode));
        }

        [Fact]
        public void FindsAndHidesMarkerInEmbeddedFont()
        {
            byte[] pdf;
            // With Identity-H encoding and a fully embedded font, the shown text is written as
            // two-byte glyph codes rather than single-byte character codes.
            PdfFont font = PdfFontFactory.CreateFont(FontRegistry.GetFontBytes("Roboto-Regular"), PdfEncodings.IDENTITY_H,
                PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            using (var output = new MemoryStream())
            {
                var doc = new PdfDocument(new PdfReader(new MemoryStream(EngineTestPdf.Make(("", 0)))), new PdfWriter(output));
                PdfPage blank = doc.GetPage(1);
                // The text goes into a new content stream after the page's existing one, drawn
                // with the page's own resources.
                new PdfCanvas(blank.NewContentStreamAfter(), blank.GetResources(), doc)
                    .BeginText().SetFontAndSize(font, 12).MoveText(100, 700).ShowText("Подпись: МЕТКА").EndText();
                // Closing writes the file, so the output bytes are only complete after this.
                doc.Close();
                pdf = output.ToArray();
            }
            PdfPage page = Open(pdf).GetPage(1);

            Rectangle box = Assert.Single(TextAnchorSearcher.Find(page, "МЕТКА"));
            // The file's widths are whole thousandths, so they differ from the font's own by a little.
            Assert.Equal(100 + font.GetWidth("Подпись: ", 12), box.GetX(), 1);
            Assert.Equal(font.GetWidth("МЕТКА", 12), box.GetWidth(), 1);

            Assert.Empty(TextMarkerHider.Hide(page, new[] { box }));
            // The prefix stays visible, and all five marker glyphs become invisible.
            Assert.Equal("Подпись: _____", string.Concat(Glyphs(page).Select(g => g.Mode == 3 ? "_" : g.Text)));
        }

        private static PdfDocument Open(byte[] pdf) => new PdfDocument(new PdfReader(new MemoryStream(pdf)));

        /// <summary>
        /// Mode is the text render mode, where 3 draws nothing; X and Y are the baseline start.
        /// </summary>
        private sealed record Glyph(string Text, int Mode, double X, double Y);

        /// <summary>
        /// Every glyph of the page in drawing order with its render mode and baseline start.
        /// </summary>
        private static List<Glyph> Glyphs(PdfPage page)
        {
            var listener = new GlyphListener();
            // The processor runs the page content, form XObjects included, and reports each text
            // chunk to the listener in drawing order.
            new PdfCanvasProcessor(listener).ProcessPageContent(page);
            return listener.Glyphs;
        }

        private sealed class GlyphListener : IEventListener
        {
            public readonly List<Glyph> Glyphs = new List<Glyph>();

            public void EventOccurred(IEventData data, EventType type)
            {
                foreach (TextRenderInfo g in ((TextRenderInfo)data).GetCharacterRenderInfos())
                {
                    Vector start = g.GetBaseline().GetStartPoint();
                    // Coordinates are rounded to three decimals so that tiny floating-point
                    // differences between two passes do not break equality.
                    Glyphs.Add(new Glyph(g.GetText(), g.GetTextRenderMode(), Math.Round(start.Get(0), 3), Math.Round(start.Get(1), 3)));
                }
            }

            public ICollection<EventType> GetSupportedEvents() => null!;
        }
    }
}
