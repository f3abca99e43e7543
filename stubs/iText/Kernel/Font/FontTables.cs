// Stand-in for iText 7's font encodings and standard-font metrics: the standard encodings, glyph names and the standard fonts' widths.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace iText.Kernel.Font
{
    /// <summary>
    /// Holds the tables for simple fonts. Decode maps a code of a standard encoding to its
    /// character. ByName maps a glyph name through the WinAnsiEncoding names gathered in
    /// NameToChar, or through the uni, u and afii forms. StandardWidth finds a standard face's
    /// width by turning a character back into its WinAnsiEncoding code and indexing that face's
    /// list from code 32.
    /// </summary>
    internal static class FontTables
    {
        // Glyph names of WinAnsiEncoding from code 32 on, "-" where the code is unused.
        private const string WinAnsiNames =
            "space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen "
            + "period slash zero one two three four five six seven eight nine colon semicolon less equal greater question at "
            + "A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore grave "
            + "a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright asciitilde - "
            + "Euro - quotesinglbase florin quotedblbase ellipsis dagger daggerdbl circumflex perthousand Scaron guilsinglleft OE - "
            + "Zcaron - - quoteleft quoteright quotedblleft quotedblright bullet endash emdash tilde trademark scaron guilsinglright "
            + "oe - zcaron Ydieresis space exclamdown cent sterling currency yen brokenbar section dieresis copyright ordfeminine "
            + "guillemotleft logicalnot hyphen registered macron degree plusminus twosuperior threesuperior acute mu paragraph "
            + "periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf threequarters questiondown Agrave "
            + "Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex "
            + "Idieresis Eth Ntilde Ograve Oacute Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis "
            + "Yacute Thorn germandbls agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex "
            + "edieresis igrave iacute icircumflex idieresis eth ntilde ograve oacute ocircumflex otilde odieresis divide oslash "
            + "ugrave uacute ucircumflex udieresis yacute thorn ydieresis";

        // WinAnsiEncoding's codes 0x80 to 0x9F; the rest of it is Latin-1.
        private const string WinAnsiHigh = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0"
            + "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

        private const string MacRomanHigh = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»… ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

        // Helvetica's advance widths for WinAnsiEncoding from code 32 on, in thousandths of the size.
        private const string HelveticaWidths = "278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 278 278 584 584 584 556 1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 667 778 722 667 611 722 667 944 667 667 611 278 278 278 469 556 333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556 556 556 333 500 278 556 500 722 500 500 500 334 260 334 584 750 556 0 222 556 333 1000 556 556 333 1000 667 333 1000 0 611 0 0 222 222 333 333 350 556 1000 333 1000 500 333 944 0 500 667 278 333 556 556 556 556 260 556 333 737 370 556 584 333 737 552 400 549 333 333 333 576 537 333 333 333 365 556 834 834 834 611 667 667 667 667 667 667 1000 722 667 667 667 667 278 278 278 278 722 722 778 778 778 778 778 584 778 722 722 722 722 667 667 611 556 556 556 556 556 556 889 500 556 556 556 556 278 278 278 278 556 556 556 556 556 556 556 549 611 556 556 556 556 500 556 500";

        // Cyrillic letters in the order of their afii glyph names: afii10017 to afii10049, and afii10065 on for lower case.
        private const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";

        private static readonly string[] WinAnsiNameList = WinAnsiNames.Split(' ');

        private static readonly Dictionary<string, char> NameToChar = BuildNames();

        /// <summary>
        /// Courier, Symbol and ZapfDingbats also fall back to these widths in StandardWidth,
        /// whereas iText reads each standard font's own AFM metrics, where every Courier glyph is
        /// 600 wide.
        /// </summary>
        private static readonly int[] Helvetica = Widths(HelveticaWidths);

        // Other standard faces' widths in the same order, from the metric-compatible URW base-35 AFM files.
        private static readonly Dictionary<string, int[]> Standard = new Dictionary<string, int[]>
        {
            ["Times-Roman"] = Widths("250 333 408 500 500 833 778 180 333 333 500 564 250 333 250 278 500 500 500 500 500 500 500 500 500 500 278 278 564 564 564 444 921 722 667 667 722 611 556 722 722 333 389 722 611 889 722 722 556 722 667 556 611 722 722 944 722 722 611 333 278 333 469 500 333 444 500 444 500 444 333 500 500 278 278 500 278 778 500 500 500 500 333 389 278 500 500 722 500 500 444 480 200 480 541 0 500 0 333 500 444 1000 500 500 333 1000 556 333 889 0 611 0 0 333 333 444 444 350 500 1000 333 980 389 333 722 0 444 722 250 333 500 500 500 500 200 500 333 760 276 500 564 333 760 333 400 564 300 300 333 500 453 250 333 300 310 500 750 750 750 444 722 722 722 722 722 722 889 667 611 611 611 611 333 333 333 333 722 722 722 722 722 722 722 564 722 722 722 722 722 722 556 500 444 444 444 444 444 444 667 444 444 444 444 444 278 278 278 278 500 500 500 500 500 500 500 564 500 500 500 500 500 500 500 500"),
            ["Times-Bold"] = Widths("250 333 555 500 500 1000 833 278 333 333 500 570 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 570 570 570 500 930 722 667 722 722 667 611 778 778 389 500 778 667 944 722 778 611 778 722 556 667 722 722 1000 722 722 667 333 278 333 581 500 333 500 556 444 556 444 333 500 556 278 333 556 278 833 556 500 556 556 444 389 333 556 500 722 500 500 444 394 220 394 520 0 500 0 333 500 500 1000 500 500 333 1000 556 333 1000 0 667 0 0 333 333 500 500 350 500 1000 333 1000 389 333 722 0 444 722 250 333 500 500 500 500 220 500 333 747 300 500 570 333 747 333 400 570 300 300 333 556 540 250 333 300 330 500 750 750 750 500 722 722 722 722 722 722 1000 722 667 667 667 667 389 389 389 389 722 722 778 778 778 778 778 570 778 722 722 722 722 722 611 556 500 500 500 500 500 500 722 444 444 444 444 444 278 278 278 278 500 556 500 500 500 500 500 570 500 556 556 556 556 500 556 500"),
            ["Times-Italic"] = Widths("250 333 420 500 500 833 778 214 333 333 500 675 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 675 675 675 500 920 611 611 667 722 611 611 722 722 333 444 667 556 833 667 722 611 722 611 500 556 722 611 833 611 556 556 389 278 389 422 500 333 500 500 444 500 444 278 500 500 278 278 444 278 722 500 500 500 500 389 389 278 500 444 667 444 444 389 400 275 400 541 0 500 0 333 500 556 889 500 500 333 1000 500 333 944 0 556 0 0 333 333 556 556 350 500 889 333 980 389 333 667 0 389 556 250 389 500 500 500 500 275 500 333 760 276 500 675 333 760 333 400 675 300 300 333 500 523 250 333 300 310 500 750 750 750 500 611 611 611 611 611 611 889 667 611 611 611 611 333 333 333 333 722 667 722 722 722 722 722 675 722 722 722 722 722 556 611 500 500 500 500 500 500 500 667 444 444 444 444 444 278 278 278 278 500 500 500 500 500 500 500 675 500 500 500 500 500 444 500 444"),
            ["Times-BoldItalic"] = Widths("250 389 555 500 500 833 778 278 333 333 500 570 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 570 570 570 500 832 667 667 667 722 667 667 722 778 389 500 667 611 889 722 722 611 722 667 556 611 722 667 889 667 611 611 333 278 333 570 500 333 500 500 444 500 444 333 500 556 278 278 500 278 778 556 500 500 500 389 389 278 556 444 667 500 444 389 348 220 348 570 0 500 0 333 500 500 1000 500 500 333 1000 556 333 944 0 611 0 0 333 333 500 500 350 500 1000 333 1000 389 333 722 0 389 611 250 389 500 500 500 500 220 500 333 747 266 500 606 333 747 333 400 570 300 300 333 576 500 250 333 300 300 500 750 750 750 500 667 667 667 667 667 667 944 667 667 667 667 667 389 389 389 389 722 722 722 722 722 722 722 570 722 722 722 722 722 611 611 500 500 500 500 500 500 500 722 444 444 444 444 444 278 278 278 278 500 556 500 500 500 500 500 570 500 556 556 556 556 444 500 444"),
            ["Helvetica-Bold"] = Widths("278 333 474 556 556 889 722 238 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 333 333 584 584 584 611 975 722 722 722 722 667 611 778 722 278 556 722 611 833 722 778 667 778 722 667 611 722 667 944 667 667 611 333 278 333 584 556 333 556 611 556 611 556 333 611 611 278 278 556 278 889 611 611 611 611 389 556 333 611 556 778 556 556 500 389 280 389 584 0 556 0 278 556 500 1000 556 556 333 1000 667 333 1000 0 611 0 0 278 278 500 500 350 556 1000 333 1000 556 333 944 0 500 667 278 333 556 556 556 556 280 556 333 737 370 556 584 333 737 333 400 584 333 333 333 611 556 278 333 333 365 556 834 834 834 611 722 722 722 722 722 722 1000 722 667 667 667 667 278 278 278 278 722 722 778 778 778 778 778 584 778 722 722 722 722 667 667 611 556 556 556 556 556 556 889 556 556 556 556 556 278 278 278 278 611 611 611 611 611 611 611 584 611 611 611 611 611 556 611 556"),
        };

        /// <summary>The character of a code in StandardEncoding, WinAnsiEncoding or MacRomanEncoding; 0 if unused.</summary>
        public static char Decode(string encoding, int code)
        {
            if (encoding == "MacRomanEncoding")
                return code < 0x80 ? (char)code : MacRomanHigh[code - 0x80];
            if (encoding == "WinAnsiEncoding")
                return code >= 0x80 && code < 0xA0 ? WinAnsiHigh[code - 0x80] : (char)code;
            // StandardEncoding's ASCII part differs in the two single quotes; its rarer codes above it are not kept here.
            return code == 0x27 ? '\u2019' : code == 0x60 ? '\u2018' : code < 0x7F ? (char)code : '\0';
        }

        /// <summary>The character a glyph name stands for: a known name, uniXXXX, uXXXX or an afii Cyrillic name; 0 if unknown.</summary>
        public static char ByName(string name)
        {
            // Only WinAnsiEncoding's glyph names are known by name here, whereas iText looks names
            // up in the full Adobe Glyph List.
            if (NameToChar.TryGetValue(name, out char c)) return c;
            if ((name.StartsWith("uni") && name.Length == 7 || name.StartsWith("u") && name.Length == 5)
                && int.TryParse(name.Substring(name.Length - 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                return (char)u;
            if (name.StartsWith("afii") && int.TryParse(name.Substring(4), out int afii))
            {
                if (afii >= 10017 && afii <= 10049) return Cyrillic[afii - 10017];
                if (afii >= 10065 && afii <= 10097) return char.ToLowerInvariant(Cyrillic[afii - 10065]);
            }
            return '\0';
        }

        /// <summary>A standard font's width of a character (Helvetica's for a face not listed), or of a space when it has none.</summary>
        public static int StandardWidth(string baseFont, char c)
        {
            // The oblique Helvetica faces have the upright ones' widths.
            if (!Standard.TryGetValue(baseFont.Replace("Oblique", string.Empty), out int[] widths)) widths = Helvetica;
            int high = WinAnsiHigh.IndexOf(c);
            int code = c >= 0x80 && c < 0xA0 ? -1 : c < 0x100 ? c : high < 0 ? -1 : high + 0x80;
            return code >= 32 && code < 256 && widths[code - 32] > 0 ? widths[code - 32] : widths[0];
        }

        private static int[] Widths(string list) => list.Split(' ').Select(int.Parse).ToArray();

        private static Dictionary<string, char> BuildNames()
        {
            var names = new Dictionary<string, char>();
            for (int i = WinAnsiNameList.Length - 1; i >= 0; i--)
                if (WinAnsiNameList[i] != "-") names[WinAnsiNameList[i]] = Decode("WinAnsiEncoding", i + 32);
            return names;
        }
    }
}
