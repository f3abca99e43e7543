using System.IO;
using Newtonsoft.Json;
using PdfGraphicLayers.Models;

namespace PdfGraphicLayers.Services
{
    /// <summary>
    /// The content of a "&lt;stampId&gt;.layer.sys" file. NaN is written as the string "NaN", which
    /// reads back as NaN.
    /// </summary>
    public static class StampPositionSerializer
    {
        public static string SerializeToJson(StampPosition position) => JsonConvert.SerializeObject(position);

        public static StampPosition DeserializeFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<StampPosition>(reader.ReadToEnd());
            }
        }
    }
}
