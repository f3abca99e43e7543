/*
 * Checks rules of the plugin's spec models and helpers. Text and array properties of primitive
 * specs fall back to defaults when input is short or malformed, and scalar setters replace arrays
 * only on a real change. StampStacking computes how repeated stamps step and wrap, and RuleGroups
 * compares group paths by trimmed segments.
 */
using PdfGraphicLayers.Models;
using Xunit;
using PageCorner = PdfTool.PageCorner;
using PlacementMode = PdfTool.PlacementMode;

namespace PdfGraphicLayers.Tests.Plugin
{
    public class ModelRuleTests
    {
        [Theory]
        [InlineData("0,0,10,5", "0,0,10,5")]
        [InlineData(" 1,,2.5 ", "1,2.5")]
        [InlineData("1,2,3", "0,0,100,0")]
        [InlineData("1,x", "0,0,100,0")]
        [InlineData(" ", "")]
        public void PointsTextTakesPairsOrLeavesThePoints(string text, string expected)
        {
            // PointsText is parsed as x,y pairs with empty entries skipped, so " 1,,2.5 " yields
            // one point. An odd count or a non-number leaves the default 0,0,100,0, and blank text
            // clears the points.
            Assert.Equal(expected, new PolylinePrimitiveSpec { PointsText = text }.PointsText);
        }

        [Fact]
        public void PointsTextSkipsShortVertices()
        {
            // The second vertex has only one coordinate, so it is left out of the text.
            var spec = new PolylinePrimitiveSpec { Points = new[] { new[] { 1.5, 2 }, new[] { 3.0 } } };

            Assert.Equal("1.5,2", spec.PointsText);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(false, false)]
        [InlineData("false", false)]
        [InlineData("nonsense", true)]
        public void ShowTextReadsBoolsAndText(object stored, bool expected)
        {
            // Options holds raw values: a missing entry counts as true, a bool or "false" text is
            // read as given, and unreadable text falls back to true.
            var spec = new BarcodePrimitiveSpec();
            if (stored != null)
            {
                spec.Options["showText"] = stored;
            }

            Assert.Equal(expected, spec.ShowText);
        }

        [Fact]
        public void EcLevelFallsBackToM()
        {
            var spec = new BarcodePrimitiveSpec();
            Assert.Equal("M", spec.EcLevel);

            // Setting null stores "M" in Options rather than removing the key.
            spec.EcLevel = null;

            Assert.Equal("M", spec.Options["ecLevel"]);
        }

        [Fact]
        public void ShortOrMissingArraysTakeTheSpecDefaults()
        {
            // Missing or short arrays are filled from defaults: the image's [1, 2] keeps its
            // values and gains width 100 and height 50, and the line's [5] gains y 0.
            Assert.Equal(new double[] { 0, 0, 160, 160 }, new BarcodePrimitiveSpec { Rect = null }.Rect);
            Assert.Equal(new double[] { 1, 2, 100, 50 }, new ImagePrimitiveSpec { Rect = new double[] { 1, 2 } }.Rect);
            Assert.Equal(new double[] { 5, 0 }, new LinePrimitiveSpec { To = new double[] { 5 } }.To);
            Assert.Equal(new double[] { 0, 0 }, new NotFoundFallbackSpec { Offset = null }.Offset);
            // With no To, X2 reads the default end x of 100.
            Assert.Equal(100, new LinePrimitiveSpec { To = null }.X2);
        }

        [Fact]
        public void ScalarEditsReplaceTheArrayOnlyOnChange()
        {
            var image = new ImagePrimitiveSpec();
            var rect = image.Rect;

            // W already equals 100, so the array is kept; writing 30 builds a new array and leaves
            // the old one at 100.
            image.W = 100;
            Assert.Same(rect, image.Rect);
            image.W = 30;

            Assert.Equal(new double[] { 0, 0, 30, 50 }, image.Rect);
            Assert.Equal(100, rect[2]);
        }

