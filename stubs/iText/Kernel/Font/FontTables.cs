// Stand-in for iText 7's font encodings and standard-font metrics: the standard encodings, glyph names and Helvetica widths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace iText.Kernel.Font
{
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

        private static readonly int[] Helvetica = HelveticaWidths.Split(' ').Select(int.Parse).ToArray();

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

        /// <summary>Helvetica's width of a character, or of a space when it has none.</summary>
        public static int HelveticaWidth(char c)
        {
            int code = c >= 0x80 && c < 0xA0 ? -1 : c < 0x100 ? c : WinAnsiHigh.IndexOf(c) + 0x80;
            return code >= 32 && code < 256 && Helvetica[code - 32] > 0 ? Helvetica[code - 32] : Helvetica[0];
        }

        private static Dictionary<string, char> BuildNames()
        {
            var names = new Dictionary<string, char>();
            for (int i = WinAnsiNameList.Length - 1; i >= 0; i--)
                if (WinAnsiNameList[i] != "-") names[WinAnsiNameList[i]] = Decode("WinAnsiEncoding", i + 32);
            return names;
        }
    }
}
