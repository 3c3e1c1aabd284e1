/*
 * Data for printing a non-fiscal sale receipt on a thermal printer: a header with customer, seller
 * and delivery details, money totals, and three child lists for items, payments and installments.
 * The classes only hold values and compute nothing; totals, change and lists are filled by whoever
 * builds the receipt.
 */
namespace PDV.Core.Application.DTOs.CupomNaoFiscal;

/// <summary>
/// Dados para impressão térmica de venda sem NFC-e (cupom não fiscal / rascunho à vista).
/// </summary>
public class CupomNaoFiscalDTO
{
    /// <summary>
    /// Default heading, used unless the caller sets another title.
    /// </summary>
    public string Titulo { get; set; } = "COMPROVANTE DE VENDA";
    public string CodigoVenda { get; set; } = "";
    public DateTime DataVenda { get; set; }
    public string? ClienteNome { get; set; }
    public string? ClienteCodigo { get; set; }
    public string? ClienteCpfCnpj { get; set; }
    public string? ClienteEndereco { get; set; }
    public string? VendedorNome { get; set; }
    public string? EntregadorNome { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Desconto { get; set; }
    public decimal Acrescimo { get; set; }
    public decimal TaxaServico { get; set; }
    public decimal TaxaEntrega { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Amount handed over by the customer, kept apart from Troco so both can be printed.
    /// </summary>
    public decimal ValorRecebido { get; set; }
    public decimal Troco { get; set; }
    public string? FormaPgtoResumo { get; set; }
    public bool IsEntrega { get; set; }
    /// <summary>
    /// Flag for printing the receipt with prices left out.
    /// </summary>
    public bool ImprimirSemValores { get; set; }
    public string? Observacoes { get; set; }
    public string? ObservacaoRodape { get; set; }
    /// <summary>
    /// The three lists start empty, so a receipt without items, payments or installments still has
    /// lists that can be walked.
    /// </summary>
    public List<CupomNaoFiscalItemDTO> Itens { get; set; } = new();
    public List<CupomNaoFiscalPagamentoDTO> Pagamentos { get; set; } = new();
    public List<CupomNaoFiscalParcelaDTO> Parcelas { get; set; } = new();
}

public class CupomNaoFiscalItemDTO
{
    /// <summary>Id do produto no cadastro.</summary>
    public int ProdutoId { get; set; }

    public string ProdutoCodigo { get; set; } = "";
    public string ProdutoNome { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal Subtotal { get; set; }
    public string? Garantia { get; set; }
    /// <summary>
    /// Optional per-item warranty and serial number lines.
    /// </summary>
    public string? NumeroDeSerie { get; set; }
}

public class CupomNaoFiscalPagamentoDTO
{
    public string TipoPagamentoNome { get; set; } = "";
    public decimal Valor { get; set; }
    /// <summary>
    /// Nullable, since a payment line may carry no date.
    /// </summary>
    public DateTime? DataPagamento { get; set; }
}

public class CupomNaoFiscalParcelaDTO
{
    public int Numero { get; set; }
    public DateTime Vencimento { get; set; }
    /// <summary>
    /// Installment number, due date and amount for sales paid in parts.
    /// </summary>
    public decimal Valor { get; set; }
}
