using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Configuração de pizza do produto retornada pela API: tamanhos, sabores
    /// e valores dos sabores por tamanho.
    /// </summary>
    public class PizzaConfigApiDto
    {
        [JsonProperty("valor_pizza")]
        public string? ValorPizza { get; set; }

        [JsonProperty("tamanhos")]
        public List<PizzaTamanho> Tamanhos { get; set; } = new();

        [JsonProperty("sabores")]
        public List<int> Sabores { get; set; } = new();

        [JsonProperty("valores")]
        public List<PizzaValorApiDto> Valores { get; set; } = new();
    }

    public class PizzaValorApiDto
    {
        [JsonProperty("produto_id")]
        public int ProdutoId { get; set; }

        [JsonProperty("tamanho_id")]
        public int TamanhoId { get; set; }

        [JsonProperty("valor")]
        public decimal Valor { get; set; }
    }

    /// <summary>Tamanho de pizza.</summary>
    public class PizzaTamanho
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonProperty("quantidade_pedacos")]
        public int QuantidadePedacos { get; set; }

        /// <summary>
        /// Defaults to one flavour when the API omits the field.
        /// </summary>
        [JsonProperty("maximo_sabores")]
        public int MaximoSabores { get; set; } = 1;
    }

    /// <summary>
    /// Sabor de um cardápio pizza.
    /// Com tamanho: Valores[tamanhoId] é o valor do sabor nesse tamanho (ausente = sabor indisponível).
    /// Sem tamanho: ValorUnitario é o valor único do sabor.
    /// </summary>
    public class PizzaSabor
    {
        public int ProdutoId { get; set; }
        public string Nome { get; set; } = string.Empty;
        public decimal ValorUnitario { get; set; }
        public Dictionary<int, decimal> Valores { get; set; } = new();
    }

    /// <summary>
    /// Cardápio de pizza com as regras de cálculo: valor do maior sabor ou média
    /// dos sabores, e máximo de sabores por tamanho.
    /// </summary>
    public class PizzaCardapio
    {
        /// <summary>
        /// Limit used when the menu has no sizes.
        /// </summary>
        public const int MaximoSaboresSemTamanho = 2;

        public List<PizzaTamanho> Tamanhos { get; set; } = new();
        public List<PizzaSabor> Sabores { get; set; } = new();
        public bool ValorMaior { get; set; }

        /// <summary>
        /// Any size in the list switches prices to per-size values.
        /// </summary>
        public bool UsaTamanho => Tamanhos.Count > 0;

        public PizzaSabor? Sabor(int produtoId) =>
            Sabores.FirstOrDefault(s => s.ProdutoId == produtoId);

        /// <summary>Valor do sabor no tamanho informado; null = indisponível.</summary>
        public decimal? ValorSabor(PizzaSabor? sabor, PizzaTamanho? tamanho)
        {
            if (sabor == null) return null;
            // Without sizes the single price applies and the size argument is ignored.
            if (!UsaTamanho) return sabor.ValorUnitario;
            if (tamanho == null) return null;
            // A flavour with no price for the size counts as unavailable, not as zero.
            return sabor.Valores.TryGetValue(tamanho.Id, out var valor) ? valor : (decimal?)null;
        }

        public int MaximoSabores(PizzaTamanho? tamanho) =>
            !UsaTamanho ? MaximoSaboresSemTamanho : Math.Max(tamanho?.MaximoSabores ?? 1, 1);

        /// <summary>
        /// Most expensive flavour or plain average, e.g. 40 and 50 give 50 or 45.00.
        /// </summary>
        public decimal CalcularValor(IReadOnlyCollection<decimal> valoresSabores)
        {
            // No flavours means a value of zero rather than a division by zero.
            if (valoresSabores.Count == 0) return 0m;
            // Average uses decimal division; 10, 10 and 11 give 10.333..., rounded below to 10.33.
            var total = ValorMaior ? valoresSabores.Max() : valoresSabores.Sum() / valoresSabores.Count;
            // Midpoints round away from zero, so 45.125 becomes 45.13 and not the banker's 45.12.
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Escolha de pizza feita pelo operador no PDV.</summary>
    public class PizzaEscolha
    {
        public int? TamanhoId { get; set; }
        public string? TamanhoNome { get; set; }
        public decimal Valor { get; set; }
        /// <summary>1.º sabor = principal; demais = metades (ordem escolhida).</summary>
        public List<PizzaSaborEscolhido> Sabores { get; set; } = new();

        public List<int> SaboresIds => Sabores.Select(s => s.ProdutoId).ToList();

        /// <summary>Ex.: "PIZZA CALABRESA GRANDE + FRANGO".</summary>
        public string Descricao(string nomePrincipal)
        {
            var texto = nomePrincipal.Trim();
            if (!string.IsNullOrWhiteSpace(TamanhoNome))
                texto += " " + TamanhoNome.Trim().ToUpperInvariant();

            // Repeats of the main flavour are skipped, so a whole pizza of one flavour adds no
            // suffix.
            var principalId = Sabores.Count > 0 ? Sabores[0].ProdutoId : 0;
            foreach (var sabor in Sabores.Skip(1).Where(s => s.ProdutoId != principalId))
                texto += " + " + NomeCurto(sabor.Nome).ToUpperInvariant();

            return texto;
        }

        public static string NomeCurto(string nome)
        {
            var t = (nome ?? string.Empty).Trim();
            // "PIZZA DE " is tested first; otherwise "PIZZA " would leave "DE ..." behind.
            foreach (var prefixo in new[] { "PIZZA DE ", "PIZZA " })
            {
                // Strips the prefix only when text follows, so a name that is just "PIZZA " stays
                // as is.
                if (t.Length > prefixo.Length &&
                    t.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(prefixo.Length).Trim();
            }
            return t;
        }
    }

    /// <summary>Sabor escolhido (snapshot de id e nome para impressão).</summary>
    public class PizzaSaborEscolhido
    {
        public int ProdutoId { get; set; }
        public string Nome { get; set; } = string.Empty;
    }

    /// <summary>Ajustes de cupom para itens de pizza.</summary>
    public static class PizzaCupom
    {
        public const int MaxDescricao = 120;

        /// <summary>Preenche dados de pizza e descrição da linha no cupom.</summary>
        public static void PreencherItem(CupomItem item, Produto produto)
        {
            if (produto.Pizza != null)
            {
                var descricao = produto.Pizza.Descricao(produto.Nome ?? string.Empty).Trim();
                // Cut at 120 characters to fit the receipt line.
                if (descricao.Length > MaxDescricao)
                    descricao = descricao.Substring(0, MaxDescricao);
                item.Descricao = string.IsNullOrEmpty(descricao) ? null : descricao;
                // Name follows the description, keeping the old name when the description is
                // empty.
                item.Nome = item.Descricao ?? item.Nome;
                item.TamanhoId = produto.Pizza.TamanhoId;
                var ids = produto.Pizza.SaboresIds;
                // An empty flavour list leaves SaboresJson untouched.
                if (ids.Count > 0)
                    item.SaboresJson = JsonConvert.SerializeObject(ids);
                return;
            }

            // Item normal: usa o nome do produto como descrição da linha no cupom
            var nome = (produto.Nome ?? string.Empty).Trim();
            if (nome.Length > MaxDescricao)
                nome = nome.Substring(0, MaxDescricao);
            // An empty product name keeps whatever description and name the item already had.
            if (!string.IsNullOrEmpty(nome))
            {
                item.Descricao = nome;
                item.Nome = nome;
            }
        }

        /// <summary>
        /// Reads back the ids written by PreencherItem; empty or malformed JSON yields an empty
        /// list.
        /// </summary>
        public static List<int> SaboresIds(CupomItem item)
        {
            if (string.IsNullOrWhiteSpace(item.SaboresJson))
                return new List<int>();
            try
            {
                return JsonConvert.DeserializeObject<List<int>>(item.SaboresJson) ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }
    }
}
