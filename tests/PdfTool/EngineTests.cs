/*
 * Checks the stamping engine from spec to finished page. Each test builds a small PDF with the
 * EngineTestPdf helpers and applies a JSON overlay spec, either through the example program or
 * through Apply. It then inspects the result three ways: by rendering pages to pixels, by reading
 * the overlay names kept in annotations or form XObjects, and by extracting page text. Most checks
 * run both unflattened, where each stamp is an annotation, and flattened, where it becomes a form
 * on the page with no /Annots left. Rendered coordinates are in points, with the origin at the
 * lower left of the page as the reader sees it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfTool;
using Xunit;
using static PdfGraphicLayers.Tests.PdfTool.EngineTestPdf;
using Sharp = PdfSharp.Pdf;

namespace PdfGraphicLayers.Tests.PdfTool
{
    // Tests that redirect Console share this collection, so they never run at the same time.
    [Collection("Console")]
    public class EngineTests
    {
        // "Stamp" as StampApplier names it: Base64 of its UTF-16 bytes.
        private const string Name = "UwB0AGEAbQBwAA==";
        /// <summary>
        /// The stamp in these tests is 60 by 30, so on a 595-wide page this placement puts its
        /// lower-left corner at x = 595 - 10 - 60 = 525 and y = 20, as the checks below expect.
        /// </summary>
        private const string BottomRight = "{\"mode\":\"corner\",\"corner\":\"bottomRight\",\"offset\":[10,20]}";
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAYAAACp8Z5+AAAAEUlEQVR42mNgOMHwHwWTLgAAtakccczuBykAAAAASUVORK5CYII=";
        // One blue pixel through a palette, whose colour table is an object of its own.
        private const string PalettePng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAMAAAAoyzS7AAAAA1BMVEUAAP+KeNJXAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExampleStampsEveryPageAndReadsTheNamesBack(bool flatten)
        {
            // Each run gets its own directory, and the finally block removes it even when an
            // assertion fails.
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "spec.json"), Spec(Name, "all", BottomRight, RedRect));
                // Both pages carry text at the same spot, so each page needs its own stamp
                // instance.
                File.WriteAllBytes(Path.Combine(dir, "in.pdf"), Make((Text("one", 100, 700), 0), (Text("two", 100, 700), 0)));
                string outPdf = Path.Combine(dir, "out.pdf");
                string[] apply = { "apply", Path.Combine(dir, "spec.json"), Path.Combine(dir, "in.pdf"), outPdf };
                // The same apply command runs with and without --flatten, and it must exit with 0
                // both ways.
                Assert.Equal(0, PdfToolExample.Program.Main(flatten ? apply.Append("--flatten").ToArray() : apply));

                var printed = new StringWriter();
                TextWriter console = Console.Out;
                // Console output goes to a StringWriter and is put back in finally, so a failing
                // names command cannot leave later tests writing into it.
                Console.SetOut(printed);
                try { Assert.Equal(0, PdfToolExample.Program.Main(new[] { "names", outPdf })); }
                finally { Console.SetOut(console); }
                // The names command prints each overlay once, without the page suffix that its
                // instances carry.
                Assert.Equal(Name, printed.ToString().Trim());

                byte[] pdf = File.ReadAllBytes(outPdf);
                for (int p = 1; p <= 2; p++)
                {
                    Sharp.PdfPage page = Open(pdf).Pages[p - 1];
                    // Flattened pages keep the instance name in a /PilotOverlay string on their
                    // form XObject; unflattened pages keep it in each annotation's /NM. Either
                    // way, page p carries exactly Name#p.
                    Assert.Equal(new[] { Name + "#" + p }, flatten
                        ? Objects(page.Resources, "/XObject").Select(f => f.Elements.GetString("/PilotOverlay"))
                        : AnnotationNames(pdf, p));
                    Assert.Equal(flatten, page.Elements.GetArray("/Annots") == null);
                    // Both pages must show the stamp at the same spot, whatever text they hold.
                    Assert.Equal((595 - 10 - 60, 20, 60, 30), Render(pdf, p).RedBox());
                }
                // The stream can be read again after the names were read.
                using var stream = new MemoryStream(pdf);
                Assert.Equal(PdfApplyEngine.GetOverlayNames(stream), PdfApplyEngine.GetOverlayNames(stream));
                // A file that wants its owner's password for changes is still read.
                Sharp.PdfDocument locked = Sharp.IO.PdfReader.Open(new MemoryStream(pdf), Sharp.IO.PdfDocumentOpenMode.Modify);
                locked.SecuritySettings.OwnerPassword = "owner";
                using var lockedPdf = new MemoryStream();
                locked.Save(lockedPdf, false);
                Assert.Equal(new[] { Name }, PdfApplyEngine.GetOverlayNames(new MemoryStream(lockedPdf.ToArray())));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("QQA=#3", true, "QQA=")]
        [InlineData("QQA=#3.1", true, "QQA=")]
        [InlineData("QQA=", false, "")]
        [InlineData("#3", true, "")]
        public void InstanceNamesLoseTheirPlacementSuffix(string instance, bool ok, string overlay)
        {
            // The placement suffix after '#' ("#3" or "#3.1") is cut off. Text without '#' is
            // rejected and yields an empty name, while a bare suffix succeeds with an empty
            // overlay name.
            Assert.Equal(ok, PdfApplyEngine.TryGetOverlayName(instance, out string name));
            Assert.Equal(overlay, name);
        }

        [Theory]
        [InlineData(0, 595, 842)]
        [InlineData(90, 842, 595)]
        [InlineData(180, 595, 842)]
        [InlineData(270, 842, 595)]
        public void CornerPlacementFollowsThePageAsTheReaderSeesIt(int rotate, int width, int height)
        {
            // A 60 by 30 red rect with the word drawn at [2,6] inside it, placed 10 from the left
            // and 20 from the top.
            string spec = Spec(Name, "1", "{\"mode\":\"corner\",\"corner\":\"topLeft\",\"offset\":[10,20]}",
                RedRect, "{\"type\":\"text\",\"value\":\"Up\",\"position\":[2,6],\"fontSize\":20}");
            foreach (bool flatten in new[] { false, true })
            {
                // Every rotation is rendered both ways; at 90 and 270 the viewed page is 842 wide
                // and 595 high.
                Picture page = Render(Apply(Make((string.Empty, rotate)), spec, flatten), 1);
                Assert.Equal((width, height), (page.Width, page.Height));
                // y = height - 20 - 30, which is 842 - 50 = 792 for an upright page and 595 - 50 =
                // 545 for a quarter-turned one.
                Assert.Equal((10, height - 20 - 30, 60, 30), page.RedBox());
                // The text reads upright: it lies in the lower-left quarter of the rect, not the upper-right.
                Assert.True(Dark(page, 10, height - 50, 30, 15) > 20);
                Assert.Equal(0, Dark(page, 40, height - 35, 30, 15));
            }
        }

        [Theory]
        [InlineData("skip")]
        [InlineData("drawInPageCorner")]
        public void TextAnchorHidesTheMarkerAndFallsBackWhereItIsMissing(string action)
        {
            // Page 1 holds the marker twice and page 2 lacks it. Page 3 draws only the form's own
            // text, a different string, so only page 1 has anchors.
            byte[] input = Make((Text("@@SIGN@@", 300, 400) + " " + Text("@@SIGN@@", 300, 200), 0), (Text("nothing", 100, 100), 0), ("/Fm1 Do", 0));
            string placement = "{\"mode\":\"textAnchor\",\"text\":\"@@SIGN@@\",\"occurrence\":\"all\",\"offset\":[0,30],"
                + "\"notFound\":{\"action\":\"" + action + "\",\"pages\":\"2\",\"corner\":\"topLeft\",\"offset\":[10,10],\"rotate\":90}}";
            byte[] pdf = Apply(input, Spec(Name, "all", placement, RedRect), false);

            Picture first = Render(pdf, 1);
            // Each stamp sits 30 above its marker's box, so (310, 435) and (310, 235) fall inside
            // the stamps over the markers at heights 400 and 200.
            Assert.True(first.IsRed(310, 435) && first.IsRed(310, 235));
            // Neither marker is drawn any more, though its text stays in the content.
            for (int x = 300; x < 360; x++)
                Assert.True(first.IsWhite(x, 404) && first.IsWhite(x, 204), "marker at " + x);
            // Two instances on one page are told apart by a sub-index: the first is #1 and the
            // second #1.1.
            Assert.Equal(new[] { Name + "#1", Name + "#1.1" }, AnnotationNames(pdf, 1));

            Picture second = Render(pdf, 2);
            if (action == "skip")
            {
                // With skip, a page without the marker gets no stamp at all.
                Assert.Null(second.RedBox());
            }
            else
            {
                // Turned a quarter: 30 wide and 60 high, 10 from the top-left corner.
                Assert.Equal((10, 842 - 10 - 60, 30, 60), second.RedBox());
                Assert.Equal(new[] { Name + "#2" }, AnnotationNames(pdf, 2));
            }
            // Page 3 is not among the fallback's pages.
            Assert.Null(Render(pdf, 3).RedBox());
        }

        [Fact]
        public void MarkerTextThatCannotBeHiddenIsPaintedOver()
        {
            // The marker is drawn by a form XObject, whose text the hider leaves alone.
            string spec = Spec(Name, "1", "{\"mode\":\"textAnchor\",\"text\":\"@@FORM@@\",\"occurrence\":\"first\",\"offset\":[0,40]}", RedRect);
            byte[] input = Make(("/Fm1 Do", 0));
            // Before stamping, the form's marker paints ink somewhere along y 504 between x 100
            // and 159, so the white check at the end proves it was covered.
            Assert.Contains(Enumerable.Range(100, 60), x => !Render(input, 1).IsWhite(x, 504));
            Picture page = Render(Apply(input, spec, true), 1);
            // The marker's box starts a little below its baseline, at 500.
            var (x, y, w, h) = page.RedBox()!.Value;
            Assert.Equal((100, 60, 30), (x, w, h));
            // The box bottom is 500 - 2.484 = 497.516, so with the offset of 40 the stamp starts
            // near 537.5; the range allows for rounding to pixels.
            Assert.InRange(y, 535, 540);
            Assert.All(Enumerable.Range(100, 60), x => Assert.True(page.IsWhite(x, 504)));
        }

        [Fact]
        public void EveryPrimitiveKindReachesThePage()
        {
            string[] primitives =
            {
                "{\"type\":\"text\",\"value\":\"Лист %pdftool_page_number%\",\"position\":[0,300],\"font\":\"times-bold\",\"fontSize\":14,\"color\":\"#800000FF\"}",
                "{\"type\":\"rect\",\"rect\":[0,0,40,20],\"stroke\":\"#FF000000\",\"strokeWidth\":2,\"fill\":\"#FFFF0000\"}",
                "{\"type\":\"ellipse\",\"rect\":[50,0,40,20],\"stroke\":\"\",\"fill\":\"#FF00C800\"}",
                "{\"type\":\"line\",\"from\":[0,30],\"to\":[90,30],\"stroke\":\"#FF000000\",\"strokeWidth\":1}",
                "{\"type\":\"polyline\",\"points\":[[0,40],[45,50],[90,40]],\"stroke\":\"#FF0000FF\",\"strokeWidth\":1}",
                "{\"type\":\"image\",\"rect\":[100,0,40,20],\"base64\":\"" + Png + "\"}",
                "{\"type\":\"image\",\"rect\":[150,0,40,20],\"base64\":\"" + PalettePng + "\"}",
                "{\"type\":\"barcode\",\"kind\":\"qr\",\"rect\":[0,60,100,100],\"value\":\"https://example.org/doc/42\",\"options\":{\"ecLevel\":\"H\"}}",
                "{\"type\":\"barcode\",\"kind\":\"code128\",\"rect\":[0,170,240,60],\"value\":\"DOC-42\",\"options\":{\"showText\":true}}",
            };
            // With bottomLeft and offset [100,100], every primitive's origin lands at page point
            // (100, 100), so the rect [0,0,40,20] covers x 100..140 and y 100..120.
            byte[] pdf = Apply(Make((string.Empty, 0)), Spec(Name, "1", "{\"mode\":\"corner\",\"corner\":\"bottomLeft\",\"offset\":[100,100]}", primitives), true);

            // Only flattened output is made here, so the stamp is the one page XObject marked with
            // /PilotOverlay.
            Sharp.PdfDictionary form = Objects(Open(pdf).Pages[0].Resources, "/XObject").Single(f => f.Elements.ContainsKey("/PilotOverlay"));
            var resources = form.Elements.GetDictionary("/Resources")!;
            // The text's face, and Roboto for the Code 128 digits; both embedded as Type0.
            var fonts = Objects(resources, "/Font").ToList();
            // Embedded font names carry a subset tag before '+', so only the part after it is
            // compared; times-bold resolves to the serif bold face.
            Assert.Equal(new[] { "LiberationSerif-Bold", "Roboto-Regular" }, fonts.Select(f => f.Elements.GetName("/BaseFont").Split('+')[1]).OrderBy(n => n));
            // Each font's descendant must point to a /FontFile2, the embedded TrueType program.
            Assert.All(fonts, font => Assert.NotNull(Deref(font.Elements.GetArray("/DescendantFonts")!.Elements[0])
                .Elements.GetDictionary("/FontDescriptor")!.Elements.GetReference("/FontFile2")));
            // Both PNG primitives become image XObjects, and nothing else sits in the form's
            // XObject resources.
            Assert.All(Objects(resources, "/XObject"), x => Assert.Equal("/Image", x.Elements.GetName("/Subtype")));
            // Every Flate stream is a whole zlib stream, ending in the Adler-32 of what it holds.
            foreach (var s in Open(pdf).Internals.GetAllObjects().OfType<Sharp.PdfDictionary>().Where(d => d.Elements.GetName("/Filter") == "/FlateDecode"))
                Assert.Equal(Adler32(s.Stream.UnfilteredValue), s.Stream.Value.TakeLast(4));

            string text = PageText(pdf, 1);
            // The page-number placeholder becomes 1, and the Code 128 human-readable line is real
            // text on the page.
            Assert.Contains("Лист 1", text);
            Assert.Contains("DOC-42", text);

            Picture page = Render(pdf, 1);
            Assert.True(page.IsRed(110, 110));
            // The ellipse fill #FF00C800 reads as alpha FF, then 00, C8 and 00, which gives
            // exactly (0, 200, 0) at the ellipse's centre (100 + 50 + 20, 100 + 10).
            Assert.Equal((0, 200, 0), page.At(170, 110));
            Assert.True(page.At(220, 110).G > 150 && page.At(220, 110).R < 60);
            // x 270 is the centre of the palette image's rect [150,0,40,20] after the shift of
            // 100.
            Assert.True(page.At(270, 110) is (< 60, < 60, > 200));
            // The decoded areas are the barcode rects moved by the corner offset: [0,60,100,100]
            // becomes (100,160) and [0,170,240,60] becomes (100,270).
            Assert.Equal("https://example.org/doc/42", Decode(page, 100, 160, 100, 100));
            Assert.Equal("DOC-42", Decode(page, 100, 270, 240, 60));
        }

        [Fact]
        public void PageRangesPickPagesAndNumberThem()
        {
            byte[] input = Make(Enumerable.Range(1, 4).Select(_ => (string.Empty, 0)).ToArray());
            byte[] pdf = Apply(input, Spec(Name, "2-3", BottomRight, "{\"type\":\"text\",\"value\":\"Стр. %pdftool_page_number%\",\"position\":[0,0]}"), false);
            // Pages outside 2-3 have no text at all, and the placeholder takes the page's own
            // number, not its position within the range.
            Assert.Equal(new[] { "", "Стр. 2", "Стр. 3", "" }, Enumerable.Range(1, 4).Select(p => PageText(pdf, p).Trim()));
        }

        [Fact]
        public void OverridesMoveOrDropAPlacement()
        {
            // TrimEnd removes the closing brace so the overrides can be added inside the same
            // placement object; instance #1 gets an explicit position and #2 an empty array.
            string placement = BottomRight.TrimEnd('}') + ",\"overrides\":{\"" + Name + "#1\":[100,200],\"" + Name + "#2\":[]}}";
            byte[] pdf = Apply(Make((string.Empty, 90), (string.Empty, 0), (string.Empty, 0)), Spec(Name, "all", placement, RedRect), true);
            // Page 1 is turned a quarter, yet the override puts the stamp at (100, 200) as given,
            // still 60 by 30.
            Assert.Equal((100, 200, 60, 30), Render(pdf, 1).RedBox());
            // An empty override removes the stamp from page 2.
            Assert.Null(Render(pdf, 2).RedBox());
            Assert.Equal((595 - 10 - 60, 20, 60, 30), Render(pdf, 3).RedBox());
            using var stream = new MemoryStream(pdf);
            // Only one name comes back, though two pages carry instances of it.
            Assert.Equal(new[] { Name }, PdfApplyEngine.GetOverlayNames(stream));
        }

        /// <summary>
        /// Adler-32 as zlib defines it: a starts at 1, both sums wrap at 65521, and the result is b
        /// then a, big-endian. For the single byte 1, a = 2 and b = 2, which gives {0, 2, 0, 2}.
        /// </summary>
        private static byte[] Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return new[] { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a };
        }

        /// <summary>
        /// Counts pixels in the w by h area at (x, y) whose red channel is below 100; white and red
        /// both have full red, so only dark ink counts.
        /// </summary>
        private static int Dark(Picture page, int x, int y, int w, int h) =>
            Enumerable.Range(x, w).Sum(i => Enumerable.Range(y, h).Count(j => page.At(i, j).R < 100));

        /// <summary>
        /// Reads /NM from each annotation of a 1-based page number; a page with no /Annots array
        /// throws.
        /// </summary>
        private static string[] AnnotationNames(byte[] pdf, int page) =>
            Open(pdf).Pages[page - 1].Elements.GetArray("/Annots")!.Elements.Select(a => Deref(a).Elements.GetString("/NM")).ToArray();

        /// <summary>
        /// The objects of one kind in a resource dictionary, such as its fonts.
        /// </summary>
        private static IEnumerable<Sharp.PdfDictionary> Objects(Sharp.PdfDictionary resources, string kind) =>
            resources.Elements.GetDictionary(kind)!.Elements.Values.Select(Deref);

        /// <summary>
        /// What ZXing reads from the part of the picture with its lower-left at (x, y).
        /// </summary>
        private static string Decode(Picture page, int x, int y, int w, int h)
        {
            // A margin of white around the code, as readers need.
            int pad = 10;
            // The copy is w + 2*pad by h + 2*pad pixels of RGB24, at three bytes each.
            var rgb = new byte[(w + 2 * pad) * (h + 2 * pad) * 3];
            for (int row = 0; row < h + 2 * pad; row++)
                for (int col = 0; col < w + 2 * pad; col++)
                {
                    // Picture rows count up from the bottom while bitmap rows count down, so row 0
                    // reads y + h + pad - 1; for the QR area (y 160, h 100) that is 269.
                    var c = page.At(x - pad + col, y + h + pad - 1 - row);
                    int i = 3 * (row * (w + 2 * pad) + col);
                    (rgb[i], rgb[i + 1], rgb[i + 2]) = ((byte)c.R, (byte)c.G, (byte)c.B);
                }
            var source = new ZXing.RGBLuminanceSource(rgb, w + 2 * pad, h + 2 * pad, ZXing.RGBLuminanceSource.BitmapFormat.RGB24);
            // An unreadable area returns fixed text instead of null, so a failing assertion shows
            // both values.
            return new ZXing.BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(source)?.Text ?? "(nothing read)";
        }
    }
}
