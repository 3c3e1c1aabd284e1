using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;
using System.Windows.Threading;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Application.Services.Interfaces;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Wpf
{
    public partial class MesasWindow : Window
    {
        private readonly MesasViewModel _vm;
        private readonly DatabaseHelper _dbHelper;
        private readonly IConfiguration? _configuration;
        private readonly ITefService? _tefService;
        private readonly DispatcherTimer _refreshTimer;
        private const double LarguraMinimaCard = 168;
        private const double EspacoCards = 12;

        public MesasWindow(
            DatabaseHelper db,
            IVendaService vendaService,
            ICaixaService caixaService,
            ICupomNaoFiscalService cupomNaoFiscalService,
            IFinalizadorTefPosService finalizadorTefPos,
            IConfiguration? configuration,
            FiscalManager fiscalManager,
            ITefService? tefService = null)
        {
            InitializeComponent();
            _dbHelper = db;
            _configuration = configuration;
            _tefService = tefService;
            _vm = new MesasViewModel(db, vendaService, caixaService, cupomNaoFiscalService, finalizadorTefPos, configuration, fiscalManager);
            _vm.JanelaPai = this;
            _vm.Mensagem += OnMensagem;
            _vm.AbrirComandaEmMesaSolicitada += OnAbrirComandaEmMesa;
            _vm.NovaComandaSolicitada += OnNovaComanda;
            _vm.Confirmar += OnConfirmar;
            DataContext = _vm;

            WindowState = WindowState.Maximized;
            // The first load happens on Loaded. Together with the 5s timer and Activated, the
            // cards are rebuilt often, which can replace card objects that handlers hold.
            Loaded += async (s, e) => await _vm.InicializarAsync();

            // Auto-refresh — recarrega mesas/comandas a cada 5s (janela visível).
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _refreshTimer.Tick += (s, e) => _vm.AtualizarCards();
            _refreshTimer.Start();
            Closed += (s, e) => _refreshTimer.Stop();

            // Quando a janela volta ao foco, atualiza de imediato.
            Activated += (s, e) => _vm.AtualizarCards();

            _vm.PropertyChanged += (_, a) =>
            {
                // This keeps the tabs in step when the ViewModel changes AbaMesas by itself, for
                // example when AbrirDialogNovaComanda moves to the tab of an existing tab. The
                // check in Abas_SelectionChanged then sees the same value and the loop stops.
                if (a.PropertyName == nameof(MesasViewModel.AbaMesas))
                    AbasAtendimento.SelectedIndex = _vm.AbaMesas ? 0 : 1;
            };
        }

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            // The error flag takes priority over the title. After that, a title containing "Aviso"
            // shows a warning, and anything else shows an informational message.
            if (erro)
                DialogHelper.Erro(this, titulo, mensagem);
            else if (titulo.Contains("Aviso", StringComparison.OrdinalIgnoreCase))
                DialogHelper.Aviso(this, titulo, mensagem);
            else
                DialogHelper.Informacao(this, titulo, mensagem);
        }

        private bool OnConfirmar(string titulo, string mensagem, string textoConfirmar)
        {
            return new ConfirmacaoDialog(titulo, mensagem, textoConfirmar, false) { Owner = this }.ShowDialog() == true;
        }

        // ==================================================================
        // ATALHOS
        //   Esc sai (ou limpa a busca)
        //   Ctrl+N nova comanda · Ctrl+F foca a busca
        //   F2 adicionar item · F4 cozinha · F6 pagamento · F7 transferir
        //   F8 fechar · F9 juntar · F5 sincroniza
        //   Letras e números vão direto para a busca
        // ==================================================================
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tecla = TeclaAtalho.De(e);
            var ctrl = Keyboard.Modifiers == ModifierKeys.Control;

            // With Ctrl held, every key returns here, whether or not it was handled. As a result
            // Ctrl+F2 and similar combinations never reach the function-key actions.
            if (ctrl)
            {
                switch (tecla)
                {
                    case Key.N:     // Ctrl+N → nova comanda
                        NovaComanda_Click(this, new RoutedEventArgs());
                        e.Handled = true; break;
                    case Key.F:     // Ctrl+F → busca
                        TxtBusca.Focus();
                        TxtBusca.SelectAll();
                        e.Handled = true; break;
                }
                return;
            }

            if (tecla == Key.Escape)
            {
                // The first Esc clears a non-empty search. Only an Esc with an empty search closes
                // the window.
                if (TxtBusca.Text.Length > 0)
                    LimparBusca();
                else
                    Close();
                e.Handled = true;
                return;
            }

            if (tecla == Key.F5)
            {
                _vm.SincronizarAsync();
                e.Handled = true;
                return;
            }

            // As ações de lançamento operam na comanda atual — sem comanda
            // selecionada os atalhos são ignorados.
            if (!_vm.TemComanda) return;

            RoutedEventHandler? handler = tecla switch
            {
                Key.F2 => AdicionarItem_Click,
                Key.F4 => Cozinha_Click,
                Key.F6 => Pagamento_Click,
                Key.F7 => Transferir_Click,
                Key.F8 => FecharConta_Click,
                Key.F9 => Juntar_Click,
                _ => null,
            };
            if (handler == null) return;
            // Handled is set only for a mapped key, so other keys keep their normal behavior.
            e.Handled = true;
            handler(this, new RoutedEventArgs());
        }

        // ==================================================================
        // BUSCA — letras e números digitados em qualquer ponto da janela
        // caem direto na caixa de busca. Caixas de texto com foco são ignoradas.
        // ==================================================================
        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing inside any text box, including this search box and dialog fields, is left
            // alone. Only keys typed elsewhere in the window are redirected.
            if (Keyboard.FocusedElement is TextBoxBase) return;
            // Only single letters or digits are captured. Punctuation, spaces and multi-character
            // compositions pass through unchanged.
            if (e.Text.Length != 1 || !char.IsLetterOrDigit(e.Text[0])) return;

            e.Handled = true;
            TxtBusca.Focus();
            TxtBusca.Text += e.Text;
            // The caret goes to the end so that the next captured character continues the term
            // instead of being inserted at the start.
            TxtBusca.CaretIndex = TxtBusca.Text.Length;
        }

        // Busca: Enter abre o card encontrado (ou o único card visível).
        // Bipar o cartão físico com o número da comanda na busca abre essa
        // comanda específica.
        private void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;

            // O leitor de código de barras termina com Enter: o texto pode
            // ainda não ter chegado no binding, então descarrega antes de
            // casar o cartão bipado com o termo.
            TxtBusca.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var termo = TxtBusca.Text.Trim();
            if (termo.Length == 0) return;
            // Only a whole-number term can match a loose tab. Text such as "A1" leaves
            // numeroBipado null, so only the single-card fallback can apply.
            var numeroBipado = int.TryParse(termo, out var n) ? n : (int?)null;

            object? alvo;
            if (_vm.AbaMesas)
            {
                // A table matches either its exact Numero or its label, with case ignored. If
                // nothing matches but the filter left exactly one table, that one is opened.
                alvo = _vm.Mesas.FirstOrDefault(m =>
                           m.Numero == termo ||
                           string.Equals(m.NumeroLabel, termo, StringComparison.OrdinalIgnoreCase))
                       ?? (_vm.Mesas.Count == 1 ? _vm.Mesas[0] : null);
            }
            else
            {
                // Tabs match by the number that NumeracaoComanda extracts, not by the raw
                // Comanda_Numero text. This lets a scanned card number match the stored form.
                alvo = _vm.ComandasAvulsas.FirstOrDefault(c =>
                           numeroBipado != null && NumeracaoComanda.Numero(c.Comanda.Comanda_Numero) == numeroBipado)
                       ?? (_vm.ComandasAvulsas.Count == 1 ? _vm.ComandasAvulsas[0] : null);
            }

            // Leitura de cartão sem comanda aberta: o número da comanda
            // abre a janela Nova Comanda já preenchida.
            // O Enter tem que tirar o foco da busca antes de abrir.
            if (alvo == null && !_vm.AbaMesas && numeroBipado is int bipado
                && NumeracaoComanda.CartaoValido(bipado))
            {
                LimparBusca();
                // Focus must leave the search box before a dialog or card opens. Otherwise keys
                // typed next would keep going into the search.
                Keyboard.ClearFocus();
                AbrirDialogNovaComanda(termo);
                return;
            }
            if (alvo == null) return;

            LimparBusca();
            Keyboard.ClearFocus();
            AbrirCard(alvo);
        }

        private void LimparBusca_Click(object sender, RoutedEventArgs e)
        {
            LimparBusca();
            TxtBusca.Focus();
        }

        private void LimparBusca()
        {
            TxtBusca.Clear();
            _vm.Filtro = string.Empty;
        }

        private async void Sincronizar_Click(object sender, RoutedEventArgs e)
        {
            await _vm.SincronizarAsync();
        }

        // A aba só muda para quem clica na aba. SelectionChanged de controles
        // internos sobe como evento roteado e, sem este filtro, fazia a aba
        // alternar sem querer.
        private void Abas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _vm is still null when InitializeComponent raises the first SelectionChanged. The
            // check for the original source also ignores selection events that bubble up from
            // controls inside the tabs.
            if (_vm == null || !ReferenceEquals(e.OriginalSource, AbasAtendimento)) return;
            _vm.AbaMesas = AbasAtendimento.SelectedIndex == 0;
        }

        // O tamanho dos cards é calculado pela largura da área de rolagem:
        // o número de colunas é estimado e as colunas dividem o espaço, sem
        // sobrar faixa à direita. Reserva 1px de margem para não quebrar
        // uma coluna no limite exato da divisão.
        private void ListaCards_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Worked example: a 1001px viewport leaves 1000, which gives 5 columns at 180px each,
            // so each card is Floor(1000 / 5) - 12 = 188px wide. The cards stretch to fill the row
            // instead of leaving a gap on the right.
            var largura = e.ViewportWidth - 1;
            // The event also fires for vertical scrolling. Only a change in width needs a resize,
            // and a zero or negative width, as when the viewer is collapsed on the hidden tab,
            // would give a meaningless size.
            if (e.ViewportWidthChange == 0 || largura <= 0) return;
            var numColunas = Math.Max(1, (int)(largura / 180));
            // The DataTemplate reads LarguraCard as a DynamicResource, so replacing the value here
            // resizes every card already on screen. Both scroll viewers write to the same key.
            Resources["LarguraCard"] = Math.Floor(largura / numColunas) - EspacoCards;
        }

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is { } card)
                AbrirCard(card);
        }

        // Mesa com comanda aberta → abre a comanda. Mesa livre → abre uma
        // comanda na mesa. Card de comanda → abre a comanda.
        private void AbrirCard(object card)
        {
            switch (card)
            {
                // The order of these cases matters. A table with a main tab must match before the
                // general MesaCard case, which treats the table as free.
                case MesaCard mc when mc.ComandaPrincipal is { } c:
                    AbrirComanda(c.Id);
                    break;
                case MesaCard mc:
                    _ = AbrirMesaLivreAsync(mc.Mesa);
                    break;
                case ComandaCard cc:
                    AbrirComanda(cc.Comanda.Id);
                    break;
            }
        }

        // Abrir comanda (mesa ocupada, comanda avulsa ou busca).
        // Comanda sem itens → abre direto a busca de produtos.
        private void AbrirComanda(int comandaId)
        {
            _vm.SelecionarComandaPorId(comandaId);
            // An empty tab goes straight to the product search. One that already has items only
            // shows its details.
            if (_vm.ComandaEstaVazia(comandaId))
                AgendarLancamentoItens();
        }

        /// <summary>
        /// This returns null for a free table, so the "more" button and right-click on a free table
        /// open no menu.
        /// </summary>
        private static int? ComandaDoCard(object? card) => card switch
        {
            MesaCard mc when mc.ComandaPrincipal is { } c => c.Id,
            ComandaCard cc => cc.Comanda.Id,
            _ => null,
        };

        private void CardMais_Click(object sender, RoutedEventArgs e)
        {
            // Handled stops the click from reaching the card button underneath, which would also
            // open the card.
            e.Handled = true;
            if (ComandaDoCard((sender as FrameworkElement)?.DataContext) is { } comandaId)
                AbrirMenuComanda((FrameworkElement)sender, comandaId);
        }

        // O botão direito sobre o card abre as mesmas opções, com o menu
        // na posição do cursor.
        private void Card_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (ComandaDoCard((sender as FrameworkElement)?.DataContext) is { } comandaId)
                AbrirMenuComanda((FrameworkElement)sender, comandaId, noMouse: true);
        }

        // Menu de ações da comanda. Tudo que age sobre a comanda (cozinha,
        // transferir...) é chamado com ela selecionada no ViewModel.
        private void AbrirMenuComanda(FrameworkElement alvo, int comandaId, bool noMouse = false)
        {
            // Selecting the tab first is required. Every menu action below reads _vm.ComandaAtiva,
            // not the card that was clicked.
            _vm.SelecionarComandaPorId(comandaId);
            if (_vm.ComandaAtiva == null) return;

            var menu = new ContextMenu
            {
                Style = (Style)FindResource("MenuOpcoes"),
                PlacementTarget = alvo,
                Placement = noMouse ? PlacementMode.MousePoint : PlacementMode.Bottom,
                VerticalOffset = 0,
            };
            menu.Items.Add(ItemMenu("\uE70F", "Alterar nome do cliente", AlterarNome_Click));
            // Teclas espelham os atalhos F4/F6..F9 já usados na janela de mesas.
            menu.Items.Add(ItemMenu("\uE749", "Enviar para a cozinha", Cozinha_Click, "F4"));
            menu.Items.Add(ItemMenu("\uE8C7", "Pagamento parcial", Pagamento_Click, "F6"));
            menu.Items.Add(ItemMenu("\uE8AB", "Transferir", Transferir_Click, "F7"));
            menu.Items.Add(ItemMenu("\uE71B", "Juntar mesas", Juntar_Click, "F9"));
            menu.Items.Add(ItemMenu("\uE73E", "Fechar conta", FecharConta_Click, "F8"));
            menu.Items.Add(new Separator { Style = (Style)FindResource("DivisorOpcao") });
            menu.Items.Add(ItemMenu("\uE74D", "Cancelar comanda", Cancelar_Click, perigo: true));

            // O auto-refresh dispara a cada 5s; com o menu aberto o
            // rebuild removeria o card do qual o menu pende.
            // Congela enquanto o menu está aberto.
            _refreshTimer.Stop();
            menu.Closed += (_, _) => _refreshTimer.Start();
            menu.IsOpen = true;
        }

        private System.Windows.Controls.MenuItem ItemMenu(
            string icone, string texto, RoutedEventHandler acao, string? tecla = null, bool perigo = false)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Style = (Style)FindResource(perigo ? "ItemOpcaoPerigo" : "ItemOpcao"),
                Icon = icone,
                Header = texto,
                InputGestureText = tecla ?? string.Empty,
            };
            item.Click += acao;
            return item;
        }

        private async void AlterarNome_Click(object sender, RoutedEventArgs e)
        {
            var comanda = _vm.ComandaAtiva;
            if (comanda == null) return;

            var dlg = new NomeClienteDialog(
                "Alterar nome do cliente",
                _vm.ComandaTitulo,
                "Salvar",
                comanda.ClienteNome,
                "Deixe em branco para remover o nome. Aparece no card da mesa e no App Garçom.")
            { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // The new name is compared with the stored name after trimming. If nothing changed, no
            // save is made.
            if ((dlg.ClienteNome ?? "") == (comanda.ClienteNome ?? "").Trim()) return;
            await _vm.AlterarClienteNomeAsync(dlg.ClienteNome);
        }

        private void NovaComanda_Click(object sender, RoutedEventArgs e) => AbrirDialogNovaComanda();

        // Abre a busca de produtos para lançar os itens da comanda atual.
        private void AdicionarItem_Click(object sender, RoutedEventArgs e) => AbrirLancamentoItens();

        // A busca só é aberta depois que o layout muda para a ficha da
        // comanda — aberta logo após o re-render, o foco se perde.
        private void AgendarLancamentoItens()
            => Dispatcher.BeginInvoke(new Action(AbrirLancamentoItens),
                System.Windows.Threading.DispatcherPriority.Loaded);

        private void AbrirLancamentoItens()
        {
            if (_vm.ComandaAtiva == null) return;
            BuscaProdutoWindow? busca = null;
            busca = new BuscaProdutoWindow(
                _dbHelper,
                (produto, qtd, obs, ads) =>
                {
                    // Pizza: resolve a seleção antes de lançar.
                    var resolvido = PizzaSelecao.Resolver(busca!, _dbHelper, produto);
                    if (resolvido != null)
                        _vm.AdicionarItem(resolvido, qtd, obs, ads);
                },
                null, null, true, true)
            { Owner = this };
            busca.ShowDialog();
        }

        // ==================================================================
        // Mesa livre sendo aberta: abre comanda e lança os itens.
        // ==================================================================
        private async Task AbrirMesaLivreAsync(Mesa mesa)
        {
            // If opening the tab on the table fails, the item search is not opened.
            if (!await _vm.AbrirNovaComandaAsync(mesa)) return;

            // Abre a busca de produtos para lançar os itens em sequência.
            AgendarLancamentoItens();
        }

        // ==================================================================
        // Remover item da comanda — avisa se já foi enviado à cozinha
        // ==================================================================
        private async void RemoverItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ComandaItemRow row) return;

            // Pede autorização antes de cancelar o item.
            var auth = AutorizacaoAuditoriaDialog.Solicitar(
                this, "Cancelar item da mesa",
                $"{row.Quantidade} {row.ProdutoNome}  ·  {row.SubTotal}" +
                    (row.EnviadoCozinha ? "\nEste item já foi enviado para a cozinha." : ""),
                _dbHelper.GetConfigGeral()?.SenhaManipulaValor,
                MotivosAuditoria.CancelarItemMesa, "Cancelar item");
            // The item is removed only with an authorization. The warning about the kitchen is
            // shown in the prompt but does not block removal.
            if (auth == null) return;
            await _vm.RemoverItemAsync(row, auth);
        }

        private async void Cozinha_Click(object sender, RoutedEventArgs e)
        {
            var comanda = _vm.ComandaAtiva;
            if (comanda == null || comanda.Itens.Count == 0)
            {
                new MensagemDialog("Aviso", "A comanda não possui itens.", temErro: true) { Owner = this }.ShowDialog();
                return;
            }

            // Diálogo para escolher os itens enviados à cozinha.
            var dlg = new EnviarCozinhaDialog(comanda) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            await _vm.EnviarParaCozinhaAsync(dlg.ItemIds);
        }

        // ==================================================================
        // Pagamento parcial
        // ==================================================================
        private async void Pagamento_Click(object sender, RoutedEventArgs e)
        {
            var comanda = _vm.ComandaAtiva;
            if (comanda is null)
                return;

            if (comanda.Itens.Count == 0)
            {
                new MensagemDialog("Aviso", "A comanda não possui itens.", temErro: true) { Owner = this }.ShowDialog();
                return;
            }

            var dlg = new PagamentoParcialDialog(comanda, _vm.ItensJaPagos(comanda)) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            await _vm.RegistrarPagamentoParcialAsync(
                dlg.ValorPago, dlg.TipoPagamento, dlg.TipoPagamentoNome, dlg.Modalidade, dlg.ItensCobertos);
        }

        private async void FecharConta_Click(object sender, RoutedEventArgs e)
        {
            var comanda = _vm.ComandaAtiva;
            if (comanda is null) return;

            // The snapshot of items to check is taken before any dialog opens. Later changes to
            // the tab during the dialogs do not affect it.
            var conferirItens = ConferenciaComanda.De(comanda);
            var subtotal = comanda.TotalLiquido;
            var pago = comanda.TotalPago;
            var restante = comanda.Restante;

            // Closing is refused only when there are no items and nothing is left to charge.
            if (comanda.Itens.Count == 0 && subtotal <= 0)
            {
                new MensagemDialog("Fechar conta", "Não há itens nesta comanda.", false) { Owner = this }.ShowDialog();
                return;
            }
            var culturaBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var confirmMsg = $"Fechar conta — {_vm.ComandaTitulo}\n\n" +
                             $"Subtotal:  R$ {comanda.Subtotal.ToString("N2", culturaBr)}\n" +
                             (comanda.TaxaAtiva ? $"Taxa:      R$ {comanda.Taxa.ToString("N2", culturaBr)}\n" : "") +
                             $"Total:     R$ {subtotal.ToString("N2", culturaBr)}\n";
            if (pago > 0)
                confirmMsg += $"Já pago:   R$ {pago.ToString("N2", culturaBr)}\n" +
                              $"Restante:  R$ {restante.ToString("N2", culturaBr)}\n";
            var dlg = new ConfirmacaoDialog("Fechar conta", confirmMsg, "Fechar conta", false) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            decimal desconto = 0, acrescimo = 0, valorFinal = subtotal, troco = 0;
            string formaPagamento = "Dinheiro";
            List<PagamentoItem> pagamentos = new();
            bool finalizarVenda = false;

            // Comanda zerada (pagamentos já registrados) → só encerra,
            // sem abrir a tela de finalização.
            var cobrarComanda = subtotal > 0.009m;

            // This starts with the tab's own service-fee flag. If the payment screen runs, its
            // choice replaces this value.
            bool aplicaTaxaFinalizacao = comanda.TaxaAtiva;
            TefRetornoResult? tefResultado = null;
            List<(DateTime, decimal)>? parcelasCrediario = null;
            int? clienteId = null;
            string? cpfCnpj = null;
            if (cobrarComanda)
            {
                var senhaManipulaValor = _dbHelper.GetConfigGeral()?.SenhaManipulaValor;
                // A finalização cuida de CPF/Crediário/TEF e recebe os
                // pagamentos parciais já registrados na comanda.
                var dialog = new FinalizarVendaDialog(
                    subtotal, senhaManipulaValor,
                    taxaServicoValor: comanda.TaxaAtiva ? comanda.Taxa : null, taxaPercentual: comanda.PercentualTaxa, taxaAtivaInicial: comanda.TaxaAtiva,
                    tefService: TefHabilitado ? _tefService : null,
                    formasTef: FormasQueChamamTef,
                    identificarConsumidor: () =>
                    {
                        var dlgCli = new IdentificarConsumidorDialog(_dbHelper) { Owner = this };
                        if (dlgCli.ShowDialog() != true) return null;
                        // cpfCnpj is captured here by the closure. It is filled only if the
                        // consumer dialog was confirmed before TEF.
                        cpfCnpj = dlgCli.CpfCnpj;
                        return dlgCli.ClienteId;
                    },
                    pagamentosJaFeitos: _vm.PagamentosParciaisParaVenda())
                { Owner = this };

                // Cancelling the payment screen leaves the tab open. FinalizarComandaAsync is not
                // called.
                if (dialog.ShowDialog() != true) return; // Cancelou a finalização
                finalizarVenda = true;

                desconto = dialog.ValorDesconto;
                acrescimo = dialog.ValorAcrescimo;
                valorFinal = dialog.ValorFinal;
                troco = dialog.Troco;
                formaPagamento = dialog.FormaPagamentoSelecionada;
                // A null list of payments is replaced with an empty one before it is passed on.
                pagamentos = dialog.Pagamentos ?? new List<PagamentoItem>();
                aplicaTaxaFinalizacao = dialog.TaxaServicoAtiva;
                tefResultado = dialog.TefResultado;
                parcelasCrediario = dialog.ParcelasCrediario;
                clienteId = dialog.ClienteId;
            }

            await _vm.FinalizarComandaAsync(finalizarVenda, desconto, acrescimo, valorFinal, troco, formaPagamento, pagamentos, aplicaTaxaFinalizacao, conferirItens, tefResultado, parcelasCrediario, clienteId, cpfCnpj);
        }

        // ==================================================================
        // Helpers TEF
        // ==================================================================
        private bool TefHabilitado => _tefService is not null
            && _configuration?.GetSection("Tef").GetValue<bool>("Habilitado") == true;

        // Formas (Descricao) que disparam o TEF POS (string exata).
        // Lida de appsettings.json (Tef:FormasTef). Sem a chave no
        // settings, usa o default "TEF POS".
        private IReadOnlyList<string> FormasQueChamamTef
        {
            get
            {
                var lista = _configuration?.GetSection("Tef").GetSection("FormasTef").Get<string[]>();
                // A missing or empty setting falls back to "TEF POS". A setting with only blank
                // entries results in an empty list, not the default.
                if (lista == null || lista.Length == 0) return new[] { "TEF POS" };
                return lista.Where(f => !string.IsNullOrWhiteSpace(f))
                            .Select(f => f.Trim())
                            .ToArray();
            }
        }

        // ==================================================================
        // Cancelar (excluir) a comanda inteira — com autorização
        // ==================================================================
        private async void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            var comanda = _vm.ComandaAtiva;
            if (comanda == null) return;

            // The ViewModel's reason for blocking is shown first. Authorization is asked only for
            // a tab that can be cancelled.
            var bloqueio = _vm.MotivoBloqueioCancelamento(comanda);
            if (bloqueio != null)
            {
                new MensagemDialog("Cancelar comanda", bloqueio, temErro: true) { Owner = this }.ShowDialog();
                return;
            }

            var auth = AutorizacaoAuditoriaDialog.Solicitar(
                this, "Cancelar comanda",
                $"{_vm.ComandaTitulo}  ·  {comanda.Itens.Count} {(comanda.Itens.Count == 1 ? "item" : "itens")}  ·  " +
                $"{comanda.TotalLiquido.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}\n" +
                $"Remove a comanda e libera a mesa.",
                _dbHelper.GetConfigGeral()?.SenhaManipulaValor,
                MotivosAuditoria.CancelarComanda, "Cancelar comanda");
            // A null authorization means the dialog was cancelled, so nothing is removed.
            if (auth == null) return;

            await _vm.CancelarComandaAsync(auth);
        }

        private void OnAbrirComandaEmMesa(Mesa mesa) => _ = AbrirMesaLivreAsync(mesa);

        // "Nova Comanda" sem mesa: escolhe abrir comanda nova ou continuar numa
        // comanda já aberta (avulsa ou de mesa).
        private void OnNovaComanda() => AbrirDialogNovaComanda();

        private async void AbrirDialogNovaComanda(string? numeroInicial = null)
        {
            var dlg = new NovaComandaDialog(_vm.BuscarComandaAbertaPorNumero, numeroInicial) { Owner = this };
            if (!dlg.ShowDialog().GetValueOrDefault())
                return;

            // Continuar numa comanda já aberta: mostra a aba dela e abre.
            if (dlg.ComandaExistente is { } existente)
            {
                // The tables tab is shown only if the tab's MesaId belongs to a listed table.
                // Otherwise the loose-tabs tab is used.
                _vm.AbaMesas = existente.MesaId is int mesaId && _vm.MesasLista.Any(m => m.Id == mesaId);
                AbrirComanda(existente.Id);
                return;
            }

            if (!await _vm.AbrirNovaComandaAsync(dlg.NumeroComanda, dlg.ClienteNome, clienteFone: dlg.ClienteFone))
                return;

            // Comanda recém-aberta e vazia → abre a busca de produtos para
            // lançar os itens em sequência.
            if (_vm.ComandaAtiva is { } ca && _vm.ComandaEstaVazia(ca.Id))
                AgendarLancamentoItens();
        }

        // ==================================================================
        // Transferir mesa
        // ==================================================================
        private async void Transferir_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.ComandaAtiva == null) return;

            var dlg = new TransferirMesaDialog(_vm.ComandaAtiva, _vm.MesasLista, _vm.ComandasLista) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            await _vm.TransferirAsync(dlg.MesaDestino, dlg.MoverComandaInteira, dlg.ItemIdsSelecionados);
        }

        // ==================================================================
        // Juntar mesas
        // ==================================================================
        private async void Juntar_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.ComandaAtiva == null) return;

            // Any exception while building or showing the dialog, or while joining, is shown as a
            // message instead of escaping the async void handler.
            try
            {
                var dlg = new JuntarMesasDialog(_vm.ComandaAtiva, _vm.ComandasLista) { Owner = this };
                if (dlg.ShowDialog() != true)
                    return;

                await _vm.JuntarAsync(dlg.ComandaIdsSelecionadas, dlg.PercentualTaxa);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Erro ao abrir Juntar Mesas:\n{ex.Message}",
                    "Erro",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
