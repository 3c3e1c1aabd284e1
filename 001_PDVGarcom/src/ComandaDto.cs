/*
 * Plain data classes describe an order record (ComandaDto) with its ItemDto lines and their
 * add-ons. Around it sit product, waiter, payment, closing-result, print-line and pizza-menu
 * shapes. None of them hold logic apart from PizzaCardapioGarcomDto.From, which projects a
 * GarcomPizza.Cardapio into the menu DTO. Every list property starts as an empty list, so a
 * freshly constructed object can be enumerated without null checks unless a caller assigns null.
 */
using System.Collections.Generic;
using System.Linq;

namespace PDV.Garcom
{
    /// <summary>
    /// The money fields are stored side by side, and nothing here computes one from another.
    /// Whoever fills the object must keep Subtotal, Taxa, Acrescimo, Desconto, Total, TotalLiquido
    /// and PagoParcial consistent with each other.
    /// </summary>
    public class ComandaDto
    {
        public int Id { get; set; }
        /// <summary>
        /// MesaId, MesaNome and ComandaNumero are nullable, so a record can exist with none of them
        /// set.
        /// </summary>
        public int? MesaId { get; set; }
        public string? MesaNome { get; set; }
        public string? ComandaNumero { get; set; }
        public decimal Total { get; set; }
        public decimal Acrescimo { get; set; }
        public decimal Desconto { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Taxa { get; set; }
        public decimal PercentualTaxa { get; set; }
        public bool TaxaAtiva { get; set; }
        public decimal TotalLiquido { get; set; }
        public string? ClienteNome { get; set; }
        public string? ClienteFone { get; set; }
        /// <summary>
        /// EmAtendimento, Status and ConfirmaMesa are plain integers rather than booleans, so
        /// callers compare them against whatever codes the data source uses.
        /// </summary>
        public int EmAtendimento { get; set; }
        public int Status { get; set; }
        public int ConfirmaMesa { get; set; }
        public int PendentesImpressao { get; set; }
        public decimal PagoParcial { get; set; }
        public List<ItemDto> Itens { get; set; } = new();
    }

    public class ItemDto
    {
        public int Id { get; set; }
        public int ProdutoId { get; set; }
        public string ProdutoNome { get; set; } = "";
        public decimal Quantidade { get; set; }
        public string Unidade { get; set; } = "UN";
        public decimal ValorUnitario { get; set; }
        public decimal SubTotal { get; set; }
        public string? Observacao { get; set; }
        /// <summary>
        /// Add-ons belong to each item, so two lines of the same product can carry different
        /// add-ons.
        /// </summary>
        public List<AdicionalDto> Adicionais { get; set; } = new();
        public bool EnviadoCozinha { get; set; }
        public string? PontoCarne { get; set; }
    }

    public class AdicionalDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Inherits Id, Nome and Valor and adds a category plus minimum and maximum choice counts.
    /// Nothing here checks that MinimoEscolha is not greater than MaximoEscolha.
    /// </summary>
    public class AdicionalProdutoDto : AdicionalDto
    {
        public int? CategoriaId { get; set; }
        public string? CategoriaNome { get; set; }
        public int MinimoEscolha { get; set; }
        public int MaximoEscolha { get; set; }
    }

    public class ProdutoDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public string CodigoBarras { get; set; } = "";
        /// <summary>
        /// Unlike the decimal prices elsewhere, this price is text defaulting to "0", so consumers
        /// must convert it to a number themselves.
        /// </summary>
        public string ValorUnitario { get; set; } = "0";
        public string Unidade { get; set; } = "UN";
        public string Categoria { get; set; } = "Geral";
        public bool TipoCarne { get; set; }
        public string ImpressoraProducao { get; set; } = "";
    }

    public class GarcomDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public bool PodeFinalizarMesa { get; set; }
    }

    public class PagamentoFinalizacaoDto
    {
        public string Forma { get; set; } = "";
        public decimal Valor { get; set; }
    }

    public class FinalizacaoMesaResultado
    {
        public int FinalizacaoId { get; set; }
        public decimal Taxa { get; set; }
        public decimal TotalConta { get; set; }
        public decimal JaPago { get; set; }
        public decimal Troco { get; set; }
        public List<PagamentoFinalizacaoDto> Pagamentos { get; set; } = new();
        /// <summary>
        /// Defaults to an empty ComandaDto, so a result built without setting it still has a
        /// non-null Comanda whose Id is 0.
        /// </summary>
        public ComandaDto Comanda { get; set; } = new();
    }

    public class PagamentoParcialDto
    {
        public decimal Valor { get; set; }
        public string TipoPagamento { get; set; } = "";
        public string TipoPagamentoNome { get; set; } = "";
    }

    public class ItemImpressaoDto
    {
        public int Id { get; set; }
        public string ProdutoNome { get; set; } = "";
        public decimal Quantidade { get; set; }
        public string? Observacao { get; set; }
        public string? PontoCarne { get; set; }
        public List<AdicionalDto> Adicionais { get; set; } = new();
        public string Impressora { get; set; } = "";
        public string ImpressoraNome { get; set; } = "";
        /// <summary>
        /// Holds ready-made text lines, kept separate from the structured fields above.
        /// </summary>
        public List<string> SaboresLinhas { get; set; } = new();
    }

    public class PizzaCardapioGarcomDto
    {
        public bool ValorMaior { get; set; }
        public bool UsaTamanho { get; set; }
        /// <summary>
        /// From never assigns this, so every DTO it produces reports the default of 2.
        /// </summary>
        public int MaximoSaboresSemTamanho { get; set; } = 2;
        public List<PizzaTamanhoGarcomDto> Tamanhos { get; set; } = new();
        public List<PizzaSaborGarcomDto> Sabores { get; set; } = new();

        /// <summary>
        /// UsaTamanho is true exactly when the source has at least one size: with zero sizes it is
        /// false and Tamanhos is empty. Sizes and flavours go into new lists, and each flavour's
        /// Valores into a new dictionary. Adding or removing entries in the source afterwards does
        /// not change this DTO.
        /// </summary>
        internal static PizzaCardapioGarcomDto From(GarcomPizza.Cardapio c) => new()
        {
            ValorMaior = c.ValorMaior,
            UsaTamanho = c.Tamanhos.Count > 0,
            Tamanhos = c.Tamanhos.Select(t => new PizzaTamanhoGarcomDto
            {
                Id = t.Id,
                Nome = t.Nome,
                MaximoSabores = t.MaximoSabores,
                QuantidadePedacos = t.QuantidadePedacos
            }).ToList(),
            Sabores = c.Sabores.Select(s => new PizzaSaborGarcomDto
            {
                Id = s.Id,
                Nome = s.Nome,
                ValorUnitario = s.ValorUnitario,
                Valores = s.Valores.ToDictionary(kv => kv.Key, kv => kv.Value)
            }).ToList()
        };
    }

    public class PizzaTamanhoGarcomDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public int MaximoSabores { get; set; }
        public int QuantidadePedacos { get; set; }
    }

    public class PizzaSaborGarcomDto
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public decimal ValorUnitario { get; set; }
        /// <summary>
        /// Keys and values are copied one to one from the source flavour's Valores, which From
        /// enumerates as key/value pairs.
        /// </summary>
        public Dictionary<int, decimal> Valores { get; set; } = new();
    }
}
