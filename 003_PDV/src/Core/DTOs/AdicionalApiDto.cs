/*
 * Binds an add-on record from API JSON via Newtonsoft snake_case names. An absent status keeps 1,
 * and an absent or null categoria_id leaves CategoriaId null.
 */
using Newtonsoft.Json;

namespace PDV.Core.DTOs
{
    public class AdicionalApiDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("valor")]
        public decimal Valor { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; } = 1;

        [JsonProperty("categoria_id")]
        public int? CategoriaId { get; set; }
    }
}
