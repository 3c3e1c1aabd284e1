using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PDV.Core.Shared.Converters
{
    /// <summary>
    /// Lê um campo que a API manda ora como texto, ora como objeto (ex.: {"id": 1, "nome": "X"}),
    /// e o entrega sempre como texto: o "nome" do objeto quando houver.
    /// </summary>
    public class ObjectToStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            return token.Type switch
            {
                JTokenType.Null or JTokenType.Undefined => null,
                JTokenType.Object => (string?)(token["nome"] ?? token["name"]) ?? token.ToString(Formatting.None),
                _ => token.ToString()
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.ToString());
        }
    }
}
