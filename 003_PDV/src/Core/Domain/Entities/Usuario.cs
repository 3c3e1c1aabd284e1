/*
 * Defines two shapes for user data read with Newtonsoft: Usuario, the flat user record with
 * usuario_id, and UsuarioApiResponse, which keeps the API's timestamps as strings and nests the
 * company link as EmpresaUsuario. Both carry the same notification, status and company fields as
 * int flags and ids. Their date fields differ in type, so copying a response into a Usuario means
 * parsing the CreatedAt and UpdatedAt strings.
 */
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class Usuario
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("usuario_id")] public int UsuarioId { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("email")] public string? Email { get; set; }
        /// <summary>
        /// Admin, the notification settings and status are held as ints rather than bools.
        /// </summary>
        [JsonProperty("admin")] public int Admin { get; set; }
        [JsonProperty("notificacao_cardapio")] public int NotificacaoCardapio { get; set; }
        [JsonProperty("notificacao_marketplace")] public int NotificacaoMarketplace { get; set; }
        [JsonProperty("notificacao_ecommerce")] public int NotificacaoEcommerce { get; set; }
        [JsonProperty("escolher_localidade_venda")] public int EscolherLocalidadeVenda { get; set; }
        [JsonProperty("status")] public int Status { get; set; }
        [JsonProperty("empresa_id")] public int EmpresaId { get; set; }
        [JsonProperty("empresa_nome")] public string? EmpresaNome { get; set; }
        [JsonProperty("app_name")] public string? AppName { get; set; }
        [JsonProperty("app_description")] public string? AppDescription { get; set; }
        /// <summary>
        /// Has no JsonProperty, so it is not filled from "created_at". Newtonsoft binds it only to
        /// a key named after the property itself, in any letter case, and otherwise it stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Newtonsoft parses this as a DateTime, unlike the string kept in UsuarioApiResponse.
        /// </summary>
        [JsonProperty("updated_at")] public DateTime UpdatedAt { get; set; }
        [JsonProperty("imagem")] public string? Imagem { get; set; }
        [JsonProperty("tema_padrao")] public string? TemaPadrao { get; set; }
        [JsonProperty("finalizacao_pdv")] public string? FinalizacaoPdv { get; set; }
    }

    public class UsuarioApiResponse
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("email")] public string? Email { get; set; }
        [JsonProperty("admin")] public int Admin { get; set; }
        [JsonProperty("notificacao_cardapio")] public int NotificacaoCardapio { get; set; }
        [JsonProperty("notificacao_marketplace")] public int NotificacaoMarketplace { get; set; }
        [JsonProperty("notificacao_ecommerce")] public int NotificacaoEcommerce { get; set; }
        [JsonProperty("escolher_localidade_venda")] public int EscolherLocalidadeVenda { get; set; }
        [JsonProperty("status")] public int Status { get; set; }
        [JsonProperty("empresa_id")] public int EmpresaId { get; set; }
        [JsonProperty("empresa_nome")] public string? EmpresaNome { get; set; }
        [JsonProperty("app_name")] public string? AppName { get; set; }
        [JsonProperty("app_description")] public string? AppDescription { get; set; }
        /// <summary>
        /// Timestamps stay strings here, so no date parsing happens during deserialization and a
        /// malformed value cannot make it fail.
        /// </summary>
        [JsonProperty("created_at")] public string? CreatedAt { get; set; }
        [JsonProperty("updated_at")] public string? UpdatedAt { get; set; }
        [JsonProperty("imagem")] public string? Imagem { get; set; }
        [JsonProperty("tema_padrao")] public string? TemaPadrao { get; set; }
        [JsonProperty("finalizacao_pdv")] public string? FinalizacaoPdv { get; set; }
        /// <summary>
        /// Null when the response has no "empresa" object.
        /// </summary>
        [JsonProperty("empresa")] public EmpresaUsuario? Empresa { get; set; }
    }

    /// <summary>
    /// A link record joining a user to a company, with its own id and string timestamps.
    /// </summary>
    public class EmpresaUsuario
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("empresa_id")] public int EmpresaId { get; set; }
        [JsonProperty("usuario_id")] public int UsuarioId { get; set; }
        [JsonProperty("created_at")] public string? CreatedAt { get; set; }
        [JsonProperty("updated_at")] public string? UpdatedAt { get; set; }
    }
}
