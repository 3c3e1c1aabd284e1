using PDV.Core.Domain.Entities;

namespace PDV.Core.Application.DTOs.Caixa;

/// <summary>
/// Dados para impressão do comprovante de fechamento de caixa
/// </summary>
public class DadosFechamentoCaixa
{
    public int NumeroCaixa { get; set; }
    public string Operador { get; set; } = "";
    public DateTime DataAbertura { get; set; }
    public DateTime DataFechamento { get; set; }
    public decimal ValorAbertura { get; set; }

    public decimal ValorFechamento { get; set; }
    public decimal TotalVendas { get; set; }
    public decimal TotalSuprimento { get; set; }
    public decimal TotalSangria { get; set; }
    public decimal ValorDinheiroSistema { get; set; }
    public decimal ValorDinheiroInformadoOperador { get; set; }
    /// <summary>
    /// Filled by the caller, not derived here from the two cash fields.
    /// </summary>
    public decimal DivergenciaDinheiro { get; set; }
    /// <summary>
    /// Value tuples have no JSON names, so serialising this list yields Item1 and Item2.
    /// </summary>
    public List<(string forma, decimal valor)> FormasPagamento { get; set; } = new();
}

/// <summary>
/// Resumo para a etapa de confirmação: valores do sistema e informados, com divergência por forma de pagamento.
/// </summary>
public class PreviewFechamentoCaixa
{
    public int NumeroCaixa { get; set; }
    public string Operador { get; set; } = "";
    public DateTime DataAbertura { get; set; }
    public decimal ValorAbertura { get; set; }
    public List<(string forma, decimal valor)> FormasPagamento { get; set; } = new();
    public decimal VendaBruta { get; set; }
    public decimal Desconto { get; set; }
    public decimal Acrescimo { get; set; }
    public decimal VendaLiquida { get; set; }
    public decimal TotalTroco { get; set; }
    public int QuantidadeVendas { get; set; }
    public int QuantidadeNfce { get; set; }
    public int QuantidadeDav { get; set; }
    public decimal TotalSuprimento { get; set; }
    public decimal TotalSangria { get; set; }
    public decimal ValorDinheiroSistema { get; set; }
    public decimal TotalVendasFormas { get; set; }
    public List<ProdutoVendidoTurno> ProdutosVendidos { get; set; } = new();
    /// <summary>Vendas sem NFC-e no turno (para opção de imprimir comprovante em lote).</summary>
    public List<VendaSemFiscal> VendasSemFiscal { get; set; } = new();
    /// <summary>Dinheiro que deveria sobrar na gaveta (base do caixa na etapa atual).</summary>
    public decimal SaldoDinheiroEsperado => ValorAbertura + ValorDinheiroSistema + TotalSuprimento - TotalSangria;
}

/// <summary>
/// Total per product in the shift; Cupons counts the receipts that contain it.
/// </summary>
public class ProdutoVendidoTurno
{
    public int ProdutoId { get; set; }
    public string Nome { get; set; } = "";
    public string Unidade { get; set; } = "UN";
    public decimal Quantidade { get; set; }
    public decimal Total { get; set; }
    public int Cupons { get; set; }
}
