/*
 * Payment-posting request that settles one or more receivable accounts in a single call for one
 * company and user.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.ContasReceber;

public class ContasReceberReceiveRequest
{
    [JsonProperty("empresa_id")]
    public int EmpresaId { get; set; }

    [JsonProperty("usuario_id")]
    public int UsuarioId { get; set; }

    [JsonProperty("pagamentos")]
    public List<ContasReceberReceiveItem> Pagamentos { get; set; } = new();
}

public class ContasReceberReceiveItem
{
    [JsonProperty("conta_id")]
    public int ContaId { get; set; }

    /// <summary>
    /// The amount and the receipt date travel as text, so their format is fixed wherever the item
    /// is filled, not here.
    /// </summary>
    [JsonProperty("valor_recebido")]
    public string? ValorRecebido { get; set; }

    [JsonProperty("data_recebimento")]
    public string? DataRecebimento { get; set; }

    [JsonProperty("tipo_pagamento")]
    public string? TipoPagamento { get; set; }
}
