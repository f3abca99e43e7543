/*
 * Lists two actions for a marker that is not found; Json.NET writes and reads them by member name.
 */
namespace PdfTool
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum MarkerNotFoundAction
    {
        skip,
        drawInPageCorner,
    }
}
