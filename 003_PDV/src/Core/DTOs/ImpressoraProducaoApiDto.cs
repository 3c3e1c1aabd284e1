using Newtonsoft.Json;

namespace PDV.Core.DTOs
{
    /// <summary>
    /// Binds id, nome and nome_impressora from API JSON through Newtonsoft. Absent strings stay
    /// empty rather than null.
    /// </summary>
    public class ImpressoraProducaoApiDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("nome_impressora")]
        public string NomeImpressora { get; set; } = "";
    }
}
