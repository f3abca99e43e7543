/*
 * Checks PagesRangeParser. GetPages turns a page spec into ascending, distinct page numbers within
 * the page count, and ValidateSyntax rejects malformed text without knowing the count.
 */
using System;
using PdfTool;
using Xunit;

namespace PdfGraphicLayers.Tests.PdfTool
{
    public class PagesRangeParserTests
    {
        [Theory]
        [InlineData("all", 3, new[] { 1, 2, 3 })]
        [InlineData(" 1 ", 3, new[] { 1 })]
        [InlineData("3-1,2", 5, null)]
        [InlineData("2-last, 1", 4, new[] { 1, 2, 3, 4 })]
        [InlineData("last", 4, new[] { 4 })]
        [InlineData("2,9,3-12", 4, new[] { 2, 3, 4 })]
        public void PicksExistingPagesOnce(string pages, int count, int[] expected)
        {
            // A null expectation marks a spec that must throw, such as the descending range 3-1.
            if (expected == null)
            {
                Assert.Throws<FormatException>(() => PagesRangeParser.GetPages(pages, count));
                return;
            }
            // Pages past the count are dropped, so with 4 pages "2,9,3-12" keeps 2, 3 and 4.
            // Overlaps such as "2-last, 1" list each page once, in order.
            Assert.Equal(expected, PagesRangeParser.GetPages(pages, count));
        }

        [Theory]
        [InlineData("")]
        [InlineData("0")]
        [InlineData("1-")]
        [InlineData("a,2")]
        [InlineData("last-2")]
        public void ValidateSyntaxRejectsBadText(string pages)
        {
            var error = Assert.Throws<FormatException>(() => PagesRangeParser.ValidateSyntax(pages));
            Assert.False(string.IsNullOrEmpty(error.Message));
        }
    }
}
