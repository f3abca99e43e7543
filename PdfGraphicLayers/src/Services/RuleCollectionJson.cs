using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PdfGraphicLayers.Models;

namespace PdfGraphicLayers.Services
{
    /// <summary>
    /// Reads and writes the rules and the document spec in the JSON the engine reads: camelCase
    /// names, enums by name, primitives told apart by their "type".
    /// </summary>
    public sealed class RuleCollectionJson
    {
        public static RuleCollectionJson Instance { get; } = new RuleCollectionJson();

        private readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            // Dictionary keys keep their case: override keys are instance names (Base64).
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter(), new PrimitiveSpecConverter() }
        };

        private RuleCollectionJson()
        {
        }

        public RuleCollectionSpec LoadFromJson(string json) => JsonConvert.DeserializeObject<RuleCollectionSpec>(json, _settings);

        public string SaveToJson(RuleCollectionSpec spec) => JsonConvert.SerializeObject(spec, _settings);

        /// <summary>
        /// Exported rules are written as a collection, so a whole setting imports as well.
        /// </summary>
        public IReadOnlyList<RuleSpec> LoadRulesFromJson(string json) => LoadFromJson(json).Rules;

        public string SaveRulesToJson(IEnumerable<RuleSpec> rules) => SaveToJson(new RuleCollectionSpec { Rules = rules.ToList() });

        public RuleSpec LoadRuleFromJson(string json) => JsonConvert.DeserializeObject<RuleSpec>(json, _settings);

        public string SaveRuleToJson(RuleSpec rule) => JsonConvert.SerializeObject(rule, _settings);

        public string SaveDocumentSpecToJson(DocumentSpec spec) => JsonConvert.SerializeObject(spec, _settings);

        /// <summary>
        /// Reads a primitive as the kind its "type" names; writing is left to the serializer.
        /// </summary>
        private sealed class PrimitiveSpecConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => typeof(PrimitiveSpec).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                var json = JObject.Load(reader);
                var type = (string)json["type"];
                var spec = PrimitiveSpec.Create(type) ?? throw new JsonSerializationException($"Unknown primitive type '{type}'");
                serializer.Populate(json.CreateReader(), spec);
                return spec;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
