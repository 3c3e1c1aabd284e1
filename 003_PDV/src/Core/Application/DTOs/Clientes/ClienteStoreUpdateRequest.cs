/*
 * Outgoing client-record payload for creating or updating a customer, with each property renamed
 * to a snake_case key when serialized through Newtonsoft.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Clientes;

public class ClienteStoreUpdateRequest
{
    /// <summary>
    /// Nullable so one class serves both creation, where the id is left null, and update of an
    /// existing record.
    /// </summary>
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("razao_social")]
    public string? RazaoSocial { get; set; }

    [JsonProperty("cpf_cnpj")]
    public string? CpfCnpj { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("telefone")]
    public string? Telefone { get; set; }

    [JsonProperty("cidade")]
    public string? Cidade { get; set; }

    [JsonProperty("uf")]
    public string? Uf { get; set; }

    [JsonProperty("rua")]
    public string? Rua { get; set; }

    [JsonProperty("numero")]
    public string? Numero { get; set; }

    [JsonProperty("bairro")]
    public string? Bairro { get; set; }

    [JsonProperty("cep")]
    public string? Cep { get; set; }
}
