/*
 * Holds the fallback settings read from JSON for when a marker is not found: a required action,
 * plus an optional page selection, corner, offset array and rotation, each left null when absent
 * from the input.
 */
using Newtonsoft.Json;

namespace PdfTool;

public sealed class NotFoundFallbackSpec
{
    [JsonProperty("action")]
    public required MarkerNotFoundAction Action { get; init; }

    [JsonProperty("pages")]
    public string? Pages { get; init; }

    [JsonProperty("corner")]
    public PageCorner? Corner { get; init; }

    [JsonProperty("offset")]
    public double[]? Offset { get; init; }

    [JsonProperty("rotate")]
    public int? Rotate { get; init; }
}
