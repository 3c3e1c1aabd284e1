/*
 * Runs a dialog for entering a quote. The window creates a NovoOrcamentoViewModel, sets it as the
 * DataContext and starts its loading once the window is Loaded. Three row classes format clients,
 * items and payment installments for display in pt-BR. Product lookup opens a modal
 * BuscaProdutoWindow, whose callback passes the chosen product and quantity to the view model, and
 * removing rows, adding installments and saving are also done by the view model. The view model
 * reports results through its Mensagem event, which the window shows as message boxes, and a
 * successful save closes the dialog with DialogResult true.
 */
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf
{
    // ═════════════════════════════════════════════════════════════════════════
    // MODELOS DE LINHA  (usados só pela janela – não dependem do ViewModel)
    // ═════════════════════════════════════════════════════════════════════════

    public class OrcamentoClienteItem
    {
        public OrcamentoClienteItem(Cliente c) { Cliente = c; }
        public Cliente Cliente { get; }
        /// <summary>
        /// Shows only RazaoSocial when CpfCnpj is null, empty or whitespace; otherwise it adds the
        /// document after a dash separator. ToString returns the same text, so controls with no
        /// display path still show it.
        /// </summary>
        public string Display =>
            string.IsNullOrWhiteSpace(Cliente.CpfCnpj)
                ? Cliente.RazaoSocial
                : $"{Cliente.RazaoSocial}  –  {Cliente.CpfCnpj}";
        public override string ToString() => Display;
    }

    public class ItemOrcamentoLinha
    {
        public int ProdutoId { get; set; }
        public string ProdutoNome { get; set; } = string.Empty;
        public string Unidade { get; set; } = "UN";
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal Desconto { get; set; }
        /// <summary>
        /// The discount is one amount taken off the whole line, not per unit: 3 × 10,00 − 5,00
        /// gives 25,00.
        /// </summary>
        public decimal Subtotal => Quantidade * ValorUnitario - Desconto;

        /// <summary>
        /// G29 drops the trailing zeros of the decimal, so a quantity of 2.500 shows as "2,5" and 3
        /// shows as "3". The other text properties use F2, which gives two decimal places with the
        /// pt-BR comma.
        /// </summary>
        public string Qtd => Quantidade.ToString("G29", _pt);
        public string VUnit => ValorUnitario.ToString("F2", _pt);
        public string Desc => Desconto.ToString("F2", _pt);
        public string Total => Subtotal.ToString("F2", _pt);
        private static readonly CultureInfo _pt = CultureInfo.GetCultureInfo("pt-BR");
    }

    public class FaturaOrcamentoLinha
    {
        public string TipoPagamento { get; set; } = "01";
        public decimal Valor { get; set; }
        public string Vencimento { get; set; } = string.Empty;

        /// <summary>
        /// Maps the stored payment code to its label. Any code that is not listed, including an
        /// empty string, falls to "Outros".
        /// </summary>
        public string Forma => TipoPagamento switch
        {
            "01" => "Dinheiro",
            "03" => "Cartão Crédito",
            "04" => "Cartão Débito",
            "17" => "PIX",
            "05" => "Crediário",
            "15" => "Boleto",
            _ => "Outros",
        };

        public string ValorFormatado => Valor.ToString("F2", CultureInfo.GetCultureInfo("pt-BR"));
    }

    // ═════════════════════════════════════════════════════════════════════════
    // JANELA – Orçamento Desktop
    // ═════════════════════════════════════════════════════════════════════════

    public partial class NovoOrcamentoWindow : Window
    {
        private readonly DatabaseHelper _dbHelper;
        private readonly NovoOrcamentoViewModel _vm;

        public NovoOrcamentoWindow(
            ApiClient api,
            DatabaseHelper dbHelper,
            OrcamentoLocal? orcamentoExistente = null)
        {
            // Must run first so that named controls such as LblTitulo exist before the title is
            // changed.
            InitializeComponent();
            _dbHelper = dbHelper;
            _vm = new NovoOrcamentoViewModel(api, dbHelper, orcamentoExistente);
            // Subscribes before initialization starts, so messages raised while loading still
            // reach the user.
            _vm.Mensagem += OnMensagem;
            DataContext = _vm;

            // Título dinâmico caso esteja editando
            if (orcamentoExistente is not null)
                LblTitulo.Text = $"Editar Orçamento {orcamentoExistente.NumeroFormatado}";

            // Inicializa dados ao carregar a janela
            Loaded += async (_, _) => await _vm.InicializarAsync();
        }

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            MessageBox.Show(mensagem, titulo, MessageBoxButton.OK,
                erro ? MessageBoxImage.Error : MessageBoxImage.Information);
        }

        // ═════════════════════════════════════════════════════════════════════
        // BUSCA E ADIÇÃO DE PRODUTO
        //
        //   BuscaProdutoWindow devolve o Produto escolhido via callback:
        //       Action<Produto, decimal quantidade, string obs, List<int> adicionaisIds>
        //
        //   → Aqui o callback recebe o Produto já selecionado e a quantidade
        //     e adiciona direto ao orçamento.
        // ═════════════════════════════════════════════════════════════════════

        private void AbrirBuscaProduto()
        {
            string termo = TxtCodigo.Text.Trim();

            var win = new BuscaProdutoWindow(
                _dbHelper,
                // Callback: recebe o produto já escolhido pelo usuário
                (produto, quantidade, obs, adicionaisIds) =>
                {
                    _vm.AdicionarItem(produto, quantidade);
                },
                termo,
                null,
                false,
                false)
            {
                Owner = this
            };

            // ShowDialog blocks until the search closes, so the clear and refocus below run only
            // after any chosen item has already been added.
            win.ShowDialog();

            // Após fechar o dialog, mantém foco no campo de código para
            // permitir que o operador digite rapidamente o próximo produto.
            TxtCodigo.Clear();
            TxtCodigo.Focus();
        }

        private void BuscarProduto_Click(object sender, RoutedEventArgs e)
            => AbrirBuscaProduto();

        // Enter abre a busca com o termo digitado
        private void Codigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AbrirBuscaProduto();
                e.Handled = true;
            }
        }

        private void RemoverItem_Click(object sender, RoutedEventArgs e)
        {
            // The remove button sits inside a row template, so its DataContext is the row to
            // remove. Any other DataContext is ignored.
            if (sender is FrameworkElement fe && fe.DataContext is ItemOrcamentoLinha item)
                _vm.RemoverItem(item);
        }

        private void RemoverFatura_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is FaturaOrcamentoLinha fat)
                _vm.RemoverFatura(fat);
        }

        private void Parcela_Click(object sender, RoutedEventArgs e)
            => _vm.AdicionarParcela();

        private async void Salvar_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set only when SalvarAsync reports success, so a failed save keeps
            // the window open for correction.
            bool ok = await _vm.SalvarAsync();
            if (ok)
            {
                DialogResult = true;
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // Atalhos de teclado globalmente
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels down from the window, so these shortcuts fire even while a
            // text box has focus, and Handled keeps the key from reaching that box. F10 calls the
            // async save handler, which returns here at its first await, before the save has
            // finished.
            switch (e.Key)
            {
                case Key.F6:
                    AbrirBuscaProduto();
                    e.Handled = true;
                    break;
                case Key.F10:   // Salvar
                    Salvar_Click(sender, e);
                    e.Handled = true;
                    break;
                // Cancels the same way as the cancel button, closing with DialogResult false.
                case Key.Escape:
                    DialogResult = false;
                    e.Handled = true;
                    break;
            }
        }
    }
}
