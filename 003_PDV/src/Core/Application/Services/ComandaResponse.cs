/*
 * Data classes that Newtonsoft.Json fills from a response listing comandas, mapping its JSON keys
 * onto these properties. BuscarComandasResponse holds an open list and a closed list; each open
 * entry also works out its own net total.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PDV.Core.Application.Services
{
    public class BuscarComandasResponse
    {
        /// <summary>
        /// Both lists start empty, so a response that lacks the "abertas" or "fechadas" key yields
        /// an empty list rather than null.
        /// </summary>
        [JsonProperty("abertas")]
        public List<ComandaAberta> Abertas { get; set; } = new List<ComandaAberta>();

        [JsonProperty("fechadas")]
        public List<ComandaFechada> Fechadas { get; set; } = new List<ComandaFechada>();
    }

    public class ComandaAberta
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("comanda")]
        public string Numero { get; set; }

        [JsonProperty("mesa")]
        public string Mesa { get; set; }

        [JsonProperty("mesa_id")]
        public int? MesaId { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("acrescimo")]
        public decimal Acrescimo { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("cliente_nome")]
        public string ClienteNome { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so it is matched to JSON by its own name rather than by a
        /// snake_case key.
        /// </summary>
        public string CreatedAtIso { get; set; }

        /// <summary>
        /// Net total is the total plus the surcharge minus the discount. For example, 50 + 5 − 3
        /// gives 52.
        /// </summary>
        public decimal TotalLiquido => Total + Acrescimo - Desconto;
    }

    public class ComandaFechada
    {
        [JsonProperty("comanda")]
        public string Numero { get; set; }

        [JsonProperty("mesa")]
        public string Mesa { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }
    }
}
