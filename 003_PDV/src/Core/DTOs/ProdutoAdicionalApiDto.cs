using Newtonsoft.Json;

namespace PDV.Core.DTOs
{
    /// <summary>
    /// Pairs produto_id with adicional_id, as bound from API JSON by Newtonsoft.
    /// </summary>
    public class ProdutoAdicionalApiDto
    {
        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        [JsonProperty("adicional_id")]
        public int AdicionalId { get; set; }
    }
}
