/*
 * Checks FontRegistry. Every listed face must yield TrueType bytes, and requested names must
 * resolve regardless of case, surrounding spaces and aliases. Blank names fall back to the default
 * face, and unknown names fail with a message that lists the accepted spellings.
 */
using System;
using PdfTool;
using Xunit;

namespace PdfGraphicLayers.Tests.PdfTool
{
    public class FontRegistryTests
    {
        [Fact]
        public void EveryListedFaceIsEmbedded()
        {
            foreach (string name in FontRegistry.FontNames)
            {
                byte[] bytes = FontRegistry.GetFontBytes(name);
                // A TrueType file starts with version 1.0.
                Assert.Equal(new byte[] { 0, 1, 0, 0 }, bytes[..4]);
            }
        }

        [Theory]
        [InlineData("helvetica-BOLD", "LiberationSans-Bold")]
        [InlineData(" courier ", "LiberationMono-Regular")]
        [InlineData("roboto-thin", "Roboto-Thin")]
        [InlineData("  ", FontRegistry.DefaultFont)]
        public void ResolvesAliasesCaseAndBlankNames(string requested, string face)
        {
            Assert.True(FontRegistry.IsKnown(requested));
            // Equal bytes show that the request resolved to that very face.
            Assert.Equal(FontRegistry.GetFontBytes(face), FontRegistry.GetFontBytes(requested));
        }

        [Fact]
        public void RejectsUnknownNameListingEverySpelling()
        {
            Assert.False(FontRegistry.IsKnown("Arial"));
            var error = Assert.Throws<FormatException>(() => FontRegistry.GetFontBytes("Arial"));
            // The message starts with the rejected name, then lists both face names and standard
            // aliases.
            Assert.StartsWith("Font 'Arial' is not supported.", error.Message);
            Assert.Contains("LiberationMono-BoldItalic", error.Message);
            Assert.Contains("Times-Roman", error.Message);
        }
    }
}
