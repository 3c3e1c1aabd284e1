/*
 * Deserializes a payment type, reading its id through FlexibleIntConverter so that null, empty or
 * non-numeric id values become 0 instead of failing.
 */
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class TipoPagamento
    {
        [JsonProperty("id")]
        [JsonConverter(typeof(FlexibleIntConverter))]
        public int Id { get; set; }
        
        [JsonProperty("nome")]
        public string? Nome { get; set; }
    }

    /// <summary>
    /// Converter flexível que aceita tanto int quanto string vazia/null
    /// </summary>
    public class FlexibleIntConverter : JsonConverter<int>
    {
        public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || reader.Value == null)
            {
                return 0;
            }

            if (reader.TokenType == JsonToken.String)
            {
                string value = reader.Value?.ToString() ?? "";
                // A string holding only two quote characters is also treated as empty.
                if (string.IsNullOrEmpty(value) || value == "\"\"")
                {
                    return 0;
                }
                
                // "12" gives 12, while "abc" or "12.5" fail TryParse and give 0.
                if (int.TryParse(value, out int result))
                {
                    return result;
                }
                
                return 0;
            }

            if (reader.TokenType == JsonToken.Integer)
            {
                // Convert.ToInt32 throws OverflowException for integers outside the int range.
                return Convert.ToInt32(reader.Value);
            }

            // Floats, booleans and every other token type fall through to 0.
            return 0;
        }

        public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }
    }
}
