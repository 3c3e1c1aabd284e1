/*
 * Shows the open tabs (comandas) and lets the operator pick one to load into the current sale. The
 * constructor reads the open tabs from the database once and keeps them in memory, and typing in
 * the code box re-filters that list as a prefix match. Enter, the load button, a double-click or
 * Enter inside the list all end in Confirmar. Confirmar checks the tab with
 * ComandaPdvServico.ValidarParaVenda and the caller's already-in-sale predicate, then sets
 * ComandaSelecionada and closes with a true result. Escape or cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    public partial class LerComandaDialog : Window
    {
        /// <summary>
        /// Used for the "HH:mm" opening time and the currency total shown in each row.
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Caller-supplied test that takes a tab Id and tells whether that tab is already in the
        /// current sale. It dims the row and is also passed to the sale validation.
        /// </summary>
        private readonly Func<int, bool> _jaNaVenda;
        /// <summary>
        /// Snapshot read once in the constructor; filtering and lookup never query the database
        /// again.
        /// </summary>
        private readonly List<Comanda> _abertas;

        /// <summary>
        /// Set only after validation passes, right before DialogResult becomes true, so it stays
        /// null on cancel.
        /// </summary>
        public Comanda? ComandaSelecionada { get; private set; }

        public LerComandaDialog(DatabaseHelper db, Func<int, bool> jaNaVenda)
        {
            InitializeComponent();
            _jaNaVenda = jaNaVenda;
            // Tabs whose normalized number parses as an int sort by that integer, so normalized
            // values 2 and 10 come out 2, 10 rather than in string order. Tabs that don't parse go
            // last via int.MaxValue, and ties are broken by the raw number.
            _abertas = db.BuscarComandasAbertas()
                .OrderBy(c =>
                    int.TryParse(ComandaPdvServico.NormalizarNumero(c.Comanda_Numero), out var n)
                        ? n
                        : int.MaxValue)
                .ThenBy(c => c.Comanda_Numero)
                .ToList();

            // Fills the list with every open tab before the window is shown.
            Filtrar(string.Empty);
            // Puts keyboard focus in the code box once the window has loaded, so the operator can
            // type right away.
            Loaded += (_, _) => TxtCodigo.Focus();
        }

        /// <summary>
        /// Keeps tabs whose normalized number starts with the normalized text, using ordinal
        /// comparison; an empty filter keeps them all. The rows are rebuilt on every call, so the
        /// already-in-sale flag is asked again each time.
        /// </summary>
        private void Filtrar(string texto)
        {
            var filtro = ComandaPdvServico.NormalizarNumero(texto);
            var linhas = _abertas
                .Where(c => filtro.Length == 0
                    || ComandaPdvServico.NormalizarNumero(c.Comanda_Numero!)
                        .StartsWith(filtro, StringComparison.Ordinal))
                .Select(c => new LinhaComanda(c, _jaNaVenda(c.Id))).ToList();
            LstComandas.ItemsSource = linhas;
            LblVazio.Visibility = linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Tells "no open tabs at all" apart from "none match", while the header always counts
            // all open tabs, not the filtered ones.
            LblVazio.Text = _abertas.Count == 0
                ? "Nenhuma comanda aberta."
                : "Nenhuma comanda aberta com esse número.";
            LblLista.Text = $"COMANDAS ABERTAS ({_abertas.Count})";
        }

        private void TxtCodigo_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Hides any earlier error as soon as the code is edited.
            LblErro.Visibility = Visibility.Collapsed;
            Filtrar(TxtCodigo.Text);
        }

        private void TxtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CarregarPorCodigo();
            }
            else if (e.Key == Key.Down && LstComandas.Items.Count > 0)
            {
                e.Handled = true;
                LstComandas.SelectedIndex = 0;
                (LstComandas.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
            }
        }

        /// <summary>
        /// Unlike the prefix filter, Enter needs an exact normalized match: typing "1" may list 1,
        /// 10 and 12, but only the tab whose number normalizes to "1" is loaded.
        /// </summary>
        private void CarregarPorCodigo()
        {
            var codigo = TxtCodigo.Text.Trim();
            if (codigo.Length == 0)
            {
                // Enter sem código: confirma o item destacado, se houver
                if (LstComandas.SelectedItem is LinhaComanda l)
                    Confirmar(l.Comanda);
                return;
            }

            var alvo = ComandaPdvServico.NormalizarNumero(codigo);
            var comanda = _abertas.FirstOrDefault(c =>
                ComandaPdvServico.NormalizarNumero(c.Comanda_Numero!) == alvo);
            if (comanda == null)
            {
                MostrarErro($"Comanda \"{codigo}\" não encontrada ou já fechada.");
                // Selects the rejected code so the next keystrokes replace it.
                TxtCodigo.SelectAll();
                return;
            }
            Confirmar(comanda);
        }

        /// <summary>
        /// Every way of choosing a tab ends here, so the sale check runs once, in one place.
        /// </summary>
        private void Confirmar(Comanda comanda)
        {
            var erro = ComandaPdvServico.ValidarParaVenda(comanda, _jaNaVenda(comanda.Id));
            if (erro != null)
            {
                MostrarErro(erro);
                return;
            }
            ComandaSelecionada = comanda;
            DialogResult = true;
        }

        private void MostrarErro(string mensagem)
        {
            LblErro.Text = mensagem;
            LblErro.Visibility = Visibility.Visible;
            TxtCodigo.Focus();
        }

        private void LstComandas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstComandas.SelectedItem is LinhaComanda l)
                Confirmar(l.Comanda);
        }

        private void Carregar_Click(object sender, RoutedEventArgs e)
        {
            // With an empty box the button confirms the highlighted row; otherwise it looks the
            // typed code up.
            if (TxtCodigo.Text.Trim().Length == 0 && LstComandas.SelectedItem is LinhaComanda l)
                Confirmar(l.Comanda);
            else
                CarregarPorCodigo();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// PreviewKeyDown reaches the window before the focused control. Enter is taken here only
        /// when focus is inside the list, so Enter in the code box still reaches TxtCodigo_KeyDown.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
            else if (e.Key == Key.Enter && LstComandas.IsKeyboardFocusWithin
                && LstComandas.SelectedItem is LinhaComanda l)
            {
                e.Handled = true;
                Confirmar(l.Comanda);
            }
        }

        /// <summary>
        /// Display row that precomputes the strings the list binds to.
        /// </summary>
        private sealed class LinhaComanda
        {
            public LinhaComanda(Comanda comanda, bool jaNaVenda)
            {
                Comanda = comanda;
                JaNaVenda = jaNaVenda;
                // Falls back to the database Id when the tab has no number.
                Numero = comanda.Comanda_Numero ?? comanda.Id.ToString();
                Titulo = string.IsNullOrWhiteSpace(comanda.MesaNome) ? "Comanda avulsa" : comanda.MesaNome!;
                if (!string.IsNullOrWhiteSpace(comanda.ClienteNome))
                    Titulo += " · " + comanda.ClienteNome;

                // For three items, opened at 14:05 with part already paid, Detalhe reads "3 itens
                // · aberta às 14:05 · pagamento parcial". If AbertoEm doesn't parse, the time part
                // is left out.
                var partes = new List<string> { comanda.Itens.Count == 1 ? "1 item" : $"{comanda.Itens.Count} itens" };
                if (DateTime.TryParse(comanda.AbertoEm, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                        out var aberto))
                    partes.Add("aberta às " + aberto.ToLocalTime().ToString("HH:mm", Br));
                // Amounts below one cent count as nothing paid.
                if (comanda.TotalPago > 0.009m)
                    partes.Add("pagamento parcial");
                Detalhe = string.Join(" · ", partes);
                // Sum of the item subtotals, with nothing deducted for partial payments, formatted
                // as Brazilian currency.
                Total = comanda.Itens.Sum(i => i.SubTotal).ToString("C", Br);
            }

            public Comanda Comanda { get; }
            public bool JaNaVenda { get; }
            public string Numero { get; }
            public string Titulo { get; }
            public string Detalhe { get; }
            public string Total { get; }
            /// <summary>
            /// Rows already in the sale are drawn at half opacity.
            /// </summary>
            public double Opacidade => JaNaVenda ? 0.5 : 1.0;
        }
    }
}
