/*
 * Modal picker for a product's add-ons, built over an AdicionaisPainel that fills PnlGrupos and
 * raises Alterado on changes. Each change recomputes the button label as base price plus the
 * selected add-ons and shows a hint for a group still below its minimum. Confirming asks the panel
 * to validate; a returned message keeps the dialog open, while success copies the selection into
 * Escolhidos and closes with true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf
{
    public partial class AdicionaisDialog : Window
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private readonly AdicionaisPainel _painel;
        private readonly decimal _valorBase;

        public List<AdicionalProduto> Escolhidos { get; private set; } = new();

        public AdicionaisDialog(
            string produtoNome,
            decimal valorBase,
            IEnumerable<AdicionalProduto> adicionais)
        {
            InitializeComponent();

            _valorBase = valorBase;
            LblProduto.Text = produtoNome + " · " + valorBase.ToString("C2", Br);

            _painel = new AdicionaisPainel(PnlGrupos, adicionais);
            _painel.Alterado += Atualizar;
            // Called directly once so the label and hint are filled before the user changes
            // anything.
            Atualizar();

            PreviewKeyDown += AdicionaisDialog_PreviewKeyDown;
            Loaded += (_, _) => _painel.FocarPrimeiro();
        }

        private void Atualizar()
        {
            // Example: base 10,00 with 2,50 of add-ons selected shows "[Enter] Adicionar · R$
            // 12,50" in pt-BR currency format.
            decimal total = _valorBase + _painel.ValorSelecionado;
            BtnConfirmar.Content = "[Enter] Adicionar · " + total.ToString("C2", Br);

            var grupoPendente = _painel.Pendente;
            LblAviso.Text = grupoPendente != null
                ? $"Escolha ao menos {grupoPendente.Minimo} em {grupoPendente.Nome}."
                : string.Empty;
        }

        /// <summary>
        /// PreviewKeyDown sees Enter and Escape before the focused controls inside the panel handle
        /// them.
        /// </summary>
        private void AdicionaisDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Confirmar();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
        }

        private void Confirmar()
        {
            var erro = _painel.Validar();
            if (erro is not null)
            {
                LblAviso.Text = erro;
                _painel.FocarPrimeiro();
                return;
            }

            // If the dialog is cancelled, Escolhidos stays the empty list it was initialized with.
            Escolhidos = _painel.SelecionadosDetalhe();
            DialogResult = true;
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e) => Confirmar();
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)  => DialogResult = false;
    }
}
