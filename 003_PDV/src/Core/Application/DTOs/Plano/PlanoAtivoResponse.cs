/*
 * Two shapes for the active-plan check. PlanoAtivoResponse mirrors the API reply with nested plan
 * and segment objects. PlanoAtivoCache flattens the plan and segment IDs, names and PDV theme into
 * scalar fields under its own JSON names, and adds the company, an active flag and the time of the
 * last check. Every field except the IDs and Ativo is nullable, so a missing key stays null.
 */
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Plano
{
    public class PlanoAtivoResponse
    {
        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// Expiry is kept as raw text, with no parsing here.
        /// </summary>
        [JsonProperty("expiracao")]
        public string? Expiracao { get; set; }

        [JsonProperty("plano")]
        public PlanoResumoResponse? Plano { get; set; }

        [JsonProperty("segmento")]
        public SegmentoPlanoResponse? Segmento { get; set; }
    }

    public class PlanoResumoResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string? Nome { get; set; }
    }

    public class SegmentoPlanoResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string? Nome { get; set; }

        [JsonProperty("tema_pdv")]
        public string? TemaPdv { get; set; }
    }

    /// <summary>
    /// Flat record with its own snake_case names, separate from the API shape. A change to
    /// PlanoAtivoResponse does not change how this record serializes.
    /// </summary>
    public class PlanoAtivoCache
    {
        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("ativo")]
        public bool Ativo { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("expiracao")]
        public string? Expiracao { get; set; }

        /// <summary>
        /// Held as a string, so whoever writes or reads it must agree on the format.
        /// </summary>
        [JsonProperty("ultima_verificacao_utc")]
        public string? UltimaVerificacaoUtc { get; set; }

        [JsonProperty("plano_id")]
        public int? PlanoId { get; set; }

        [JsonProperty("plano_nome")]
        public string? PlanoNome { get; set; }

        [JsonProperty("segmento_id")]
        public int? SegmentoId { get; set; }

        [JsonProperty("segmento_nome")]
        public string? SegmentoNome { get; set; }

        [JsonProperty("tema_pdv")]
        public string? TemaPdv { get; set; }
    }
}
