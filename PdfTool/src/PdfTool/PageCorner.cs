namespace PdfTool
{
    /// <summary>
    /// The page corner an overlay is placed from, as a reader sees the page.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PageCorner
    {
        topLeft,
        topRight,
        bottomLeft,
        bottomRight,
    }
}
