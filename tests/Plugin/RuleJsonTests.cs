/*
 * These tests check three serialization paths. Saving a rule collection to JSON and loading it
 * back must reproduce the same JSON for every primitive kind. The engine must accept the
 * document-spec JSON built from one of those overlays, with and without flattening. A stamp
 * position holding NaN must survive the file round trip. RuleWithEveryPrimitive supplies the rule
 * for the first two tests and returns a new object on each call, so the engine test can rename its
 * overlay without affecting anything else.
 */
using System.IO;
using System.Linq;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Services;
using PdfGraphicLayers.Tests.PdfTool;
using Xunit;
using MarkerNotFoundAction = PdfTool.MarkerNotFoundAction;
using MarkerOccurrence = PdfTool.MarkerOccurrence;
using PageCorner = PdfTool.PageCorner;
using PdfApplyEngine = PdfTool.PdfApplyEngine;
using PlacementMode = PdfTool.PlacementMode;

namespace PdfGraphicLayers.Tests.Plugin
{
    public class RuleJsonTests
    {
        /// <summary>
        /// Base64 payload for the image primitive; the tests only carry it through serialization
        /// and never inspect its content.
        /// </summary>
        private const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// Fills nearly every optional field: a nested not-found fallback, one override with values
        /// and one with an empty array, and seven primitives in the fixed order text, rect,
        /// ellipse, line, polyline, image, barcode, which the first test's expected list relies on.
        /// </summary>
        private static RuleSpec RuleWithEveryPrimitive()
        {
            var barcode = new BarcodePrimitiveSpec { Kind = BarcodeKind.code128, Value = "No {Code}", Rect = new double[] { 0, 60, 120, 30 } };
            // These two values are read back and asserted after loading in the first test.
            barcode.EcLevel = "H";
            barcode.ShowText = false;
            return new RuleSpec
            {
                Name = "Штамп", Group = "a/b", IsEnabled = true, Injectable = true, DataSource = RuleDataSource.signature,
                FilterString = "type: doc;", SigningRoles = "Автор;Согласующий", Subject = "ivanov",
                Overlay = new OverlaySpec
                {
                    Pages = "1-2,last",
                    Placement = new PlacementSpec
                    {
                        Mode = PlacementMode.textAnchor, Corner = PageCorner.topRight, Offset = new[] { 5.0, 6 }, Text = "@@SIGN@@",
                        Occurrence = MarkerOccurrence.all, FromPrevious = new[] { 0.0, 40 }, WrapAfter = 3, FromPreviousWrap = new[] { 100.0, 0 },
                        NotFound = new NotFoundFallbackSpec { Action = MarkerNotFoundAction.drawInPageCorner, Corner = PageCorner.bottomLeft, Offset = new[] { 1.0, 2 }, Rotate = 90, WrapAfter = 2 },
                        Overrides = { ["QQA=#1"] = new[] { 10.0, 20 }, ["QQA=#2"] = new double[0] }
                    },
                    Primitives =
                    {
                        new TextPrimitiveSpec { Value = "{$DisplayName} %pdftool_page_number%", Position = new[] { 2.0, 3 }, Font = "Roboto-Bold", FontSize = 9, Color = "#FF112233", HideOnEmptyValue = true },
                        new RectPrimitiveSpec { Rect = new double[] { 0, 0, 120, 40 }, Fill = "#80FF0000", StrokeWidth = 2 },
                        new EllipsePrimitiveSpec { Rect = new double[] { 10, 10, 20, 20 }, Stroke = string.Empty, Fill = "#FF00FF00" },
                        new LinePrimitiveSpec { From = new[] { 0.0, 45 }, To = new[] { 120.0, 45 } },
                        new PolylinePrimitiveSpec { PointsText = "0,0,10,5,20,0" },
                        new ImagePrimitiveSpec { Rect = new double[] { 90, 5, 20, 20 }, Base64 = Png1x1 },
                        barcode
                    }
                }
            };
        }

        [Fact]
        public void RuleCollectionRoundTripsEveryPrimitiveKind()
        {
            var json = RuleCollectionJson.Instance.SaveToJson(new RuleCollectionSpec { Rules = { RuleWithEveryPrimitive() } });

            var read = RuleCollectionJson.Instance.LoadFromJson(json);

            // A second save that matches the first shows loading kept everything the writer emits,
            // without spelling out the whole expected JSON.
            Assert.Equal(json, RuleCollectionJson.Instance.SaveToJson(read));
            var primitives = Assert.Single(read.Rules).Overlay.Primitives;
            // Maps each class name to a short name, e.g. TextPrimitiveSpec becomes "text", so the
            // check confirms each primitive came back as its own concrete type and in its original
            // order.
            Assert.Equal(new[] { "text", "rect", "ellipse", "line", "polyline", "image", "barcode" }, primitives.Select(x => x.GetType().Name.Replace("PrimitiveSpec", string.Empty).ToLowerInvariant()));
            var barcode = (BarcodePrimitiveSpec)primitives[6];
            Assert.Equal(("H", false), (barcode.EcLevel, barcode.ShowText));
            // The engine's names: camelCase, enums by name, override keys (instance names) as they are.
            Assert.Contains("\"mode\":\"textAnchor\"", json);
            Assert.Contains("\"type\":\"barcode\",\"kind\":\"code128\"", json);
            // Whole numbers are written with a decimal point, so the override value 20 appears as
            // 20.0.
            Assert.Contains("\"QQA=#1\":[10.0,20.0]", json);
            // Offset is written only as the array field, never split into a separate offsetX
            // field.
            Assert.DoesNotContain("offsetX", json);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EngineReadsTheDocumentSpecJson(bool flatten)
        {
            var overlay = RuleWithEveryPrimitive().Overlay;
            // Gives the overlay a known name so the engine's overlay listing has a value to
            // compare against.
            overlay.Name = "QQA=";
            var spec = new DocumentSpec();
            spec.Overlays.Add(overlay);
            var json = RuleCollectionJson.Instance.SaveDocumentSpecToJson(spec);
            using (var input = new MemoryStream(EngineTestPdf.Make(("", 0), ("", 90))))
            using (var output = new MemoryStream())
            {
                // The same assertion runs once with flattening off and once with it on.
                PdfApplyEngine.ApplyJson(input, output, json, flatten);

                // Rewinds the output so reading the overlay names starts at the beginning of the
                // written PDF.
                output.Position = 0;
                Assert.Equal(new[] { "QQA=" }, PdfApplyEngine.GetOverlayNames(output));
            }
        }

        [Fact]
        public void StampPositionFileKeepsNaN()
        {
            var stream = Tools.GetStreamFromStampData(new StampPosition { X = double.NaN, Y = 12.5 });
            // Rewinds so the deserializer reads the stamp data from the start of the stream.
            stream.Position = 0;

            var read = StampPositionSerializer.DeserializeFromStream(stream);

            // IsNaN is used here because NaN never compares equal to itself with ==.
            Assert.True(double.IsNaN(read.X));
            Assert.Equal(12.5, read.Y);
        }
    }
}
