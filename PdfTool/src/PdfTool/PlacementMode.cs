namespace PdfTool
{
    /// <summary>
    /// Places an overlay from a page corner or beside a text marker found on the page.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PlacementMode
    {
        corner,
        textAnchor,
    }
}
