using Newtonsoft.Json;

namespace PDV.Core.DTOs
{
    /// <summary>
    /// Binds a garcom record from API JSON through Newtonsoft, including the pin string. The
    /// pode_finalizar_mesa flag stays false when absent.
    /// </summary>
    public class GarcomApiDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("pin")]
        public string Pin { get; set; } = "";

        [JsonProperty("pode_finalizar_mesa")]
        public bool PodeFinalizarMesa { get; set; }
    }
}
