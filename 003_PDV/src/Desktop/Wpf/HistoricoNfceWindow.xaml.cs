/*
 * A WPF window that lists the NFC-e history from a HistoricoNfceViewModel bound as DataContext,
 * and lets the user filter it, transmit pending notes, reprint, edit the linked coupon, copy the
 * key and open the XML folder. The code-behind handles grid selection, keyboard shortcuts, the
 * context menu and button state, and hands the actual work to the view model. The view model
 * reports results through its Mensagem event, which is shown as dialogs owned by this window. The
 * _ocupado flag is shared by all of these: DefinirOcupado sets it around each awaited operation,
 * and every action and shortcut checks it first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Desktop.Forms.Vendas;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDataGridRow = System.Windows.Controls.DataGridRow;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Central operacional da NFC-e: histórico fiscal, transmissão de pendentes,
    /// reimpressão e ajuda visual dos principais atalhos.
    /// </summary>
    public partial class HistoricoNfceWindow : Window
    {
        private readonly DatabaseHelper _dbHelper;
        private readonly FiscalManager _fiscalManager;
        private readonly HistoricoNfceViewModel _vm;
        /// <summary>
        /// True while an awaited transmission, contingency send or reprint is running. It is only
        /// changed through DefinirOcupado, which keeps the button states in step with it.
        /// </summary>
        private bool _ocupado;

        public HistoricoNfceWindow(DatabaseHelper dbHelper, FiscalManager fiscalManager, string? modo = null)
        {
            InitializeComponent();

            _dbHelper = dbHelper;
            _fiscalManager = fiscalManager;

            _vm = new HistoricoNfceViewModel(dbHelper, fiscalManager, modo);
            // Subscribing here makes every view-model message appear as an error or information
            // dialog owned by this window.
            _vm.Mensagem += OnMensagem;
            DataContext = _vm;

            AppNavigationHelper.GarantirAplicacaoWpf();
            PreviewKeyDown += Window_PreviewKeyDown;
            // Selecting the first row and focusing the search box wait for Loaded, because the
            // grid and text box are not ready for focus inside the constructor.
            Loaded += (_, _) =>
            {
                if (_vm.Registros.Count > 0)
                    GridHistorico.SelectedIndex = 0;
                TxtBusca.Focus();
            };
        }

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            if (erro)
                DialogHelper.Erro(this, titulo, mensagem);
            else
                DialogHelper.Informacao(this, titulo, mensagem);
        }

        /// <summary>
        /// Selecionada is the grid's primary selected item, which single-item actions use.
        /// Selecionadas is a snapshot of every selected row, which multi-item transmission uses.
        /// </summary>
        private HistoricoItem? Selecionada => GridHistorico.SelectedItem as HistoricoItem;

        private List<HistoricoItem> Selecionadas =>
            GridHistorico.SelectedItems.Cast<HistoricoItem>().ToList();

        private void Recarregar()
        {
            // Selection is remembered by H.Id rather than by object, then reapplied to whatever
            // items Carregar leaves in Registros. For example, if ids {10, 12} were selected and
            // only 12 is still present, only that row ends up selected.
            var ids = Selecionadas.Select(i => i.H.Id).ToHashSet();
            _vm.Carregar();
            foreach (var item in _vm.Registros.Where(i => ids.Contains(i.H.Id)))
                GridHistorico.SelectedItems.Add(item);
            AtualizarBotoes();
        }

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            _vm.LimparBusca();
            TxtBusca.Focus();
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the filter at once. If exactly one record matches, it is selected and
            // focus moves into the grid. A second Enter then reaches Window_PreviewKeyDown with
            // focus off the TextBox and opens the record.
            if (e.Key == Key.Enter)
            {
                _vm.AplicarAgora();
                if (_vm.Registros.Count == 1)
                {
                    GridHistorico.SelectedItem = _vm.Registros[0];
                    FocarLinhaSelecionada();
                }
                e.Handled = true;
                return;
            }

            // Down arrow leaves the search box for the grid, selecting the first row when nothing
            // is selected yet.
            if (e.Key == Key.Down && _vm.Registros.Count > 0)
            {
                _vm.AplicarAgora();
                if (GridHistorico.SelectedItem == null && _vm.Registros.Count > 0)
                    GridHistorico.SelectedIndex = 0;
                FocarLinhaSelecionada();
                e.Handled = true;
            }
        }

        private void FocarLinhaSelecionada()
        {
            if (GridHistorico.SelectedItem == null)
                return;
            // ScrollIntoView followed by UpdateLayout makes the grid create the row container.
            // Under virtualization, ContainerFromItem returns null for rows that are off screen.
            // When no row exists, focus falls back to the grid itself.
            GridHistorico.ScrollIntoView(GridHistorico.SelectedItem);
            GridHistorico.UpdateLayout();
            if (GridHistorico.ItemContainerGenerator.ContainerFromItem(GridHistorico.SelectedItem)
                is WpfDataGridRow row)
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            else
                GridHistorico.Focus();
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            AtualizarBotoes();

        private void Grid_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking a row that is not selected replaces the selection with that row, so
            // the context menu acts on it. Right-clicking a row that is already selected keeps a
            // multi-selection intact for batch transmission.
            if (ItemsControl.ContainerFromElement(GridHistorico, e.OriginalSource as DependencyObject)
                is WpfDataGridRow row && !row.IsSelected)
            {
                GridHistorico.SelectedItems.Clear();
                row.IsSelected = true;
            }
        }

        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks that land inside a row open it; clicks on headers or empty space
            // are ignored.
            if (ItemsControl.ContainerFromElement(GridHistorico, e.OriginalSource as DependencyObject)
                is WpfDataGridRow)
            {
                AbrirSelecionada();
            }
        }

        private async void AbrirSelecionada()
        {
            // Chooses one action by priority: transmit if the note is pending, otherwise reprint,
            // otherwise show its details. This is shared by double-click and by Enter on the grid.
            var item = Selecionada;
            if (item == null || _ocupado)
                return;

            if (item.PodeTransmitir)
            {
                await TransmitirAsync(new List<HistoricoItem> { item });
                return;
            }
            if (item.PodeReimprimir)
            {
                // Reprinting goes through the normal click handler, so its validations and
                // confirmation dialog still apply.
                Reimprimir_Click(this, new RoutedEventArgs());
                return;
            }

            DialogHelper.Informacao(this, $"NFC-e nº {item.Numero}",
                $"Chave: {item.Chave}\nProtocolo: {item.Protocolo}\nSituação: {item.SituacaoTexto}\nEmissão: {item.DataEmissao}");
        }

        // ============ MENU DE CONTEXTO ============

        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            // Menu items are evaluated each time the menu opens. Transmit looks at the whole
            // selection, while reprint and edit look at the primary item. Copy key and open folder
            // stay available while busy.
            var item = Selecionada;
            bool livre = !_ocupado;
            MnuTransmitir.IsEnabled = livre && Selecionadas.Any(i => i.PodeTransmitir);
            MnuReimprimir.IsEnabled = livre && (item?.PodeReimprimir ?? false);
            // With no item, the lifted comparison null > 0 is false, so the item is disabled.
            MnuEditar.IsEnabled = livre && (item?.H.CupomId > 0);
            MnuCopiarChave.IsEnabled = !string.IsNullOrEmpty(item?.Chave);
            MnuAbrirPasta.IsEnabled = item?.TemXml ?? false;
        }

        // ============ BOTÕES ============

        private void AtualizarBotoes()
        {
            // Runs on selection change, on busy changes and after reload. The transmit label shows
            // the pending count only above one; for example, three selected pending notes give
            // "[F5] Transmitir (3)".
            var item = Selecionada;
            bool livre = !_ocupado;
            var pendentes = Selecionadas.Count(i => i.PodeTransmitir);

            BtnTransmitir.IsEnabled = livre && pendentes > 0;
            TxtBotaoTransmitir.Text = pendentes > 1 ? $"[F5] Transmitir ({pendentes})" : "[F5] Transmitir";
            BtnReimprimir.IsEnabled = livre && (item?.PodeReimprimir ?? false);
            BtnEditarCupom.IsEnabled = livre && (item?.H.CupomId > 0);
            BtnAbrirPasta.IsEnabled = item?.TemXml ?? false;
            // Sending contingency notes depends only on the busy flag, not on the selection.
            BtnEmitirContingencia.IsEnabled = livre;
        }

        private void DefinirOcupado(bool ocupado)
        {
            _ocupado = ocupado;
            // Setting the Cursor to null restores the inherited cursor.
            Cursor = ocupado ? Cursors.Wait : null;
            AtualizarBotoes();
        }

        private void Atualizar_Click(object sender, RoutedEventArgs e) => Recarregar();
        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        private async void Transmitir_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado)
                return;

            // Selected rows that cannot be transmitted are silently left out of the batch.
            var itens = Selecionadas.Where(i => i.PodeTransmitir).ToList();
            if (itens.Count == 0)
            {
                DialogHelper.Aviso(this, "Histórico NFC-e",
                    "Selecione uma ou mais NFC-e em contingência ou rejeitadas.");
                return;
            }

            await TransmitirAsync(itens);
        }

        /// <summary>
        /// Shared by the button, F5 and AbrirSelecionada. The finally block releases the busy state
        /// even when the view model throws.
        /// </summary>
        private async Task TransmitirAsync(List<HistoricoItem> itens)
        {
            DefinirOcupado(true);
            try
            {
                await _vm.TransmitirSelecionadosAsync(itens);
            }
            catch (Exception ex)
            {
                OnMensagem("Erro", ex.Message, true);
            }
            finally
            {
                DefinirOcupado(false);
            }
        }

        private async void EmitirContingencia_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado)
                return;

            // The count in the prompt is read from PendentesContingencia when the dialog is built.
            if (!DialogHelper.Confirmar(this, "Transmitir contingências",
                $"Enviar à SEFAZ as {_vm.PendentesContingencia} NFC-e emitidas em contingência?",
                "Transmitir", "Cancelar"))
                return;

            DefinirOcupado(true);
            try
            {
                await _vm.EmitirContingenciaAsync();
            }
            catch (Exception ex)
            {
                OnMensagem("Erro", ex.Message, true);
            }
            finally
            {
                DefinirOcupado(false);
            }
        }

        private void EditarCupom_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado)
                return;

            var item = Selecionada;
            if (item == null || item.H.CupomId <= 0)
            {
                DialogHelper.Aviso(this, "Editar cupom", "Selecione uma NFC-e para editar o cupom.");
                return;
            }

            try
            {
                // The edit form is shown modally. Recarregar then refreshes the list after the
                // form closes, keeping the same selection by id.
                var form = new FormEditarCupomFiscal(_dbHelper, _fiscalManager, item.H.CupomId)
                {
                    ShowInTaskbar = false
                };
                form.ShowDialog();
                Recarregar();
            }
            catch (Exception ex)
            {
                OnMensagem("Erro", $"Erro ao abrir edição: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Reached from the button, the menu, F4 and AbrirSelecionada. Each path passes the same
        /// checks: not busy, an item selected, reprint allowed, and user confirmation.
        /// </summary>
        private async void Reimprimir_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado)
                return;

            var item = Selecionada;
            if (item == null)
            {
                DialogHelper.Aviso(this, "Reimpressão", "Selecione uma NFC-e para reimprimir.");
                return;
            }
            if (!item.PodeReimprimir)
            {
                DialogHelper.Aviso(this, "Reimpressão",
                    "Esta NFC-e não pode ser reimpressa.");
                return;
            }
            if (!DialogHelper.Confirmar(this, "Reimprimir NFC-e",
                $"Deseja reimprimir a NFC-e nº {item.Numero}?", "Reimprimir", "Cancelar"))
                return;

            DefinirOcupado(true);
            try
            {
                await _vm.ReimprimirAsync(item);
            }
            catch (Exception ex)
            {
                OnMensagem("Reimpressão", ex.Message, true);
            }
            finally
            {
                DefinirOcupado(false);
            }
        }

        private void CopiarChave_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || string.IsNullOrEmpty(item.Chave))
                return;
            try
            {
                // Failures while setting the clipboard are caught and reported as an error dialog.
                Clipboard.SetText(item.Chave);
            }
            catch (Exception ex)
            {
                OnMensagem("Erro", $"Não foi possível copiar: {ex.Message}", true);
            }
        }

        private void AbrirPasta_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item != null && item.TemXml)
                AbrirPasta(item.H.CaminhoArquivoXml!);
        }

        private void AbrirPasta(string caminho)
        {
            try
            {
                // Opens the containing directory, not the XML file itself. The path is quoted so a
                // folder with spaces reaches explorer.exe as a single argument.
                var pasta = System.IO.Path.GetDirectoryName(caminho);
                if (!string.IsNullOrEmpty(pasta) && System.IO.Directory.Exists(pasta))
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{pasta}\"");
                else
                    DialogHelper.Aviso(this, "Aviso", "Pasta não encontrada.");
            }
            catch (Exception ex)
            {
                OnMensagem("Erro", $"Erro ao abrir pasta: {ex.Message}", true);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The window-level preview handler sees keys before child controls. While busy, every
            // shortcut is ignored, including Escape, so the window cannot be closed by keyboard
            // mid-operation.
            if (_ocupado)
                return;

            // Only an exact Ctrl modifier matches. Ctrl+F focuses and selects the search text, and
            // other Ctrl combinations pass through unhandled.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.F)
                {
                    TxtBusca.Focus();
                    TxtBusca.SelectAll();
                    e.Handled = true;
                }
                return;
            }

            bool editandoTexto = Keyboard.FocusedElement is TextBox;

            switch (e.Key)
            {
                case Key.F3:
                    EditarCupom_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F4:
                    Reimprimir_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F5:
                    // F5 follows the button's enabled state, so it obeys the same selection and
                    // busy rules. The key is marked handled either way.
                    if (BtnTransmitir.IsEnabled)
                        Transmitir_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Enter is left to a focused text box or button, so searching or clicking that
                    // button works as usual.
                    if (editandoTexto || Keyboard.FocusedElement is Button)
                        break; // deixa o controle focado atuar (busca/ação)
                    AbrirSelecionada();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Escape first closes an open date picker dropdown, then clears an active
                    // search, and only closes the window when neither applies.
                    if (DtInicio.IsDropDownOpen || DtFim.IsDropDownOpen)
                        break; // deixa o calendário fechar
                    if (_vm.TemBusca)
                        _vm.LimparBusca();
                    else
                        Close();
                    e.Handled = true;
                    break;
            }
        }
    }
}
