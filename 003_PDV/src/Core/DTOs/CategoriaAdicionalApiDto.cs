using Newtonsoft.Json;

namespace PDV.Core.DTOs
{
    /// <summary>
    /// Binds the API's id, nome, minimo_escolha and maximo_escolha JSON fields to properties
    /// through Newtonsoft attributes. An absent nome stays empty.
    /// </summary>
    public class CategoriaAdicionalApiDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("minimo_escolha")]
        public int MinimoEscolha { get; set; }

        [JsonProperty("maximo_escolha")]
        public int MaximoEscolha { get; set; }
    }
}
