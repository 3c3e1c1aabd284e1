/*
 * Holds a city record deserialized from the API by Newtonsoft.Json and builds a label for combo
 * boxes from its name and state code.
 */
using System;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class Cidade
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("codigo")]
        public string? Codigo { get; set; }

        [JsonProperty("nome")]
        public string? Nome { get; set; }

        [JsonProperty("uf")]
        public string? Uf { get; set; }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        [JsonProperty("info")]
        public string? Info { get; set; }

        /// <summary>
        /// Propriedade calculada para exibição em combos
        /// </summary>
        [JsonIgnore]
        public string NomeExibicao
        {
            get
            {
                // Example: Nome "Santos" and Uf "SP" give "Santos - SP"; a blank Uf gives just the
                // name, and a blank name gives an empty string even when Uf is set.
                if (!string.IsNullOrWhiteSpace(Nome))
                    return string.IsNullOrWhiteSpace(Uf) ? Nome : $"{Nome} - {Uf}";
                return "";
            }
        }
    }
}
