namespace PdfTool
{
    /// <summary>
    /// Which occurrences of a text marker on a page get an overlay.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum MarkerOccurrence
    {
        first,
        last,
        all,
    }
}
