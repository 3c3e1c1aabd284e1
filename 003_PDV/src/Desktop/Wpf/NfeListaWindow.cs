/*
 * Implements the window that lists NF-e (model 55) invoices and drives every action on them:
 * editing, duplicating, deleting drafts, transmitting, querying, cancelling, correction letters,
 * number voiding and printing. The view model loads and filters the rows. The window reads the
 * selected row and enables buttons and menu items from its status. Each SEFAZ operation goes
 * through ExecutarAsync, which runs the NfeManager call on a worker task behind a progress dialog.
 * The shared _ocupado flag blocks a second operation, and the shortcuts, until the first finishes.
 * After each operation the list is reloaded with the same note reselected, so the status shown
 * matches the database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Emissão de NF-e (modelo 55): lista, ações e impressões.
    /// </summary>
    public partial class NfeListaWindow : Window
    {
        private const string TituloNfe = "NF-e";

        /// <summary>
        /// Passed to the view model and to the editor dialog, and read directly for full notes,
        /// events, numbering control and draft deletion.
        /// </summary>
        private readonly DatabaseHelper _db;
        private readonly NfeManager _nfe;
        private readonly NfeListaViewModel _vm;
        /// <summary>
        /// True only while ExecutarAsync is running. AtualizarBotoes, AbrirSelecionada,
        /// AbrirEditor, Inutilizar_Click and the window shortcuts all check it so no second action
        /// starts meanwhile.
        /// </summary>
        private bool _ocupado;

        public NfeListaWindow(DatabaseHelper db, NfeManager nfe)
        {
            InitializeComponent();
            _db = db;
            _nfe = nfe;
            _vm = new NfeListaViewModel(db);
            // The view model raises Mensagem with a title, a text and an error flag; the flag
            // picks an error dialog or an information dialog, owned by this window.
            _vm.Mensagem += (titulo, texto, erro) =>
            {
                if (erro) DialogHelper.Erro(this, titulo, texto);
                else DialogHelper.Informacao(this, titulo, texto);
            };
            DataContext = _vm;
            AppNavigationHelper.GarantirAplicacaoWpf();
            // Runs once at construction so that, with no row selected yet, every
            // selection-dependent button starts disabled.
            AtualizarBotoes();
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not an NfeListaItem; every
        /// action treats null as "do nothing".
        /// </summary>
        private NfeListaItem Selecionada => GridNfe.SelectedItem as NfeListaItem;

        /// <summary>
        /// Reloads the list and restores a selection. An explicit id wins over the current one. For
        /// example, with no argument and row 42 selected, 42 is remembered, the rows are reloaded,
        /// and the new row with Id 42 is selected and scrolled into view.
        /// </summary>
        private void Recarregar(int? selecionarId = null)
        {
            // The id must be taken before Carregar, because reloading replaces the rows and the
            // old selection is lost.
            var alvo = selecionarId ?? Selecionada?.Id;
            _vm.Carregar();
            if (alvo != null)
            {
                var linha = _vm.Registros.FirstOrDefault(r => r.Id == alvo.Value);
                // If the id is no longer in the filtered list, FirstOrDefault gives null and the
                // selection is cleared.
                GridNfe.SelectedItem = linha;
                if (linha != null) GridNfe.ScrollIntoView(linha);
            }
            AtualizarBotoes();
        }

        // ------------------------------------------------------------------ UI

        private void Atualizar_Click(object sender, RoutedEventArgs e) => Recarregar();

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            _vm.LimparBusca();
            TxtBusca.Focus();
        }

        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the filter at once instead of waiting. When exactly one note matches,
            // it is selected and opened, so typing a number and pressing Enter goes straight to
            // that note.
            if (e.Key == Key.Enter)
            {
                _vm.AplicarAgora();
                if (_vm.Registros.Count == 1)
                {
                    GridNfe.SelectedItem = _vm.Registros[0];
                    AbrirSelecionada();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Down && _vm.Registros.Count > 0)
            {
                // Down moves from the search box into the grid. The filter is applied first so the
                // grid shows the final rows, and the first row is selected when none is.
                _vm.AplicarAgora();
                if (GridNfe.SelectedItem == null && _vm.Registros.Count > 0) GridNfe.SelectedIndex = 0;
                FocarLinhaSelecionada();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves keyboard focus onto the selected row instead of only the grid. UpdateLayout after
        /// ScrollIntoView makes the virtualized grid create the row container, so ContainerFromItem
        /// can find it. MoveFocus Next then enters the row. If there is still no container, focus
        /// goes to the grid itself.
        /// </summary>
        private void FocarLinhaSelecionada()
        {
            if (GridNfe.SelectedItem == null) return;
            GridNfe.ScrollIntoView(GridNfe.SelectedItem);
            GridNfe.UpdateLayout();
            if (GridNfe.ItemContainerGenerator.ContainerFromItem(GridNfe.SelectedItem) is DataGridRow row)
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            else
                GridNfe.Focus();
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => AtualizarBotoes();

        private void Grid_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Selects the row under the cursor on right-click. The context menu reads Selecionada,
            // so without this it would act on the previously selected row.
            if (ItemsControl.ContainerFromElement(GridNfe, e.OriginalSource as DependencyObject) is DataGridRow row)
                row.IsSelected = true;
        }

        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens only when the double-click lands on a row, not on the header or the empty
            // area.
            if (ItemsControl.ContainerFromElement(GridNfe, e.OriginalSource as DependencyObject) is DataGridRow)
                AbrirSelecionada();
        }

        /// <summary>Enter: abre a nota no estado mais avançado disponível (editar / DANFE).</summary>
        private void AbrirSelecionada()
        {
            var item = Selecionada;
            if (item == null || _ocupado) return;
            // Editable notes open in the editor. Approved or cancelled notes print the DANFE. Any
            // other status does nothing.
            if (item.Nota.PodeEditar) Editar_Click(this, new RoutedEventArgs());
            else if (item.Status is "APROVADA" or "CANCELADA") Danfe_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Same rules as AtualizarBotoes but without the _ocupado check. The print items have no
        /// button and are enabled from the correction-letter sequence and the cancelled status. A
        /// null item makes every comparison false, so all items are disabled.
        /// </summary>
        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            MnuEditar.IsEnabled = item?.Nota.PodeEditar == true;
            MnuTransmitir.IsEnabled = item?.Nota.PodeEditar == true;
            MnuConsultar.IsEnabled = !string.IsNullOrEmpty(item?.Nota.Chave);
            MnuDanfe.IsEnabled = item?.Status is "APROVADA" or "CANCELADA";
            MnuImprimirCce.IsEnabled = item?.Nota.SequenciaCce > 0;
            MnuImprimirCancelamento.IsEnabled = item?.Status == "CANCELADA";
            MnuCce.IsEnabled = item?.Status == "APROVADA";
            MnuCancelar.IsEnabled = item?.Status == "APROVADA";
            MnuExcluir.IsEnabled = item?.Status == "RASCUNHO";
        }

        private void AtualizarBotoes()
        {
            var item = Selecionada;
            bool livre = !_ocupado;
            BtnEditar.IsEnabled = livre && item?.Nota.PodeEditar == true;
            BtnTransmitir.IsEnabled = livre && item?.Nota.PodeEditar == true;
            BtnConsultar.IsEnabled = livre && !string.IsNullOrEmpty(item?.Nota.Chave);
            // The or pattern applies to Status only, so this reads as livre and (APROVADA or
            // CANCELADA).
            BtnDanfe.IsEnabled = livre && item?.Status is "APROVADA" or "CANCELADA";
            BtnCce.IsEnabled = livre && item?.Status == "APROVADA";
            BtnCancelar.IsEnabled = livre && item?.Status == "APROVADA";
            BtnDuplicar.IsEnabled = livre && item != null;
            BtnExcluir.IsEnabled = livre && item?.Status == "RASCUNHO";
        }

        // ------------------------------------------------------------------ Ações

        private void Nova_Click(object sender, RoutedEventArgs e) => AbrirEditor(null);

        private void Editar_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            // The list row may be stale. The full note is read again, and if it can no longer be
            // edited the list is reloaded to show its current state instead of opening the editor.
            if (item == null || !item.Nota.PodeEditar) return;
            var nota = _db.ObterNfeCompleta(item.Id);
            if (nota == null || !nota.PodeEditar)
            {
                Recarregar();
                return;
            }
            AbrirEditor(nota);
        }

        private void Duplicar_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null) return;
            // The view model returns null when no copy was made; in that case no editor opens.
            var copia = _vm.CopiarParaRascunho(item.Id);
            if (copia != null) AbrirEditor(copia);
        }

        /// <summary>
        /// Opens the editor modally for a new note (null) or an existing one. A cancelled dialog or
        /// NfeIdSalva of 0 or less means nothing was saved, and the list is only refreshed.
        /// Otherwise the saved note is selected, and if the user chose to transmit from the editor,
        /// transmission starts right away.
        /// </summary>
        private async void AbrirEditor(Nfe? nota)
        {
            if (_ocupado) return;
            var dlg = new NfeEditorWindow(_db, _nfe, nota) { Owner = this };
            bool? ok = dlg.ShowDialog();
            if (ok != true || dlg.NfeIdSalva <= 0)
            {
                Recarregar();
                return;
            }
            Recarregar(dlg.NfeIdSalva);
            if (dlg.Transmitir)
                await TransmitirAsync(dlg.NfeIdSalva);
        }

        private void Excluir_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || item.Status != "RASCUNHO") return;
            // A draft that already has a number may have reached SEFAZ, so it is not deleted here.
            // The user is sent to Consultar or number voiding instead.
            if (item.Nota.Numero > 0)
            {
                DialogHelper.Aviso(this, TituloNfe,
                    $"Esta nota já recebeu o número {item.Nota.Numero} e pode ter chegado à SEFAZ.\n\n" +
                    "Use \"Consultar\" para confirmar a situação. Se não foi autorizada, corrija e transmita de novo; " +
                    "se o número não for mais usado, inutilize-o em \"Inutilizar numeração\".");
                return;
            }
            if (!DialogHelper.Confirmar(this, "Excluir rascunho", "Excluir o rascunho de " + item.Cliente + "?", "Excluir", "Voltar", destrutivo: true))
                return;
            // The database call re-checks the rule and returns false if the note stopped being an
            // unnumbered draft after the list was loaded.
            if (!_db.ExcluirNfeRascunho(item.Id))
                DialogHelper.Aviso(this, TituloNfe, "Não foi possível excluir: a nota não é mais um rascunho sem número.");
            Recarregar();
        }

        private async void Transmitir_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || !item.Nota.PodeEditar) return;
            await TransmitirAsync(item.Id);
        }

        /// <summary>
        /// Reloads before looking at the result so the new status shows in any case. A null result
        /// means the call was blocked by _ocupado or its exception was already shown. Branches in
        /// order: success offers to print the DANFE, validation issues are listed as bullets, no
        /// SEFAZ response is a warning, and a rejection is an error titled by whether the status is
        /// DENEGADA.
        /// </summary>
        private async Task TransmitirAsync(int nfeId)
        {
            var r = await ExecutarAsync("Preparando a NF-e...", p => _nfe.Emitir(nfeId, p));
            Recarregar(nfeId);
            if (r == null) return;
            if (r.Sucesso)
            {
                var imprimir = DialogHelper.Confirmar(this, "NF-e autorizada", r.Mensagem + "\n\nImprimir o DANFE agora?", "Imprimir DANFE", "Agora não");
                if (imprimir) await ImprimirDanfeAsync(nfeId);
            }
            else if (r.Pendencias.Count > 0)
                DialogHelper.Aviso(this, "Corrija antes de transmitir", string.Join("\n", r.Pendencias.Select(p => "• " + p)));
            else if (r.FalhaComunicacao)
                DialogHelper.Aviso(this, "Sem resposta da SEFAZ", r.Mensagem);
            else
                DialogHelper.Erro(this, r.Status == "DENEGADA" ? "NF-e denegada" : "NF-e não autorizada", r.Mensagem);
        }

        private async void Consultar_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || string.IsNullOrEmpty(item.Nota.Chave)) return;
            // The id is captured from the row selected before the await, so a selection change
            // during the call does not change which note is queried.
            var r = await ExecutarAsync("Consultando a NF-e na SEFAZ...", _ => _nfe.Consultar(item.Id));
            Recarregar(item.Id);
            MostrarResultado("Consulta NF-e", r);
        }

        private async void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || item.Status != "APROVADA") return;
            var dlg = new NfeTextoDialog("Cancelar NF-e nº " + item.Numero,
                "O cancelamento é enviado à SEFAZ e não pode ser desfeito. " +
                "O prazo normal é de até 24 horas após a autorização. Informe o motivo:",
                "Cancelar NF-e", 15, 255, requerTamanho: true) { Owner = this };
            // The reason text comes from the dialog; closing it without confirming sends nothing.
            if (dlg.ShowDialog() != true) return;
            var r = await ExecutarAsync("Enviando cancelamento à SEFAZ...", _ => _nfe.Cancelar(item.Id, dlg.Texto));
            Recarregar(item.Id);
            MostrarResultado("Cancelamento NF-e", r);
        }

        private async void Cce_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item == null || item.Status != "APROVADA") return;
            var dlg = new NfeTextoDialog("Carta de correção – NF-e nº " + item.Numero,
                "A CC-e não corrige valores, impostos, quantidades, dados que mudem o remetente ou o destinatário, " +
                "nem datas de emissão ou saída. Cada nova carta substitui a anterior: escreva todas as correções.",
                "Enviar carta de correção", 15, 1000, requerTamanho: false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            var r = await ExecutarAsync("Enviando carta de correção à SEFAZ...", _ => _nfe.CartaCorrecao(item.Id, dlg.Texto));
            Recarregar(item.Id);
            // On success the user may print the correction letter at once; a failure is shown
            // through MostrarResultado, which picks a warning or an error.
            if (r == null) return;
            if (r.Sucesso)
            {
                var imprimir = DialogHelper.Confirmar(this, "Carta de correção", r.Mensagem + "\n\nImprimir a carta de correção agora?", "Imprimir", "Agora não");
                if (imprimir) await ImprimirEventoAsync(item.Id, "CCE");
            }
            else MostrarResultado("Carta de correção", r);
        }

        private async void Inutilizar_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado) return;
            var dlg = new NfeInutilizarDialog(_db.GetControleNfe().NumeroSerie) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Builds the wording of the range. For example, 10 to 10 gives "o número 10", and 10
            // to 12 gives "os números 10 a 12".
            var faixa = dlg.NumeroInicial == dlg.NumeroFinal
                ? $"o número {dlg.NumeroInicial}"
                : $"os números {dlg.NumeroInicial} a {dlg.NumeroFinal}";
            if (!DialogHelper.Confirmar(this, "Inutilizar numeração",
                    $"Inutilizar {faixa} da série {dlg.Serie}? Isso não pode ser desfeito.",
                    "Inutilizar", "Voltar", destrutivo: true))
                return;
            // The list is not reloaded here, because voiding affects numbers rather than existing
            // notes.
            var r = await ExecutarAsync("Enviando inutilização à SEFAZ...",
                _ => _nfe.Inutilizar(dlg.Serie, dlg.NumeroInicial, dlg.NumeroFinal, dlg.Justificativa));
            MostrarResultado("Inutilização NF-e", r);
        }

        private async void StatusSefaz_Click(object sender, RoutedEventArgs e)
        {
            // There is no explicit _ocupado check; ExecutarAsync returns null when busy, and that
            // return ends the handler.
            var r = await ExecutarAsync("Consultando o serviço da SEFAZ...", _ => _nfe.StatusServico());
            if (r == null) return;
            if (r.Sucesso) DialogHelper.Informacao(this, "Status SEFAZ (NF-e)", "Serviço em operação.\n" + r.Mensagem);
            else MostrarResultado("Status SEFAZ (NF-e)", r);
        }

        private async void Danfe_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            // Enter and the menu already check this status; the check is repeated because the
            // button or shortcut may run on a row whose state has changed.
            if (item == null || item.Status is not ("APROVADA" or "CANCELADA")) return;
            await ImprimirDanfeAsync(item.Id);
        }

        private async void ImprimirCce_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item != null) await ImprimirEventoAsync(item.Id, "CCE");
        }

        private async void ImprimirCancelamento_Click(object sender, RoutedEventArgs e)
        {
            var item = Selecionada;
            if (item != null) await ImprimirEventoAsync(item.Id, "CANCELAMENTO");
        }

        private async Task ImprimirDanfeAsync(int nfeId)
        {
            var r = await ExecutarAsync("Gerando o DANFE...", _ => _nfe.ImprimirDanfe(nfeId), devolverFoco: true);
            // Only a failed result is shown. Success needs no dialog, and null was already handled
            // inside ExecutarAsync.
            if (r is { Sucesso: false }) DialogHelper.Erro(this, "DANFE", r.Mensagem);
        }

        /// <summary>
        /// Picks the latest event of the given type that has both a protocol and a stored XML path,
        /// meaning the highest Sequencia with ties broken by the highest Id. For example,
        /// correction letters with sequences 1 and 2 print sequence 2. With none, the user is told
        /// no such event is stored on this computer.
        /// </summary>
        private async Task ImprimirEventoAsync(int nfeId, string tipo)
        {
            // último evento do tipo com XML guardado aqui
            var evento = _db.BuscarEventosNfe(nfeId)
                .Where(ev => ev.Tipo == tipo && !string.IsNullOrEmpty(ev.Protocolo) && !string.IsNullOrEmpty(ev.CaminhoXml))
                .OrderByDescending(ev => ev.Sequencia)
                .ThenByDescending(ev => ev.Id)
                .FirstOrDefault();
            if (evento == null)
            {
                DialogHelper.Aviso(this, TituloNfe, "Nenhum evento registrado com XML neste computador.");
                return;
            }
            var r = await ExecutarAsync("Gerando a impressão do evento...", _ => _nfe.ImprimirEvento(nfeId, evento.Id), devolverFoco: true);
            if (r is { Sucesso: false }) DialogHelper.Erro(this, "Impressão do evento", r.Mensagem);
        }

        private void AbrirPasta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the folder of the selected note's XML when it exists. With no selection,
                // an empty path or a missing folder, it falls back to the NfeArquivos root,
                // created if needed so Explorer has something to open.
                var caminho = Selecionada?.Nota.CaminhoXml;
                var pasta = !string.IsNullOrEmpty(caminho) ? Path.GetDirectoryName(caminho) : NfeArquivos.Raiz;
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta))
                    pasta = NfeArquivos.Raiz;
                Directory.CreateDirectory(pasta);
                Process.Start("explorer.exe", pasta);
            }
            catch (Exception ex)
            {
                DialogHelper.Erro(this, TituloNfe, "Erro ao abrir a pasta: " + ex.Message);
            }
        }

        /// <summary>Roda uma operação com diálogo de progresso; evita ações simultâneas.</summary>
        private async Task<NfeResultado?> ExecutarAsync(string texto, Func<Action<string>, NfeResultado> acao, bool devolverFoco = false)
        {
            // A second call while busy returns null immediately, so callers treat null as "nothing
            // to show".
            if (_ocupado) return null;
            _ocupado = true;
            AtualizarBotoes();
            var progresso = new ProgressoNFCeDialog("NF-e (modelo 55)", texto) { Owner = this };
            using var escopo = FiscalUiBridge.BeginScope(this, progresso);
            progresso.Show();
            try
            {
                // The action runs on a worker task so the window and the progress dialog stay
                // responsive. It gets the dialog's Atualizar method to report steps.
                return await Task.Run(() => acao(progresso.Atualizar));
            }
            catch (Exception ex)
            {
                // Hides the progress dialog first so the error dialog is not shown behind it. Null
                // tells the caller the error was already reported.
                progresso.Hide();
                DialogHelper.Erro(this, TituloNfe, ex.Message);
                return null;
            }
            finally
            {
                // Runs on success and failure alike. The window is brought forward before the
                // progress dialog closes, which is used after printing, and the flag is cleared
                // and the buttons are refreshed last.
                if (devolverFoco) JanelaFoco.TrazerParaFrente(this);
                progresso.Close();
                _ocupado = false;
                AtualizarBotoes();
            }
        }

        /// <summary>
        /// A null result means nothing to show, since ExecutarAsync already reported the cause. A
        /// communication failure is a warning, not an error, because the operation's outcome is
        /// unknown.
        /// </summary>
        private void MostrarResultado(string titulo, NfeResultado? r)
        {
            if (r == null) return;
            if (r.Sucesso) DialogHelper.Informacao(this, titulo, r.Mensagem);
            else if (r.FalhaComunicacao) DialogHelper.Aviso(this, titulo, r.Mensagem);
            else DialogHelper.Erro(this, titulo, r.Mensagem);
        }

        // ------------------------------------------------- Atalhos da janela

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // No shortcut works during an operation.
            if (_ocupado) return;
            // Ctrl+F focuses and selects the search text. Any other Ctrl combination returns
            // without being handled, so the controls receive it.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.F) { TxtBusca.Focus(); TxtBusca.SelectAll(); e.Handled = true; }
                return;
            }
            // This preview runs before the text box's own handler. Leaving Enter and Delete alone
            // while a TextBox has focus lets the search box filter on Enter and edit text on
            // Delete.
            bool digitando = Keyboard.FocusedElement is TextBox;
            switch (e.Key)
            {
                case Key.F2:
                    Nova_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F5:
                    Recarregar();
                    e.Handled = true;
                    break;
                // Enter on a focused button is left to the button, so it presses that button
                // instead of opening the note.
                case Key.Enter when !digitando && Keyboard.FocusedElement is not Button:
                    AbrirSelecionada();
                    e.Handled = true;
                    break;
                case Key.Delete when !digitando:
                    Excluir_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // An open date picker drop-down keeps the Escape key so it can close itself.
                    // Otherwise the first Escape clears an active search and a later one closes
                    // the window.
                    if (DtInicio.IsDropDownOpen || DtFim.IsDropDownOpen) break;
                    if (_vm.TemBusca) _vm.LimparBusca();
                    else Close();
                    e.Handled = true;
                    break;
            }
        }
    }
}
