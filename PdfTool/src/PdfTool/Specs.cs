using System.Collections.Generic;
using Newtonsoft.Json;

namespace PdfTool;

// The engine's own reading of the document-spec JSON that the plug-in writes. Members the
// plug-in writes only for itself (stacking steps, hideOnEmptyValue) are left out and ignored.

internal sealed class DocumentSpec
{
    [JsonProperty("overlays")]
    public List<OverlaySpec> Overlays { get; init; } = new List<OverlaySpec>();
}

internal sealed class OverlaySpec
{
    /// <summary>
    /// Base64, so the '#' of the per-placement suffix can never occur in it.
    /// </summary>
    [JsonProperty("name")]
    public required string Name { get; init; }

    /// <summary>
    /// PagesRangeParser syntax; null or blank means every page.
    /// </summary>
    [JsonProperty("pages")]
    public string? Pages { get; init; }

    [JsonProperty("placement")]
    public PlacementSpec Placement { get; init; } = new PlacementSpec();

    [JsonProperty("primitives", ItemConverterType = typeof(PrimitiveSpecJsonConverter))]
    public List<PrimitiveSpec> Primitives { get; init; } = new List<PrimitiveSpec>();
}

internal sealed class PlacementSpec
{
    [JsonProperty("mode")]
    public PlacementMode Mode { get; init; }

    [JsonProperty("corner")]
    public PageCorner Corner { get; init; }

    [JsonProperty("offset")]
    public double[]? Offset { get; init; }

    /// <summary>
    /// The marker text searched for in textAnchor mode.
    /// </summary>
    [JsonProperty("text")]
    public string? Text { get; init; }

    [JsonProperty("occurrence")]
    public MarkerOccurrence Occurrence { get; init; }

    [JsonProperty("notFound")]
    public NotFoundFallbackSpec? NotFound { get; init; }

    /// <summary>
    /// Keyed by instance name: [x, y] moves that placement's lower-left, [] drops it.
    /// </summary>
    [JsonProperty("overrides")]
    public Dictionary<string, double[]>? Overrides { get; init; }
}

/// <summary>
/// Coordinates are in points inside the overlay, y up.
/// </summary>
internal abstract class PrimitiveSpec
{
}

internal sealed class TextPrimitiveSpec : PrimitiveSpec
{
    [JsonProperty("value")]
    public string? Value { get; init; }

    /// <summary>
    /// Start of the baseline.
    /// </summary>
    [JsonProperty("position")]
    public double[]? Position { get; init; }

    [JsonProperty("font")]
    public string? Font { get; init; }

    [JsonProperty("fontSize")]
    public double FontSize { get; init; } = 12;

    [JsonProperty("color")]
    public string? Color { get; init; }
}

/// <summary>
/// A closed shape drawn within its rect.
/// </summary>
internal abstract class ShapePrimitiveSpec : PrimitiveSpec
{
    [JsonProperty("rect")]
    public double[]? Rect { get; init; }

    [JsonProperty("stroke")]
    public string? Stroke { get; init; }

    [JsonProperty("strokeWidth")]
    public double StrokeWidth { get; init; } = 1;

    [JsonProperty("fill")]
    public string? Fill { get; init; }
}

internal sealed class RectPrimitiveSpec : ShapePrimitiveSpec
{
}

internal sealed class EllipsePrimitiveSpec : ShapePrimitiveSpec
{
}

internal sealed class LinePrimitiveSpec : PrimitiveSpec
{
    [JsonProperty("from")]
    public double[]? From { get; init; }

    [JsonProperty("to")]
    public double[]? To { get; init; }

    [JsonProperty("stroke")]
    public string? Stroke { get; init; }

    [JsonProperty("strokeWidth")]
    public double StrokeWidth { get; init; } = 1;
}

internal sealed class PolylinePrimitiveSpec : PrimitiveSpec
{
    [JsonProperty("points")]
    public double[][]? Points { get; init; }

    [JsonProperty("stroke")]
    public string? Stroke { get; init; }

    [JsonProperty("strokeWidth")]
    public double StrokeWidth { get; init; } = 1;
}

internal sealed class ImagePrimitiveSpec : PrimitiveSpec
{
    [JsonProperty("rect")]
    public double[]? Rect { get; init; }

    /// <summary>
    /// PNG or JPEG bytes.
    /// </summary>
    [JsonProperty("base64")]
    public string? Base64 { get; init; }
}

internal sealed class BarcodePrimitiveSpec : PrimitiveSpec
{
    /// <summary>
    /// "qr" or "code128".
    /// </summary>
    [JsonProperty("kind")]
    public string? Kind { get; init; }

    [JsonProperty("rect")]
    public double[]? Rect { get; init; }

    [JsonProperty("value")]
    public string? Value { get; init; }

    [JsonProperty("options")]
    public BarcodeOptionsSpec? Options { get; init; }

    [JsonProperty("color")]
    public string? Color { get; init; }
}

internal sealed class BarcodeOptionsSpec
{
    /// <summary>
    /// QR error correction: "L", "M", "Q" or "H"; M when absent, as the editor shows it.
    /// </summary>
    [JsonProperty("ecLevel")]
    public string? EcLevel { get; init; }

    /// <summary>
    /// Code 128 text under the bars; on when absent, as the editor shows it.
    /// </summary>
    [JsonProperty("showText")]
    public bool ShowText { get; init; } = true;
}
