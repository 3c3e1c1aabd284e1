/*
 * Data shapes for opening and closing a cash register, for the register record itself, and for a
 * sales summary broken down by payment form. The classes only hold values and compute or check
 * nothing.
 */
using System.ComponentModel.DataAnnotations;

namespace PDV.Api.DTOs;

public class AbrirCaixaDTO
{
    public int UsuarioId { get; set; }
    public decimal ValorAbertura { get; set; }
    public string? Observacao { get; set; }
    public int EmpresaId { get; set; }
}

public class FecharCaixaDTO
{
    public int EmpresaId { get; set; }
    public int UsuarioId { get; set; }
    public decimal ValorFechamento { get; set; }
    public decimal ValorDinheiro { get; set; }
    public decimal ValorCheque { get; set; }
    public decimal ValorOutros { get; set; }
}

public class CaixaDTO
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public int UsuarioId { get; set; }
    public decimal ValorAbertura { get; set; }
    /// <summary>
    /// Nullable, like DataFechamento, so a record can carry no closing amount or date.
    /// </summary>
    public decimal? ValorFechamento { get; set; }
    public string? Observacao { get; set; }
    public bool EstaAberto { get; set; }
    public DateTime DataAbertura { get; set; }
    public DateTime? DataFechamento { get; set; }
}

public class ResumoCaixaDTO
{
    public decimal VendaBruta { get; set; }
    public decimal Desconto { get; set; }
    public decimal Acrescimo { get; set; }
    public decimal VendaLiquida { get; set; }
    public decimal Troco { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<FormaPagamentoDTO> FormasPagamento { get; set; } = new();
}

public class FormaPagamentoDTO
{
    /// <summary>
    /// null! only silences the nullable warning, and the value stays null until it is set.
    /// </summary>
    public string Forma { get; set; } = null!;
    public decimal Total { get; set; }
}
