/*
 * Resolves a requested font name to one of the bundled TrueType faces and returns that face's
 * bytes. Each public lookup goes through TryGetFontFile. It trims the name, treats null or blank
 * as the default face, maps base-14 aliases, then matches the whitelist case-insensitively to
 * recover the canonical spelling. GetFontBytes uses that spelling to find the embedded resource
 * and copies the stream into a new array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PdfTool;

// The font whitelist. Each font is embedded as an assembly resource under
// a shared Fonts folder. Anything unknown is rejected with the list of
// supported names rather than silently substituted.
public static class FontRegistry
{
    public const string DefaultFont = "Roboto-Regular";

    /// <summary>
    /// Order matters: the case-insensitive match returns the first hit, and the error message lists
    /// names in this order.
    /// </summary>
    private static readonly IReadOnlyList<string> FontFiles =
    [
        "Roboto-Regular", "Roboto-Medium", "Roboto-Bold", "Roboto-Thin",
        "Roboto-Italic", "Roboto-BoldItalic",
        "LiberationSans-Regular", "LiberationSans-Bold",
        "LiberationSans-Italic", "LiberationSans-BoldItalic",
        "LiberationSerif-Regular", "LiberationSerif-Bold",
        "LiberationSerif-Italic", "LiberationSerif-BoldItalic",
        "LiberationMono-Regular", "LiberationMono-Bold",
        "LiberationMono-Italic", "LiberationMono-BoldItalic",
    ];

    // PDF base-14 font names, accepted as shorthand for the metric-compatible
    // Liberation faces.
    private static readonly IReadOnlyDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Helvetica"] = "LiberationSans-Regular",
            ["Helvetica-Bold"] = "LiberationSans-Bold",
            ["Helvetica-Oblique"] = "LiberationSans-Italic",
            ["Helvetica-BoldOblique"] = "LiberationSans-BoldItalic",
            ["Times-Roman"] = "LiberationSerif-Regular",
            ["Times-Bold"] = "LiberationSerif-Bold",
            ["Times-Italic"] = "LiberationSerif-Italic",
            ["Times-BoldItalic"] = "LiberationSerif-BoldItalic",
            ["Courier"] = "LiberationMono-Regular",
            ["Courier-Bold"] = "LiberationMono-Bold",
            ["Courier-Oblique"] = "LiberationMono-Italic",
            ["Courier-BoldOblique"] = "LiberationMono-BoldItalic",
        };

    public static IReadOnlyList<string> FontNames => FontFiles;

    public static IReadOnlyDictionary<string, string> FontAliases => Aliases;

    /// <summary>
    /// A null or blank name counts as known, because it resolves to DefaultFont.
    /// </summary>
    public static bool IsKnown(string fontName) => TryGetFontFile(fontName, out _);

    public static byte[] GetFontBytes(string fontName)
    {
        // Unknown names raise FormatException, while a known name whose resource is absent raises
        // InvalidOperationException.
        if (!TryGetFontFile(fontName, out string file))
            throw new FormatException(UnknownFontMessage(fontName));
        Assembly asm = Assembly.GetExecutingAssembly();
        // Matching is by suffix, so any root namespace prefix is accepted. The comparison is
        // ordinal, so the resource file name must match the whitelist spelling exactly.
        string suffix = ".Fonts." + file + ".ttf";
        string resource = asm.GetManifestResourceNames()
            .FirstOrDefault(x => x.EndsWith(suffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "Font resource '" + file + ".ttf' is missing from the assembly.");
        using (Stream s = asm.GetManifestResourceStream(resource)!)
        using (var m = new MemoryStream())
        {
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    public static string UnknownFontMessage(string fontName) =>
        "Font '" + fontName + "' is not supported. Supported fonts: "
        + string.Join(", ", FontFiles)
        + "; also accepted: " + string.Join(", ", Aliases.Keys) + ".";

    // Maps a requested name (or alias) to the canonical bundled file name.
    private static bool TryGetFontFile(string? fontName, out string file)
    {
        // Surrounding whitespace is ignored. For example, "  " becomes empty and yields
        // "Roboto-Regular".
        string name = fontName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            file = DefaultFont;
            return true;
        }
        // Aliases resolve before the whitelist check. For example, "courier-bold" maps to
        // "LiberationMono-Bold", which is then confirmed against FontFiles.
        if (Aliases.TryGetValue(name, out string known))
            name = known;
        // Returns the whitelist's own casing. For example, "roboto-bold" yields "Roboto-Bold",
        // which the ordinal resource lookup needs.
        string? canonical = FontFiles
            .FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        // On failure, file is set to empty rather than null so the out parameter is always
        // assigned.
        file = canonical ?? string.Empty;
        return canonical != null;
    }
}
