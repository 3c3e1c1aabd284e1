/*
 * Client's invoice statement as read from JSON through Newtonsoft.Json: customer identity, three
 * aggregate totals and the list of open receivable accounts behind them.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.ContasReceber;

public class FaturasClienteResponse
{
    [JsonProperty("cliente")]
    public FaturasClienteInfo? Cliente { get; set; }

    /// <summary>
    /// The totals are read as sent and are not recomputed from the items in Contas.
    /// </summary>
    [JsonProperty("total_pendente")]
    public decimal TotalPendente { get; set; }

    [JsonProperty("total_atrasado")]
    public decimal TotalAtrasado { get; set; }

    [JsonProperty("total_geral")]
    public decimal TotalGeral { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response without "contas" still leaves a list that can be
    /// walked without a null check.
    /// </summary>
    [JsonProperty("contas")]
    public List<ContaReceberItem> Contas { get; set; } = new();
}

public class FaturasClienteInfo
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("razao_social")]
    public string? RazaoSocial { get; set; }

    [JsonProperty("cpf_cnpj")]
    public string? CpfCnpj { get; set; }
}

public class ContaReceberItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("descricao")]
    public string? Descricao { get; set; }

    [JsonProperty("referencia")]
    public string? Referencia { get; set; }

    /// <summary>
    /// Kept as the raw string from the payload, with no date parsing in this class.
    /// </summary>
    [JsonProperty("data_vencimento")]
    public string? DataVencimento { get; set; }

    [JsonProperty("valor_integral")]
    public decimal ValorIntegral { get; set; }

    [JsonProperty("valor_juros")]
    public decimal ValorJuros { get; set; }

    [JsonProperty("valor_multa")]
    public decimal ValorMulta { get; set; }

    /// <summary>
    /// Carried next to the full value, interest and fine as its own field, with no formula between
    /// them applied in this code.
    /// </summary>
    [JsonProperty("valor_receber")]
    public decimal ValorReceber { get; set; }

    [JsonProperty("tipo_pagamento")]
    public string? TipoPagamento { get; set; }

    /// <summary>
    /// Readable payment-type name sent alongside the raw code in TipoPagamento.
    /// </summary>
    [JsonProperty("tipo_pagamento_label")]
    public string? TipoPagamentoLabel { get; set; }
}
