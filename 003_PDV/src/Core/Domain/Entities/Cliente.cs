/*
 * Defines the customer shapes read from the API via Newtonsoft.Json: a full customer record, a
 * response type with the same fields, and two summary types carrying only id, company name and
 * either the tax document or the phone. Each JSON key is bound by its JsonProperty attribute, so
 * renaming a C# property does not change the wire format.
 */
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    public class Cliente
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonProperty("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonProperty("cpf_cnpj")]
        public string? CpfCnpj { get; set; }

        [JsonProperty("ie")]
        public string? Ie { get; set; }

        /// <summary>
        /// Contribuinte and ConsumidorFinal are plain ints mapped as they arrive; nothing here
        /// gives meaning to their values or converts them to bool.
        /// </summary>
        [JsonProperty("contribuinte")]
        public int Contribuinte { get; set; }

        [JsonProperty("consumidor_final")]
        public int ConsumidorFinal { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("cidade_id")]
        public int? CidadeId { get; set; }

        [JsonProperty("rua")]
        public string? Rua { get; set; }

        [JsonProperty("cep")]
        public string? Cep { get; set; }

        [JsonProperty("numero")]
        public string? Numero { get; set; }

        [JsonProperty("bairro")]
        public string? Bairro { get; set; }

        /// <summary>
        /// Complemento is typed object, so whatever JSON value arrives (string, number, null) is
        /// kept as Newtonsoft's runtime representation; callers must check its type before using it
        /// as text.
        /// </summary>
        [JsonProperty("complemento")]
        public object? Complemento { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// ValorCredito arrives as a string, not a decimal, so any arithmetic needs an explicit
        /// parse by the caller.
        /// </summary>
        [JsonProperty("valor_credito")]
        public string? ValorCredito { get; set; }

        [JsonProperty("endereco")]
        public string? Endereco { get; set; }

        [JsonProperty("info")]
        public string? Info { get; set; }

        /// <summary>
        /// Nested city object; when the JSON includes it, its NomeExibicao label can be shown
        /// alongside CidadeId.
        /// </summary>
        [JsonProperty("cidade")]
        public Cidade? Cidade { get; set; }
    }

    /// <summary>
    /// Same fields and JSON keys as Cliente but a separate type, so a change to one must be
    /// mirrored in the other to keep both deserializing the same payload.
    /// </summary>
    public class ClienteApiResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonProperty("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonProperty("cpf_cnpj")]
        public string? CpfCnpj { get; set; }

        [JsonProperty("ie")]
        public string? Ie { get; set; }

        [JsonProperty("contribuinte")]
        public int Contribuinte { get; set; }

        [JsonProperty("consumidor_final")]
        public int ConsumidorFinal { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("cidade_id")]
        public int? CidadeId { get; set; }

        [JsonProperty("rua")]
        public string? Rua { get; set; }

        [JsonProperty("cep")]
        public string? Cep { get; set; }

        [JsonProperty("numero")]
        public string? Numero { get; set; }

        [JsonProperty("bairro")]
        public string? Bairro { get; set; }

        [JsonProperty("complemento")]
        public object? Complemento { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("valor_credito")]
        public string? ValorCredito { get; set; }

        [JsonProperty("endereco")]
        public string? Endereco { get; set; }

        [JsonProperty("info")]
        public string? Info { get; set; }

        [JsonProperty("cidade")]
        public Cidade? Cidade { get; set; }
    }

    /// <summary>
    /// Minimal projection holding only id, company name and CPF/CNPJ; other JSON keys in the
    /// payload are ignored under Newtonsoft's default settings.
    /// </summary>
    public class ClienteDocumentoResumoApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonProperty("cpf_cnpj")]
        public string? CpfCnpj { get; set; }
    }

    public class ClienteTelefoneResumoApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }
    }
}