        [Theory]
        [InlineData(0, 3, 0, 0)]
        [InlineData(2, 3, 0, 80)]
        [InlineData(7, 3, 200, 40)]
        [InlineData(4, 0, 0, 160)]
        public void StackingStepsAndWraps(int index, int wrapAfter, double dx, double dy)
        {
            // Shift steps by the first vector and wraps with the second. Index 7 with wrapAfter 3
            // is 2 full columns and 1 step, so 2 × [100,0] + 1 × [0,40] = (200, 40). A wrapAfter
            // of 0 never wraps, so index 4 gives 4 × 40 = 160.
            Assert.Equal((dx, dy), StampStacking.Shift(index, wrapAfter, new[] { 0.0, 40 }, new[] { 100.0, 0 }));
        }

        [Theory]
        [InlineData(PlacementMode.textAnchor, 0, 80)]
        [InlineData(PlacementMode.corner, 10, 90)]
        public void StackingMovesTheStampAtItsIndex(PlacementMode mode, double x, double y)
        {
            var overlay = new OverlaySpec
            {
                Placement = new PlacementSpec
                {
                    Mode = mode, Offset = new[] { 10.0, 10 }, FromPrevious = new[] { 0.0, 40 },
                    NotFound = new NotFoundFallbackSpec { Offset = new[] { 1.0, 1 }, FromPrevious = new[] { 5.0, 0 } }
                }
            };

            // In corner mode, index 2 adds 2 × [0,40] to the offset [10,10], giving [10,90]. The
            // fallback adds 2 × [5,0] to [1,1], giving [11,1], whatever the main mode.
            StampStacking.Apply(overlay, 2);

            Assert.Equal(new[] { x, y }, overlay.Placement.Offset);
            Assert.Equal(new[] { 11.0, 1 }, overlay.Placement.NotFound.Offset);
        }

        [Theory]
        [InlineData(0, 0, StepDirection.none)]
        [InlineData(0, 5, StepDirection.down)]
        [InlineData(0, -5, StepDirection.up)]
        [InlineData(-1, 0, StepDirection.left)]
        [InlineData(1, 1, StepDirection.diagonal)]
        public void StackingStepDirection(double x, double y, StepDirection expected)
        {
            // Positive y counts as down, and a step along both axes is diagonal.
            Assert.Equal(expected, StampStacking.DirectionOf(new[] { x, y }));
        }

        [Theory]
        [InlineData(null, 5, 10)]
        [InlineData(PageCorner.topRight, -5, 10)]
        [InlineData(PageCorner.bottomRight, -5, -10)]
        public void StackingStepMirrorsFromTheCorner(PageCorner? corner, double x, double y)
        {
            // Steps from a right corner mirror x and steps from a bottom corner mirror y; no
            // corner leaves the step unchanged.
            Assert.Equal((x, y), StampStacking.ToScreenStep(new[] { 5.0, 10 }, corner));
        }

        [Theory]
        [InlineData(21, 0)]
        [InlineData(23, 1)]
        [InlineData(-2, 1)]
        [InlineData(12, 2)]
        [InlineData(5, 2)]
        public void PluralForms(int count, int expected)
        {
            // By these cases, 21 takes form 0, 23 and -2 take form 1, and 12 and 5 take form 2, so
            // a negative count is read like its magnitude and 12 stands apart from 2.
            Assert.Equal(expected, StampStacking.PluralForm(count));
        }

        [Theory]
        [InlineData(" a//b / ", "a/b", true)]
        [InlineData(null, "", true)]
        [InlineData("a", "A", false)]
        public void GroupPathsCompareByTrimmedSegments(string group, string other, bool equal)
        {
            // Segments are trimmed and empty ones dropped, and null equals the empty path, but
            // letter case still counts.
            Assert.Equal(equal, RuleGroups.AreEqual(group, other));
            // Normalize must give the same path when applied twice as when applied once.
            Assert.Equal(RuleGroups.Normalize(other), RuleGroups.Normalize(RuleGroups.Normalize(other)));
        }
    }
}
