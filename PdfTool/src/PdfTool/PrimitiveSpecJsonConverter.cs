/*
 * Reads polymorphic primitive objects from JSON. It loads the whole object, looks up its "type"
 * string in a fixed table and instantiates the matching PrimitiveSpec subtype. It then fills that
 * instance from the loaded object. Writing is disabled, so this converter only deserializes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PdfTool;

public sealed class PrimitiveSpecJsonConverter : JsonConverter
{
    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "Text" or "RECT" is rejected as unknown.
    /// </summary>
    private static readonly Dictionary<string, Type> TypesByDiscriminator =
        new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            ["text"] = typeof(TextPrimitiveSpec),
            ["rect"] = typeof(RectPrimitiveSpec),
            ["ellipse"] = typeof(EllipsePrimitiveSpec),
            ["line"] = typeof(LinePrimitiveSpec),
            ["polyline"] = typeof(PolylinePrimitiveSpec),
            ["image"] = typeof(ImagePrimitiveSpec),
            ["barcode"] = typeof(BarcodePrimitiveSpec),
        };

    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) =>
        typeof(PrimitiveSpec).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType,
        object? existingValue, JsonSerializer serializer)
    {
        // A JSON null yields a null primitive rather than a missing-discriminator error.
        if (reader.TokenType == JsonToken.Null)
            return null;
        JObject jo = JObject.Load(reader);
        string? type = (string?)jo["type"];
        if (type == null)
            throw new JsonSerializationException(
                "Primitive is missing the 'type' discriminator");
        if (!TypesByDiscriminator.TryGetValue(type, out Type? concrete))
            throw new JsonSerializationException($"Unknown primitive type '{type}'");
        // Each mapped type needs a public parameterless constructor for Activator to create it.
        var spec = (PrimitiveSpec)Activator.CreateInstance(concrete)!;
        // Populate the concrete type, bypassing this converter, which would
        // otherwise re-enter with the same token.
        serializer.Populate(jo.CreateReader(), spec);
        return spec;
    }

    public override void WriteJson(JsonWriter writer, object? value,
        JsonSerializer serializer) =>
        throw new NotSupportedException("PrimitiveSpec is read-only");
}
