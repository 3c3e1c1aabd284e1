/*
 * A WPF dialog in which the user picks a pizza size and flavours for a product, then gets back a
 * priced copy of that product. The constructor starts the selection with the source product's
 * flavour and may preselect a size. Each later action (size click, flavour toggle, search text)
 * changes `_tamanho` or `_escolhidos` and then rebuilds the bound lists and labels from that
 * state. Prices come from `PizzaCardapio.ValorSabor` for each flavour and size, and from
 * `CalcularValor` over the list. On confirm, the product is cloned, renamed, repriced and exposed
 * through `ProdutoResultado`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Seleção de tamanho e sabores de uma pizza.
    ///
    /// Um sabor sem preço no tamanho escolhido aparece como indisponível e não pode ser escolhido.
    /// O sabor do produto de origem é sempre o primeiro e não pode ser retirado.
    /// </summary>
    public partial class PizzaSaboresDialog : Window
    {
        /// <summary>
        /// The pt-BR culture is used for upper-casing, currency formatting and the case-insensitive
        /// ordering of flavour names.
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        private readonly Produto _produto;
        private readonly PizzaCardapio _cardapio;
        /// <summary>
        /// Flavours are kept in the order they were picked, with `_principal` at index 0; the
        /// fraction labels and the trimming on a size change rely on this order.
        /// </summary>
        private readonly List<PizzaSabor> _escolhidos = new List<PizzaSabor>();
        private readonly PizzaSabor _principal;
        /// <summary>
        /// Stays null until a size is picked or preselected; it only gates anything when
        /// `cardapio.UsaTamanho` is true.
        /// </summary>
        private PizzaTamanho? _tamanho;

        /// <summary>Pizza resultante (nome + valor + escolha da pizza), pronta para ir ao carrinho.</summary>
        public Produto ProdutoResultado { get; private set; }

        public PizzaSaboresDialog(Produto produto, PizzaCardapio cardapio)
        {
            InitializeComponent();

            _produto = produto;
            _cardapio = cardapio;

            // Parses with the invariant culture, so "35.90" gives 35.90; on failure `valor` stays
            // 0. This value is only used when the menu has no flavour for the product.
            decimal.TryParse(produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor);
            _principal = cardapio.Sabor(produto.Id) ?? new PizzaSabor
            {
                ProdutoId = produto.Id,
                Nome = produto.Nome ?? "",
                ValorUnitario = valor
            };
            // The main flavour goes in first, and later code keeps it there: `AlternarSabor`
            // ignores it and `Tamanho_Click` always retains it.
            _escolhidos.Add(_principal);

            LblProduto.Text = (produto.Nome ?? "").ToUpper(Br);

            PnlTamanhos.Visibility = cardapio.UsaTamanho ? Visibility.Visible : Visibility.Collapsed;
            if (cardapio.UsaTamanho)
            {
                // A size counts as usable when it has a price for the main flavour. With exactly
                // one such size it is preselected; with zero or several, `AguardandoTamanho` stays
                // true until the user picks.
                var aceitam = cardapio.Tamanhos.Where(t => cardapio.ValorSabor(_principal, t) != null).ToList();
                if (aceitam.Count == 1) _tamanho = aceitam[0];
            }

            // Runs only after `_principal` and `_tamanho` are set, because every refresh step
            // reads them.
            Atualizar();

            // Search focus is set on `Loaded`, once the window is shown.
            Loaded += (_, _) => TxtBusca.Focus();
        }

        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------

        private int Maximo => _cardapio.MaximoSabores(_tamanho);
        /// <summary>
        /// While true, flavour buttons, search and the add button stay disabled.
        /// </summary>
        private bool AguardandoTamanho => _cardapio.UsaTamanho && _tamanho == null;

        /// <summary>
        /// Called after every state change; each step rebuilds its part of the screen from the
        /// fields rather than patching the previous display.
        /// </summary>
        private void Atualizar()
        {
            AtualizarCabecalho();
            AtualizarTamanhos();
            AtualizarEscolhidos();
            AtualizarSabores();
            AtualizarValor();
        }

        private void AtualizarCabecalho()
        {
            BadgeTamanho.Visibility = _tamanho != null ? Visibility.Visible : Visibility.Collapsed;
            LblTamanho.Text = _tamanho?.Nome.ToUpper(Br) ?? "";
            // Shows the selection against the limit, e.g. "2/3" with two flavours on a
            // three-flavour size.
            LblContador.Text = AguardandoTamanho
                ? "escolha o tamanho"
                : $"{_escolhidos.Count}/{Maximo}";
        }

        private void AtualizarTamanhos()
        {
            if (!_cardapio.UsaTamanho) return;

            LstTamanhos.ItemsSource = _cardapio.Tamanhos.Select(t =>
            {
                // A size's price and availability come from the main flavour alone; a size with no
                // price for it shows "Sem preço" and `Tamanho_Click` ignores it.
                var valor = _cardapio.ValorSabor(_principal, t);
                // Clamped only for display: a size with `MaximoSabores` 0 reads "até 1 sabor". The
                // real limit comes from `MaximoSabores(_tamanho)`.
                var teto = Math.Max(t.MaximoSabores, 1);
                var fatias = t.QuantidadePedacos > 0 ? $"{t.QuantidadePedacos} fatias · " : "";
                return new TamanhoCartao(
                    Tamanho: t,
                    Nome: t.Nome.ToUpper(Br),
                    Detalhe: $"{fatias}até {teto} {(teto == 1 ? "sabor" : "sabores")}",
                    Preco: valor.HasValue ? valor.Value.ToString("C2", Br) : "Sem preço",
                    Disponivel: valor != null,
                    Selecionado: _tamanho?.Id == t.Id
                );
            }).ToList();
        }

        private void AtualizarEscolhidos()
        {
            var total = _escolhidos.Count;
            // With three flavours, the fractions read "1/3", "2/3", "3/3". `Removivel` is false
            // only for the main flavour.
            LstEscolhidos.ItemsSource = _escolhidos.Select((s, i) => new SaborChip(
                ProdutoId: s.ProdutoId,
                Fracao: $"{i + 1}/{total}",
                Nome: s.Nome.ToUpper(Br),
                Removivel: s.ProdutoId != _principal.ProdutoId
            )).ToList();
        }

        private void AtualizarSabores()
        {
            TxtBusca.IsEnabled = !AguardandoTamanho;
            PlaceholderBusca.Text = AguardandoTamanho ? "Escolha o tamanho para buscar os sabores" : "Buscar sabor pelo nome";
            PlaceholderBusca.Visibility = string.IsNullOrEmpty(TxtBusca.Text) ? Visibility.Visible : Visibility.Collapsed;

            // Each search term must appear in the normalized name. For example, "cal mus" matches
            // "Calabresa com Mussarela", because accents and case are stripped on both sides.
            var termos = Normalizar(TxtBusca.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // With an empty menu, the list falls back to just the main flavour.
            var todos = _cardapio.Sabores.Count > 0 ? _cardapio.Sabores : new List<PizzaSabor> { _principal };

            var filtrados = todos.Where(s => termos.All(t => Normalizar(s.Nome).Contains(t))).ToList();

            // Contagem atingida e tamanho ainda não escolhido desabilitam os sabores.
            var lotado = _escolhidos.Count >= Maximo;

            // Once a size is picked, unavailable flavours sort to the end; inside each group,
            // names sort in pt-BR order, ignoring case.
            LstSabores.ItemsSource = filtrados
                .Select(s =>
                {
                    var valor = _cardapio.ValorSabor(s, _tamanho);
                    var selecionado = _escolhidos.Any(e => e.ProdutoId == s.ProdutoId);
                    // Before a size is picked, every card looks available but shows "—" and stays
                    // disabled.
                    var disponivel = AguardandoTamanho || valor != null;
                    var preco = AguardandoTamanho ? "—" : valor != null ? valor.Value.ToString("C2", Br) : "Indisponível";
                    // Already-selected cards stay enabled so they can be deselected even when the
                    // limit is reached.
                    var habilitado = selecionado || (!lotado && valor != null && !AguardandoTamanho);
                    return new SaborCartao(s, s.Nome.ToUpper(Br), preco, disponivel, habilitado, selecionado);
                })
                .OrderBy(c => _tamanho != null && !c.Disponivel ? 1 : 0)
                .ThenBy(c => c.Nome, StringComparer.Create(Br, true))
                .ToList();

            // Shows the filtered count while searching, e.g. "3 de 20".
            LblQtdSabores.Text = termos.Length == 0
                ? $"{todos.Count} sabores"
                : $"{filtrados.Count} de {todos.Count}";
        }

        private void AtualizarValor()
        {
            var valores = ValoresEscolhidos();
            // `valores` is null when any chosen flavour lacks a price for the current size, which
            // disables the add button.
            var pronto = !AguardandoTamanho && valores != null && valores.Count > 0;
            BtnAdicionar.IsEnabled = pronto;
            LblValor.Text = pronto ? _cardapio.CalcularValor(valores!).ToString("C2", Br) : "—";
        }

        private List<decimal> ValoresEscolhidos()
        {
            var valores = new List<decimal>();
            foreach (var sabor in _escolhidos)
            {
                var valor = _cardapio.ValorSabor(sabor, _tamanho);
                // One missing price voids the whole list instead of pricing a partial pizza.
                if (valor == null) return null;
                valores.Add(valor.Value);
            }
            return valores;
        }

        // ------------------------------------------------------------------
        // Ações
        // ------------------------------------------------------------------

        private void Tamanho_Click(object sender, RoutedEventArgs e)
        {
            // Clicks on unavailable size cards are ignored.
            if (sender is not Button botao || botao.DataContext is not TamanhoCartao cartao || !cartao.Disponivel)
                return;

            _tamanho = cartao.Tamanho;

            // Recorta a escolha ao novo teto, mantendo sempre o principal.
            var manter = _escolhidos
                .Where(s => s.ProdutoId == _principal.ProdutoId || _cardapio.ValorSabor(s, _tamanho) != null)
                .Take(Maximo)
                .ToList();
            // `manter` is materialized by `ToList` before `Clear`, so it survives the clear. For
            // example, the main flavour plus three others under a new two-flavour limit keeps the
            // main flavour and the earliest other one.
            _escolhidos.Clear();
            _escolhidos.AddRange(manter);

            Atualizar();
            TxtBusca.Focus();
        }

        private void Sabor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button botao && botao.DataContext is SaborCartao cartao)
                AlternarSabor(cartao.Sabor);
        }

        private void AlternarSabor(PizzaSabor sabor)
        {
            // The main flavour cannot be toggled, and nothing can be toggled before a size is
            // chosen.
            if (sabor.ProdutoId == _principal.ProdutoId || AguardandoTamanho) return;

            var existente = _escolhidos.FirstOrDefault(s => s.ProdutoId == sabor.ProdutoId);
            if (existente != null)
            {
                _escolhidos.Remove(existente);
            }
            else if (_escolhidos.Count >= Maximo || _cardapio.ValorSabor(sabor, _tamanho) == null)
            {
                // Adding is refused when the selection is full or the flavour has no price for the
                // size; the screen is left as it was.
                return;
            }
            else
            {
                _escolhidos.Add(sabor);
            }

            Atualizar();
        }

        private void RemoverSabor_Click(object sender, RoutedEventArgs e)
        {
            // The chip is resolved back to the flavour by `ProdutoId` in the current selection,
            // and the remove goes through the same toggle rules.
            if (sender is Button botao && botao.DataContext is SaborChip chip
                && _escolhidos.FirstOrDefault(s => s.ProdutoId == chip.ProdutoId) is { } sabor)
                AlternarSabor(sabor);
        }

        /// <summary>
        /// Only the flavour list depends on the search text, so only that list is rebuilt.
        /// </summary>
        private void Busca_Changed(object sender, TextChangedEventArgs e) => AtualizarSabores();

        /// <summary>Enter na busca escolhe o primeiro sabor que ainda couber na seleção.</summary>
        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(TxtBusca.Text))
            {
                // Takes the first card in displayed order, after sorting, so Enter picks what the
                // user sees at the top.
                var primeiro = (LstSabores.ItemsSource as IEnumerable<SaborCartao>)?
                    .FirstOrDefault(c => c.Habilitado && !c.Selecionado);

                if (primeiro != null)
                {
                    // The search is cleared before toggling, so the rebuilt list shows every
                    // flavour again.
                    TxtBusca.Clear();
                    AlternarSabor(primeiro.Sabor);
                }
                // Enter is consumed even with no match. The window handler only confirms with an
                // empty search, so Enter with text never adds the pizza.
                e.Handled = true;
            }
        }

        /// <summary>Esc apaga a busca corrente (ou cancela); Enter confirma a pizza.</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The first Escape clears a non-empty search; a second one cancels the dialog.
                if (!string.IsNullOrEmpty(TxtBusca.Text)) TxtBusca.Clear();
                else Cancelar_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && BtnAdicionar.IsEnabled && string.IsNullOrWhiteSpace(TxtBusca.Text))
            {
                Adicionar_Click(sender, e);
                e.Handled = true;
            }
        }

        private void Adicionar_Click(object sender, RoutedEventArgs e)
        {
            var valores = ValoresEscolhidos();
            // Repeats the checks that enable the add button, since this method is also reached
            // from the Enter key.
            if (AguardandoTamanho || valores == null || valores.Count == 0) return;

            var escolha = new PizzaEscolha
            {
                TamanhoId = _tamanho?.Id,
                TamanhoNome = _tamanho?.Nome,
                Sabores = _escolhidos.Select(s => new PizzaSaborEscolhido { ProdutoId = s.ProdutoId, Nome = s.Nome }).ToList(),
                Valor = _cardapio.CalcularValor(valores)
            };

            // A JSON round trip gives a separate `Produto`, so `_produto` is left unchanged; if
            // deserialization yields null, `_produto` itself is used.
            var clone = JsonConvert.DeserializeObject<Produto>(JsonConvert.SerializeObject(_produto)) ?? _produto;
            clone.Nome = escolha.Descricao(_produto.Nome ?? "");
            // Written with the invariant culture, the same format the constructor parses.
            clone.ValorUnitario = escolha.Valor.ToString(CultureInfo.InvariantCulture);
            clone.Pizza = escolha;
            // Clears the variation and grade fields on the copy.
            clone.VariacaoId = null;
            clone.StrGrade = null;

            ProdutoResultado = clone;
            // Setting `DialogResult` closes a window shown with `ShowDialog` and reports success.
            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>Minúsculo e sem acento, para a busca.</summary>
        private static string Normalizar(string texto) =>
            (texto ?? string.Empty).Trim().ToLowerInvariant()
            .Normalize(NormalizationForm.FormD).Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .Aggregate(new StringBuilder(), (sb, c) => sb.Append(c))
            .ToString().Normalize(NormalizationForm.FormC);

        // ------------------------------------------------------------------
        // Itens de apresentação
        // ------------------------------------------------------------------

        public record TamanhoCartao(
            PizzaTamanho Tamanho,
            string Nome,
            string Detalhe,
            string Preco,
            bool Disponivel,
            bool Selecionado
        );

        public record SaborChip(
            int ProdutoId,
            string Fracao,
            string Nome,
            bool Removivel
        )
        {
            /// <summary>
            /// Hides the remove button on the main flavour's chip.
            /// </summary>
            public Visibility VisibilidadeRemover => Removivel ? Visibility.Visible : Visibility.Collapsed;
        }

        public record SaborCartao(
            PizzaSabor Sabor,
            string Nome,
            string Preco,
            bool Disponivel,
            bool Habilitado,
            bool Selecionado
        )
        {
            /// <summary>
            /// Shows the check mark only on selected flavour cards.
            /// </summary>
            public Visibility VisibilidadeCheck => Selecionado ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
