using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PDV.Core.Application.DTOs.Caixa;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Pódio de produtos vendidos.
    /// </summary>
    public partial class RankingProdutosView : UserControl
    {
        public RankingProdutosView() => InitializeComponent();
    }

    /// <summary>Medalha do pódio: 1º ouro, 2º prata, 3º bronze; do 4º em diante nenhuma.</summary>
    public enum Medalha { Nenhuma, Ouro, Prata, Bronze }

    public class RankingProdutosViewModel : ObservableObject
    {
        private const int TamanhoRanking = 10;
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        /// <param name="periodoTitulo">Como a base se chama — "do caixa" / "do mês" —
        /// já com o artigo.</param>
        /// <param name="periodoCampeao">O período que completa "Campeão do …"
        /// ("caixa", "mês").</param>
        public RankingProdutosViewModel(string periodoTitulo, string periodoCampeao, string textoVazio)
        {
            _periodoTitulo = periodoTitulo;
            _periodoCampeao = periodoCampeao;
            TextoVazio = textoVazio;
        }

        private readonly string _periodoTitulo;
        private readonly string _periodoCampeao;

        private List<ProdutoVendidoTurno> _produtos = new();
        private bool _porQuantidade = true;

        /// <summary>Os três primeiros, do 1º ao 3º. Vazia se não há venda.</summary>
        public ObservableCollection<RankingLinha> Podio { get; } = new();

        /// <summary>Do 4º ao 10º, em lista.</summary>
        public ObservableCollection<RankingLinha> Demais { get; } = new();

        /// <summary>Quantos produtos diferentes foram vendidos.</summary>
        public string QtdProdutosText => _produtos.Count.ToString();

        /// <summary>
        /// Counts at most ten even when more products were sold, e.g. "Top 3 do caixa" with three
        /// products.
        /// </summary>
        public string Titulo => $"Top {Math.Min(TamanhoRanking, _produtos.Count)} {_periodoTitulo}";

        /// <summary>Linha de apoio com o contexto do número em destaque — quantos
        /// produtos foram vendidos e a participação do top no faturamento em itens.</summary>
        public string Resumo { get; private set; } = string.Empty;

        /// <summary>Critério do ranking: quantidade vendida ou, se falso, faturamento.</summary>
        public bool PorQuantidade
        {
            get => _porQuantidade;
            set
            {
                // Rebuilds only on a real change; SetProperty returning false skips the extra
                // rebuild a bound RadioButton pair would otherwise trigger.
                if (!SetProperty(ref _porQuantidade, value)) return;
                OnPropertyChanged(nameof(PorFaturamento));
                Montar();
            }
        }

        /// <summary>Par de <see cref="PorQuantidade"/>, para ligar um RadioButton
        /// a cada critério.</summary>
        public bool PorFaturamento
        {
            get => !_porQuantidade;
            // Setting false here flips the ranking to quantity, so only the RadioButton that turns
            // on needs to drive the change.
            set => PorQuantidade = !value;
        }

        /// <summary>Mensagem de "sem o que mostrar", definida por quem instancia a tela.</summary>
        public string TextoVazio { get; }

        public bool Vazio => Podio.Count == 0;
        public bool TemDemais => Demais.Count > 0;

        public void Carregar(IEnumerable<ProdutoVendidoTurno> produtos)
        {
            _produtos = produtos.ToList();
            Montar();
        }

        private void Montar()
        {
            // Total of all products sold, not just the top ten, so shares below are measured
            // against the whole period.
            var faturamentoItens = _produtos.Sum(p => p.Total);
            // Sorts by the chosen criterion and breaks ties by the other one, so two products with
            // the same quantity are ordered by revenue and the reverse; fully equal items keep
            // their input order, since LINQ ordering is stable.
            var ranking = _produtos
                .OrderByDescending(p => PorQuantidade ? p.Quantidade : p.Total)
                .ThenByDescending(p => PorQuantidade ? p.Total : p.Quantidade)
                .Take(TamanhoRanking)
                .ToList();
            // The leader is the first item's value in the active criterion, which is the largest
            // in the list, so every bar lands in 0–100; e.g. leader 40 un and an item with 10 un
            // gives a bar of 25. With no sales it stays 0 and bars fall back to 0.
            var lider = ranking.Count == 0 ? 0m : (PorQuantidade ? ranking[0].Quantidade : ranking[0].Total);

            Podio.Clear();
            Demais.Clear();
            for (var i = 0; i < ranking.Count; i++)
            {
                var linha = new RankingLinha(i + 1, ranking[i], PorQuantidade, lider, faturamentoItens, _periodoCampeao);
                (i < 3 ? Podio : Demais).Add(linha);
            }

            // Participação do top no faturamento em itens, em porcentagem.
            var share = faturamentoItens > 0 ? ranking.Sum(p => p.Total) / faturamentoItens * 100m : 0m;
            // Empty when nothing was sold, so the screen shows only TextoVazio; with products,
            // share is the top's slice of item revenue, e.g. 300 out of 1200 gives "25%".
            Resumo = _produtos.Count == 0
                ? string.Empty
                : (_produtos.Count == 1
                    ? "1 produto vendido"
                    : $"{_produtos.Count} produtos diferentes vendidos")
                  + "  ·  o top responde por " + share.ToString("0.#", Br) + "% do faturamento em itens";

            // These properties are computed from the collections and lists, so they raise no
            // notifications themselves and must be announced after each rebuild.
            OnPropertyChanged(nameof(Vazio));
            OnPropertyChanged(nameof(TemDemais));
            OnPropertyChanged(nameof(QtdProdutosText));
            OnPropertyChanged(nameof(Titulo));
            OnPropertyChanged(nameof(Resumo));
        }
    }

    /// <summary>Uma linha do ranking, já formatada para a tela.</summary>
    public class RankingLinha
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        public RankingLinha(int posicao, ProdutoVendidoTurno p, bool porQuantidade, decimal lider, decimal faturamentoItens, string periodoCampeao)
        {
            Posicao = posicao;
            Nome = p.Nome;
            // Only the first three positions get a medal; from fourth place on the value is
            // Nenhuma.
            Medalha = posicao switch { 1 => Medalha.Ouro, 2 => Medalha.Prata, 3 => Medalha.Bronze, _ => Medalha.Nenhuma };
            CampeaoTexto = "Campeão do " + periodoCampeao;

            var quantidade = FormatarQuantidade(p.Quantidade, p.Unidade);
            var valor = p.Total.ToString("C", Br);
            var cupons = p.Cupons == 1 ? "1 cupom" : $"{p.Cupons} cupons";

            // O critério que ordena vem como valor principal; o outro, como secundário.
            ValorPrincipal = porQuantidade ? quantidade : valor;
            ValorSecundario = porQuantidade ? valor : quantidade;
            // Average price is Total divided by Quantidade; e.g. 30,00 over 1,5 kg gives R$ 20,00.
            // Zero quantity shows R$ 0,00 instead of dividing by zero.
            Detalhe = cupons + "  ·  média " +
                      (p.Quantidade > 0 ? p.Total / p.Quantidade : 0m).ToString("C", Br);

            // A barra é proporcional ao líder do ranking.
            var metrica = porQuantidade ? p.Quantidade : p.Total;
            Barra = lider > 0 ? (double)(metrica / lider * 100m) : 0;

            // Participação medida sobre o faturamento em itens.
            var share = faturamentoItens > 0 ? p.Total / faturamentoItens * 100m : 0m;
            Participacao = share.ToString("0.#", Br) + "% do faturamento";
        }

        public int Posicao { get; }
        public string PosicaoTexto => $"{Posicao}º";
        public string Nome { get; }
        public Medalha Medalha { get; }

        /// <summary>Destaque do 1º lugar.</summary>
        public bool Campeao => Posicao == 1;
        /// <summary>"Campeão do caixa" / "Campeão do mês".</summary>
        public string CampeaoTexto { get; }

        /// <summary>O critério que ordenou a linha.</summary>
        public string ValorPrincipal { get; }
        /// <summary>O outro critério.</summary>
        public string ValorSecundario { get; }
        public string Detalhe { get; }
        /// <summary>0–100, proporcional ao líder do ranking.</summary>
        public double Barra { get; }
        /// <summary>Percentual do faturamento em itens, com uma casa decimal.</summary>
        public string Participacao { get; }

        /// <summary>Quantidade vendida com a unidade do produto — "1,5 kg", "300 g".
        /// Produto sem unidade cadastrada cai no padrão "un".</summary>
        private static string FormatarQuantidade(decimal quantidade, string? unidade)
        {
            // The unit is trimmed and lowercased so "KG " and "kg" display the same.
            var u = string.IsNullOrWhiteSpace(unidade) ? "un" : unidade.Trim().ToLowerInvariant();
            // Whole quantities show with no decimals ("3 un"), fractional ones with up to three
            // ("1,5 kg"), in pt-BR format.
            var decimais = quantidade == decimal.Truncate(quantidade) ? "0" : "0.###";
            return quantidade.ToString(decimais, Br) + " " + u;
        }
    }
}
