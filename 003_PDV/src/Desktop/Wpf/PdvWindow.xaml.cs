/*
 * Code-behind of the point-of-sale window. It turns each scanned or typed entry into a sale line:
 * a quantity prefix, a scale label, a product or variation barcode, an open tab number or an
 * internal code, each resolved against the local database and passed through price-list, pizza,
 * variation, free-price and add-on steps before reaching the view model. Checkout runs the payment
 * dialog, then takes either TEF or the regular sale service, and finishes with audit records, tab
 * closing, receipt printing and clearing the sale. `_vm` holds the items, the cash-register state,
 * the customer and the tabs, while `_listaPrecoAtivaId` holds the price list for the current sale.
 * A closed register must be opened before items are added or a sale is finalized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Balanca;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Wpf
{
    public partial class PdvWindow : Window
    {
        /// <summary>
        /// Created here and used only to configure the automatic synchronization service.
        /// </summary>
        private readonly ApiClient _apiClient = new();
        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// Nullable because every read goes through `?.` or a null check; when it is null, TEF
        /// counts as disabled and the TEF menu uses default settings.
        /// </summary>
        private readonly IConfiguration? _configuration;
        private readonly PdvViewModel _vm;
        private DispatcherTimer? _relogioTimer;
        /// <summary>
        /// Active price list for the current sale; null means the product's own registered price.
        /// It is set only through the price-list menu and reset after each finalized or cancelled
        /// sale.
        /// </summary>
        private int? _listaPrecoAtivaId;
        private string? _listaPrecoAtivaNome;
        private readonly IVendaService _vendaService;
        private readonly FiscalManager _fiscalManager;
        private readonly ICupomNaoFiscalService _cupomNaoFiscalService;
        private readonly ICaixaService _caixaService;
        private readonly IFiscalService _fiscalService;
        private readonly ITefService? _tefService;
        private readonly IFinalizadorTefPosService _finalizadorTefPos;
        private readonly PDV.Core.Application.Services.ImpressaoCaixaService _impressaoCaixa;
        /// <summary>
        /// True only when the configuration value "Tef:Habilitado" reads as true; a missing
        /// section, a missing key or a null configuration all give false.
        /// </summary>
        private bool TefHabilitado => _configuration?.GetSection("Tef").GetValue<bool>("Habilitado") == true;

        private System.Collections.Generic.IReadOnlyList<string> FormasQueChamamTef
        {
            get
            {
                // Reads the "Tef:FormasTef" string array. With the setting missing or empty, only
                // "TEF POS" triggers TEF; otherwise blank entries are dropped and the rest
                // trimmed, e.g. [" Crédito ", ""] becomes ["Crédito"]. A list made only of blanks
                // yields an empty array, so no payment form would match.
                var lista = _configuration?.GetSection("Tef").GetSection("FormasTef").Get<string[]>();
                if (lista == null || lista.Length == 0)
                    return new[] { "TEF POS" };
                return lista.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()).ToArray();
            }
        }

        /// <summary>
        /// Chooses the TEF POS checkout route: TEF must be enabled and the dialog must return
        /// exactly one payment, so any split payment skips it. The form is compared
        /// case-insensitively, so "tef pos" matches the default "TEF POS".
        /// </summary>
        private bool DeveUsarTef(string formaPrincipal, List<PagamentoItem> pagamentos)
        {
            if (!TefHabilitado || pagamentos.Count != 1) return false;
            return FormasQueChamamTef.Any(f => string.Equals(f, formaPrincipal, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Set to true only after the register is closed successfully, just before the window
        /// closes itself, so the code that opened the window can tell a register close from a plain
        /// exit.
        /// </summary>
        public bool FechouCaixaComSucesso { get; private set; }
        /// <summary>
        /// False for the pharmacy segment; it removes the tab button, changes the entry tooltip,
        /// turns off tab-number lookup for scanned codes, hides the "Ler Comanda" menu entry and is
        /// passed to the shortcut help dialog.
        /// </summary>
        private readonly bool _usaComandas = !TemaSegmento.EhFarmacia();

        public PdvWindow(
            DatabaseHelper dbHelper,
            IVendaService vendaService,
            IFiscalService fiscalService,
            IBalancaService balancaService,
            PDV.Balanca.BalancaCheckout balancaCheckout,
            ICaixaService caixaService,
            ICupomNaoFiscalService cupomNaoFiscalService,
            IFinalizadorTefPosService finalizadorTefPos,
            ITefService tefService,
            IConfiguration configuration,
            FiscalManager fiscalManager,
            PDV.Core.Application.Services.ImpressaoCaixaService impressaoCaixa)
        {
            // Runs before InitializeComponent so the XAML is loaded with the WPF application
            // already in place.
            AppNavigationHelper.GarantirAplicacaoWpf();
            InitializeComponent();

            _dbHelper = dbHelper;
            _configuration = configuration;
            _vendaService = vendaService;
            _fiscalManager = fiscalManager;
            _cupomNaoFiscalService = cupomNaoFiscalService;
            _caixaService = caixaService;
            _fiscalService = fiscalService;
            _tefService = tefService;
            _finalizadorTefPos = finalizadorTefPos;
            _impressaoCaixa = impressaoCaixa;
            // The view model gets the same cash-register service as the window, so register state
            // read through `_vm` and register operations done here use the same service.
            _vm = new PdvViewModel(dbHelper, caixaService);

            // View-model notices reach the status line, and those flagged as errors also show a
            // warning box.
            _vm.Aviso += OnMensagem;
            // Only CaixaAberto changes are handled: they flip the register button caption and
            // re-fit the shortcut bar, because the caption width changes.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PdvViewModel.CaixaAberto))
                    AtualizarBotaoCaixa();
            };
            DataContext = _vm;
            Title = PDV.Core.Infrastructure.Oem.OemBranding.TituloPdv;
            LblVersao.Text = "v" + VersaoApp.Obter();

            // The theme is applied to the named subtotal bar, shortcut panel, finish button and
            // logo elements, which must therefore exist once InitializeComponent has run.
            TemaPdv.Carregar().Aplicar(this, BarraSubtotal, LblSubtotalRotulo, LblSubtotalValor,
                                       PnlAtalhos, BtnConcluir, MarcaPadraoPdv, ImgLogoPdv);

            // Removing the tab button from the panel, rather than hiding it, also keeps it out of
            // the width measuring and overflow order, since OrdemSaidaAtalhos filters on panel
            // membership.
            if (!_usaComandas)
            {
                PnlAtalhos.Children.Remove(BtnComanda);
                TxtEntrada.ToolTip = "Código de barras / referência / ID (Enter para buscar ou concluir venda) — F1 para ver todos os atalhos";
            }

            // Load order: read the register state, set the button caption, show and start the
            // clock, focus the entry, and only then await the first synchronization so the window
            // is usable while it runs; the last-sync label is refreshed once it finishes.
            Loaded += async (_, _) =>
            {
                _vm.VerificarCaixaAberto();
                AtualizarBotaoCaixa();
                _vm.AtualizarDataHora();
                IniciarRelogio();
                FocarEntrada();
                await SincronizacaoAutomaticaServico.GarantirSyncInicialAsync(_vm.DefinirMensagem);
                _vm.AtualizarUltimaSincronizacao();
            };

            // Every time the window becomes active again, for example after a dialog closes, the
            // keyboard returns to the entry box so the scanner keeps typing into it.
            Activated += (_, _) => FocarEntrada();
            Closed += (_, _) => _relogioTimer?.Stop();
            // Synchronization is configured and started in the constructor, before Loaded, so the
            // initial sync in the Loaded handler runs on a service that is already set up.
            ConfigurarSincronizacaoAutomatica();
        }

        private void IniciarRelogio()
        {
            // The date and time label is refreshed every 30 seconds; the first refresh comes from
            // the Loaded handler, not from the timer.
            _relogioTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _relogioTimer.Tick += (_, _) => _vm.AtualizarDataHora();
            _relogioTimer.Start();
        }

        private void ConfigurarSincronizacaoAutomatica()
        {
            // The synchronization service is static; it receives the API client, database and
            // register service, and Iniciar ties it to this window's dispatcher.
            SincronizacaoAutomaticaServico.Configurar(_apiClient, _dbHelper, _caixaService);
            SincronizacaoAutomaticaServico.Iniciar(Dispatcher);
            _vm.AtualizarUltimaSincronizacao();

            // The window subscribes to a static event, so it unsubscribes when closed; otherwise
            // the static event would keep a reference to the closed window and keep calling into
            // it.
            SincronizacaoAutomaticaServico.Alterada += OnSyncAutomaticaAlterada;
            Closed += (_, _) => SincronizacaoAutomaticaServico.Alterada -= OnSyncAutomaticaAlterada;
        }

        private void OnSyncAutomaticaAlterada()
        {
            // Dispatcher.Invoke runs the label refresh on the UI thread and blocks the raising
            // thread until it finishes, whichever thread raised the event.
            Dispatcher.Invoke(_vm.AtualizarUltimaSincronizacao);
        }

        private void FocarEntrada()
        {
            // Queued at Input priority so focus is set after the pending work that would otherwise
            // take it, such as a dialog closing; the two calls set logical focus and keyboard
            // focus.
            Dispatcher.BeginInvoke(() =>
            {
                TxtEntrada.Focus();
                Keyboard.Focus(TxtEntrada);
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// Handler for view-model notices: every message goes to the status line, and error
        /// messages also open a modal warning.
        /// </summary>
        private void OnMensagem(string mensagem, bool erro)
        {
            _vm.DefinirMensagem(mensagem);
            if (erro) MessageBox.Show(mensagem, "PDV", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void TxtEntrada_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on an empty entry with items in the sale finalizes, so the operator can scan
            // and press Enter twice to close. Empty with no items just goes through
            // ProcessarCodigo, which returns at once.
            if (e.Key == Key.Enter)
            {
                var texto = TxtEntrada.Text.Trim();
                if (string.IsNullOrWhiteSpace(texto) && _vm.TemItens)
                {
                    Finalizar_Click(sender, e);
                    e.Handled = true;
                    return;
                }
                // Logs the raw text before trimming, so leading or trailing spaces from the
                // scanner show in the log.
                Logger.Info($"PDV: Enter pressionado — texto='{TxtEntrada.Text}'", nameof(PdvWindow));
                ProcessarCodigo(texto);
                e.Handled = true;
            }
        }

        private void ProcessarCodigo(string codigo)
        {
            // Order of resolution: quantity prefix, scale label, product or variation barcode,
            // open tab number, internal code or id, and finally the search dialog prefilled with
            // the text. The finally block clears the entry on every path except this blank-input
            // return.
            if (string.IsNullOrWhiteSpace(codigo)) return;
            try
            {
                decimal quantidade = 1m;
                string codigoLimpo = codigo.Trim();

                // Parse: QTD*CODIGO (ex: 2*7891234567890)
                if (codigoLimpo.Contains("*"))
                {
                    // Examples: "2*7891" gives quantity 2 and code "7891"; "2*3*4" has three parts
                    // and "2*" an empty code, so both fail with the format message.
                    var partes = codigoLimpo.Split('*', StringSplitOptions.None);
                    if (partes.Length == 2 && !string.IsNullOrWhiteSpace(partes[1]))
                    {
                        // The comma is turned into a dot and parsed with the invariant culture, so
                        // "2,5*123" gives 2.5; "0*123", "-1*123" and "*123" fail the q > 0 or
                        // parse test and show the quantity message.
                        if (decimal.TryParse(partes[0].Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var q) && q > 0)
                        {
                            quantidade = q;
                            codigoLimpo = partes[1].Trim();
                        }
                        else
                        {
                            _vm.DefinirMensagem("Quantidade inválida. Use QTD*CODIGO (ex: 2*7891).");
                            return;
                        }
                    }
                    else
                    {
                        _vm.DefinirMensagem("Formato inválido. Use QTD*CODIGO (ex: 2*7891).");
                        return;
                    }
                }

                // Etiquetas de balança (código de barras / PLU / preço).
                if (TentarProcessarEtiquetaBalanca(codigoLimpo)) return;

                // Reached only when the code is not a scale label. Labels set their own quantity,
                // so a QTD* prefix in front of a label code is not used.
                Produto? produto = BuscarProdutoPorCodigoBarras(codigoLimpo);
                if (produto != null)
                {
                    // A product barcode match wins over a tab number with the same digits; tabs
                    // are tried only when tabs are in use and no quantity prefix other than 1 was
                    // typed.
                    AdicionarProduto(produto, quantidade);
                }
                else if (_usaComandas && quantidade == 1 && ComandaPdvServico.BuscarAbertaPorNumero(_dbHelper, codigoLimpo) != null)
                {
                    // Código de barras da comanda (impresso na etiqueta).
                    LerComanda(codigoLimpo);
                }
                else if ((produto = BuscarProdutoPorCodigoInterno(codigoLimpo)) != null)
                {
                    // The internal-code lookup is last because it scans the whole product table.
                    AdicionarProduto(produto, quantidade);
                }
                else
                {
                    // Nothing matched: the search dialog opens filtered by the code and keeps the
                    // typed quantity, so choosing a product there still adds that quantity.
                    _vm.DefinirMensagem($"Produto '{codigoLimpo}' não encontrado — use a busca.");
                    AbrirBuscaProduto(codigoLimpo, quantidade);
                }
            }
            catch (Exception ex)
            {
                // Any exception while resolving or adding is shown in a box; the finally block
                // below still clears and refocuses the entry.
                MessageBox.Show($"Erro ao processar código:\n{ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                TxtEntrada.Clear();
                TxtEntrada.Focus();
            }
        }

        /// <summary>Código de barras da variação (sincronizado do app) ou do produto base.</summary>
        private Produto? BuscarProdutoPorCodigoBarras(string codigo)
        {
            // Variation barcodes are checked first: the parent product is loaded and overwritten
            // with the variation's id, description, price (written with the invariant culture) and
            // its barcode when it has one. If the parent product is missing, the product barcode
            // lookup below runs instead.
            var variacao = _dbHelper.BuscarVariacaoPorCodigoBarras(codigo);
            if (variacao != null)
            {
                var produto = _dbHelper.BuscarProdutoPorId(variacao.ProdutoId);
                if (produto != null)
                {
                    produto.VariacaoId = variacao.Id;
                    produto.StrGrade = variacao.Descricao;
                    produto.ValorUnitario = variacao.Valor.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(variacao.CodigoBarras))
                        produto.CodigoBarras = variacao.CodigoBarras;
                    return produto;
                }
            }
            var prodBase = _dbHelper.BuscarProdutoPorCodigoBarras(codigo);
            // The barcode hit is reloaded by id so the full record is returned; when that reload
            // finds nothing, the barcode search result itself is used.
            return prodBase != null ? _dbHelper.BuscarProdutoPorId(prodBase.Id) ?? prodBase : null;
        }

        /// <summary>Busca produto pelo número sequencial (código interno) ou id interno.</summary>
        private Produto? BuscarProdutoPorCodigoInterno(string codigo)
        {
            // Loads every product and scans them in memory; the log line records the product
            // count, which is useful when a code is not found.
            var todos = _dbHelper.BuscarTodosProdutos();
            Logger.Info($"PDV: código '{codigo}' não encontrado por código de barras — {todos?.Count ?? 0} produtos no banco local", nameof(PdvWindow));
            // The first product in list order wins, matching either the trimmed sequential number
            // case-insensitively or a numeric id, e.g. "15" matches NumeroSequencial "15" or Id
            // 15, whichever comes first.
            var p = todos?.FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(x.NumeroSequencial) &&
                 x.NumeroSequencial.Trim().Equals(codigo, StringComparison.OrdinalIgnoreCase)) ||
                (int.TryParse(codigo, out var id) && x.Id == id));
            if (p == null) return null;
            // The match is reloaded by id for the full record, falling back to the scanned
            // instance.
            return _dbHelper.BuscarProdutoPorId(p.Id) ?? p;
        }

        /// <summary>
        /// Etiqueta CÓDIGO+PREÇO: 7 dígitos código + 5 preço centavos. Preço é do CLIENTE — define a qtde.
        /// </summary>
        private bool ProcessarEtiqueta_CodigoBarrasPreco(string codigo)
        {
            // Layout of the 13 digits: positions 0–6 are the product barcode (including the
            // leading 2), 7–11 the price in cents, and the last digit is not read. Example
            // "2001234012507": code "2001234", price "01250" = R$12.50.
            if (codigo.Length != 13) return false;
            string codigoProduto = codigo.Substring(0, 7);
            string precoCentavos = codigo.Substring(7, 5);
            if (!decimal.TryParse(precoCentavos, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal precoCentavosTotal) || precoCentavosTotal <= 0)
                return false;
            // Unlike the PLU readers, the product is found through its barcode field using the
            // 7-digit code, not through the scale reference.
            var produto = _dbHelper.BuscarProdutoPorCodigoBarras(codigoProduto);
            if (produto == null) return false;

            decimal precoCliente = precoCentavosTotal / 100m;
            decimal precoUnitario = 0m;
            decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out precoUnitario);
            // The quantity is the label price divided by the unit price, rounded to 3 decimals:
            // R$12.50 at R$25.00 gives 0.5, and R$10.00 at R$3.00 gives 3.333. With an unreadable
            // or zero unit price, the quantity is 1 and the label price becomes the unit price.
            decimal qtde = precoUnitario > 0 ? Math.Round(precoCliente / precoUnitario, 3) : 1m;
            // The unit price, not the label total, is stored as the item price, so the line
            // subtotal is quantity times unit price (3.333 × 3.00 = 9.999 in the example above).
            AdicionarProdutoComPrecoFixo(produto, qtde, precoUnitario > 0 ? precoUnitario : precoCliente);
            Logger.Info($"PDV: Etiqueta CÓDIGO+PREÇO | código={codigoProduto} | {produto.Nome} | {qtde} | R${precoCliente:F2}", nameof(PdvWindow));
            return true;
        }

        /// <summary>
        /// Etiqueta PLU5+PREÇO: identificador 2 + 5 PLU + 5 preço em centavos. Preço define qtde.
        /// </summary>
        private bool ProcessarEtiqueta_Plu5Preco(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout: digit 0 is the 2, digits 1–5 the PLU, 6–10 the price in cents, 11 and 12 are
            // not read. Example "2001230125007": PLU 123, price R$12.50.
            string plu = codigo.Substring(1, 5);
            string precoCentavos = codigo.Substring(6, 5);

            // PLU 0 is rejected because "00000" cannot name a product; a non-numeric PLU fails the
            // same way.
            if (!int.TryParse(plu, out int pluInt) || pluInt == 0) return false;
            if (!decimal.TryParse(precoCentavos, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal precoCentavosTotal) || precoCentavosTotal <= 0)
                return false;

            decimal precoCliente = precoCentavosTotal / 100m;
            var produto = BuscarProdutoPorPlu(pluInt);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    _vm.DefinirMensagem($"✗ PLU '{plu}' não encontrado. Verifique 'Referência Balança' no cadastro.");
                // When a pattern is configured (flag true) a missing PLU shows a message and
                // counts as handled, so the code is not searched further; in automatic mode it
                // returns false so the next reader is tried.
                return mostrarErroSeNaoAchar;
            }

            decimal precoUnitario = 0m;
            decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out precoUnitario);
            // Same quantity rule as the barcode+price label: price divided by unit price, rounded
            // to 3 decimals, or 1 when the unit price is unknown.
            decimal qtde = precoUnitario > 0 ? Math.Round(precoCliente / precoUnitario, 3) : 1m;
            AdicionarProdutoComPrecoFixo(produto, qtde, precoUnitario > 0 ? precoUnitario : precoCliente);
            Logger.Info($"PDV: Etiqueta PLU5+PREÇO | PLU={pluInt} | {produto.Nome} | {qtde} | R${precoCliente:F2}", nameof(PdvWindow));
            return true;
        }

        /// <summary>
        /// Etiqueta PLU6+PESO: identificador 2 + 6 PLU + 5 peso em gramas. Peso define qtde em kg.
        /// </summary>
        private bool ProcessarEtiqueta_Plu6Peso(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout: digit 0 is the 2, digits 1–6 the PLU, 7–11 the weight in grams, 12 is not
            // read. Example "2000123005007": PLU 123, 500 g.
            string plu = codigo.Substring(1, 6);
            string peso = codigo.Substring(7, 5);

            if (!int.TryParse(plu, out int pluInt) || pluInt == 0) return false;
            if (!decimal.TryParse(peso, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal pesoGramas) || pesoGramas <= 0)
                return false;

            // Grams become kilograms rounded to 3 decimals, so 500 g gives 0.500 and 1250 g gives
            // 1.250.
            decimal qtdeEmKg = Math.Round(pesoGramas / 1000m, 3);
            var produto = BuscarProdutoPorPlu(pluInt);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    _vm.DefinirMensagem($"✗ PLU '{plu}' não encontrado. Verifique 'Referência Balança' no cadastro.");
                return false;
            }

            // Weight labels use the product's own price, resolved later through the active price
            // list in AdicionarProduto, with the weight as quantity.
            AdicionarProduto(produto, qtdeEmKg);
            Logger.Info($"PDV: Etiqueta PLU6+PESO | PLU={pluInt} | {produto.Nome} | {qtdeEmKg:0.000} kg", nameof(PdvWindow));
            return true;
        }

        /// <summary>
        /// Etiqueta PLU4+PREÇO: identificador 2 + 4 PLU + 6 preço centavos. Preço do cliente define qtde.
        /// </summary>
        private bool ProcessarEtiqueta_Plu4Preco(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout: digit 0 is the 2, digits 1–4 the PLU, 5–10 the price in cents (6 digits), 11
            // and 12 are not read. Example "2012300125007": PLU 123, "001250" = R$12.50.
            string plu = codigo.Substring(1, 4);
            string precoCentavos = codigo.Substring(5, 6);

            if (!int.TryParse(plu, out int pluInt) || pluInt == 0) return false;
            if (!decimal.TryParse(precoCentavos, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal precoCentavosTotal) || precoCentavosTotal <= 0)
                return false;

            decimal precoCliente = precoCentavosTotal / 100m;
            var produto = BuscarProdutoPorPlu(pluInt);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    _vm.DefinirMensagem($"✗ PLU '{plu}' não encontrado. Verifique 'Referência Balança' no cadastro.");
                return mostrarErroSeNaoAchar;
            }

            decimal precoUnitario = 0m;
            decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out precoUnitario);
            // The quantity comes from the label price as in the other price labels; e.g. R$12.50
            // for a product at R$50.00 gives 0.25.
            decimal qtde = precoUnitario > 0 ? Math.Round(precoCliente / precoUnitario, 3) : 1m;
            AdicionarProdutoComPrecoFixo(produto, qtde, precoUnitario > 0 ? precoUnitario : precoCliente);
            Logger.Info($"PDV: Etiqueta PLU4+PREÇO | PLU={pluInt} | {produto.Nome} | {qtde} | R${precoCliente:F2}", nameof(PdvWindow));
            return true;
        }

        /// <summary>
        /// Etiqueta PLU4+PESO: identificador 2 + 4 PLU + 6 peso gramas. Peso define qtde em kg (0,250 = 250g).
        /// </summary>
        private bool ProcessarEtiqueta_Plu4Peso(string codigo, bool mostrarErroSeNaoAchar)
        {
            // Layout: digit 0 is the 2, digits 1–4 the PLU, 5–10 the weight in grams (6 digits).
            // Example "2012300025007": PLU 123, "000250" = 250 g, i.e. 0.250 kg.
            string plu = codigo.Substring(1, 4);
            string peso = codigo.Substring(5, 6);

            if (!int.TryParse(plu, out int pluInt) || pluInt == 0) return false;
            if (!decimal.TryParse(peso, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal pesoGramas) || pesoGramas <= 0)
                return false;

            // Six weight digits allow up to 999999 g, which is 999.999 kg after the division.
            decimal qtdeEmKg = Math.Round(pesoGramas / 1000m, 3);
            var produto = BuscarProdutoPorPlu(pluInt);
            if (produto == null)
            {
                if (mostrarErroSeNaoAchar)
                    _vm.DefinirMensagem($"✗ PLU '{plu}' não encontrado. Verifique 'Referência Balança' no cadastro.");
                return mostrarErroSeNaoAchar;
            }

            AdicionarProduto(produto, qtdeEmKg);
            Logger.Info($"PDV: Etiqueta PLU4+PESO | PLU={pluInt} | {produto.Nome} | {qtdeEmKg:0.000} kg", nameof(PdvWindow));
            return true;
        }

        /// <summary>
        /// Scale settings are loaded once per window, on the first label-like code. The flag is set
        /// even when loading throws, so a failed load is not retried and PadraoEtiqueta keeps
        /// whatever value BalancaConfig already holds.
        /// </summary>
        private bool _configBalancaCarregada;

        /// <summary>
        /// Etiqueta de balança: EAN-13 de uso interno (começa com 2). O padrão configurado em
        /// Balança (<see cref="BalancaConfig.PadraoEtiqueta"/>) escolhe o leitor; em Automatico os
        /// leitores são tentados um a um, sem mensagem, e só quando nenhum produto tem esse código
        /// de barras.
        /// </summary>
        /// <returns>true quando a etiqueta foi tratada aqui (item lançado ou erro já mostrado).</returns>
        private bool TentarProcessarEtiquetaBalanca(string codigo)
        {
            // Only 13-character, all-digit codes starting with 2 are treated as scale labels;
            // every other code goes straight to the normal product lookup.
            if (codigo.Length != 13 || codigo[0] != '2' || !codigo.All(char.IsDigit))
                return false;

            if (!_configBalancaCarregada)
            {
                try { BalancaConfig.Load(); }
                catch (Exception ex) { Logger.Warning("Configuração da balança não carregada: " + ex.Message, nameof(PdvWindow)); }
                _configBalancaCarregada = true;
            }

            // A configured pattern picks exactly one reader, and that reader reports its own
            // errors. Any value not listed here falls through to the automatic detection below.
            switch (BalancaConfig.PadraoEtiqueta)
            {
                case PadraoEtiquetaBalanca.CodigoBarrasPreco: return ProcessarEtiqueta_CodigoBarrasPreco(codigo);
                case PadraoEtiquetaBalanca.Plu5Preco: return ProcessarEtiqueta_Plu5Preco(codigo, true);
                case PadraoEtiquetaBalanca.Plu6Peso: return ProcessarEtiqueta_Plu6Peso(codigo, true);
                case PadraoEtiquetaBalanca.Plu4Preco: return ProcessarEtiqueta_Plu4Preco(codigo, true);
                case PadraoEtiquetaBalanca.Plu4Peso: return ProcessarEtiqueta_Plu4Peso(codigo, true);
            }

            // In automatic mode a real product with this full barcode wins, so a registered code
            // starting with 2 is never misread as a label.
            if (BuscarProdutoPorCodigoBarras(codigo) != null)
                return false;
            // Readers run in this order and stop at the first success, so a code that the
            // barcode+price reader accepts is never tried as a PLU label. All are called without
            // error messages.
            return ProcessarEtiqueta_CodigoBarrasPreco(codigo)
                || ProcessarEtiqueta_Plu5Preco(codigo, false)
                || ProcessarEtiqueta_Plu6Peso(codigo, false)
                || ProcessarEtiqueta_Plu4Preco(codigo, false)
                || ProcessarEtiqueta_Plu4Peso(codigo, false);
        }

        /// <summary>Busca produto pelo PLU (PLU de balança) ou pelo ID. PLU prioritário.</summary>
        private Produto? BuscarProdutoPorPlu(int plu)
        {
            // Scans all products twice: first for a matching scale reference, then for a matching
            // id. PLU 123 therefore picks the product whose scale reference is 123 over the
            // product with Id 123. The match is returned as loaded, without the reload by id used
            // elsewhere.
            var todos = _dbHelper.BuscarTodosProdutos();
            var porPlu = todos?.FirstOrDefault(p =>
                p.ReferenciaBalanca.HasValue &&
                p.ReferenciaBalanca.Value == plu);
            if (porPlu != null) return porPlu;
            return todos?.FirstOrDefault(p => p.Id == plu);
        }

        /// <summary>
        /// Cria um produto temporário com valor unitário informado (total do item).
        /// </summary>
        private void AdicionarProdutoComPrecoFixo(Produto produto, decimal quantidade, decimal precoTotal)
        {
            // Builds a separate product carrying only the listed fields, with the given price, so
            // the shared record is not changed; any other field keeps the default that Produto
            // gives it.
            var produtoComPreco = new Produto
            {
                Id = produto.Id,
                Nome = produto.Nome,
                CodigoBarras = produto.CodigoBarras,
                Unidade = produto.Unidade,
                BalancaPdv = produto.BalancaPdv,
                ReferenciaBalanca = produto.ReferenciaBalanca,
                ValorUnitario = precoTotal.ToString(CultureInfo.InvariantCulture)
            };
            // The copy still goes through AdicionarProduto, so it is passed through the active
            // price list resolution and the dialog steps like any other product.
            AdicionarProduto(produtoComPreco, quantidade);
        }

        private void AdicionarProduto(Produto produto, decimal qtd)
        {
            // Step order: price-list price, then pizza or variation choice, then free price, then
            // add-ons, then the open-register check. Cancelling any dialog leaves the sale
            // unchanged.
            produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, produto);

            // Products that already carry a pizza composition skip the pizza picker; a null result
            // from the picker means it was cancelled.
            if (produto.Pizza == null && _dbHelper.ProdutoEhPizza(produto.Id))
            {
                var pizza = PizzaSelecao.Resolver(this, _dbHelper, produto);
                if (pizza == null) return;
                produto = pizza;
            }
            else if (_dbHelper.ProdutoRequerSelecaoVariacao(produto))
            {
                var dialogVar = new VariacaoProdutoDialog(_dbHelper, produto, _listaPrecoAtivaId) { Owner = this };
                if (dialogVar.ShowDialog() != true || dialogVar.ProdutoSelecionado == null) return;
                // The chosen variation is priced again, because its price can differ from the
                // parent's price in the active list.
                produto = ClonarProdutoComPrecoDeVenda(_dbHelper, _listaPrecoAtivaId, dialogVar.ProdutoSelecionado);
            }

            // Free-price products ask for the price, prefilled with the resolved price; pizzas are
            // excluded because their price comes from the pizza picker.
            if (produto.PrecoLivre == 1 && produto.Pizza == null)
            {
                decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture, out decimal precoBase);

                var dlgPreco = new PrecoLivreDialog(produto.Nome, precoBase) { Owner = this };
                if (dlgPreco.ShowDialog() != true) return;

                // Only a real change from a non-zero base price is audited: base R$10.00 typed as
                // R$12.00 records valor 12 and valorAnterior 10, while a base of 0 records
                // nothing.
                if (precoBase > 0 && dlgPreco.Preco != precoBase)
                    AuditoriaService.Registrar("alterar_preco",
                        "Preço informado no PDV: " + produto.Nome,
                        produtoId: produto.Id, produtoNome: produto.Nome, quantidade: qtd,
                        valor: dlgPreco.Preco, valorAnterior: precoBase);

                produto = ClonarProdutoComPrecoFixo(produto, dlgPreco.Preco);
            }

            if (produto.Pizza == null)
            {
                // Add-ons apply only to non-pizza products that have some; when the dialog is
                // confirmed with none chosen, the product goes in unchanged.
                var adicionais = _dbHelper.ListarAdicionaisProduto(produto.Id);
                if (adicionais.Count > 0)
                {
                    decimal.TryParse(produto.ValorUnitario?.Replace(',', '.'),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture, out decimal valorBase);

                    var dialogAdicionais = new AdicionaisDialog(produto.Nome ?? string.Empty, valorBase, adicionais) { Owner = this };
                    // Cancelling the add-on dialog drops the whole item, not just the add-ons.
                    if (dialogAdicionais.ShowDialog() != true) return;

                    if (dialogAdicionais.Escolhidos.Count > 0)
                        produto = ClonarProdutoComAdicionais(produto, valorBase, dialogAdicionais.Escolhidos);
                }
            }

            Logger.Info(
                $"PDV: AdicionarProduto '{produto.Nome}' (id={produto.Id}) — CaixaAberto={_vm.CaixaAberto}, UsuarioID={Sessao.UsuarioID}",
                nameof(PdvWindow));

            // The register check comes after all selection dialogs, so the operator may be asked
            // to open the register only once the item is fully defined.
            if (!_vm.CaixaAberto && !GarantirCaixaAberto())
                return;

            _vm.AdicionarProduto(produto, qtd);
        }

        private static Produto ClonarProdutoComPrecoFixo(Produto origem, decimal preco)
        {
            // Deep copy through a JSON round-trip so the incoming product object is not changed.
            // If deserialization returns null, the original is returned without the new price.
            var clone = JsonConvert.DeserializeObject<Produto>(JsonConvert.SerializeObject(origem));
            if (clone == null) return origem;
            clone.ValorUnitario = preco.ToString(CultureInfo.InvariantCulture);
            return clone;
        }

        private static Produto ClonarProdutoComAdicionais(Produto origem, decimal valorBase, List<AdicionalProduto> adicionais)
        {
            // Example: base R$20.00 with add-ons R$3.00 and R$2.50 gives R$25.50 on a copy named
            // "Lanche + Bacon + Ovo".
            var total = valorBase + adicionais.Sum(a => a.Valor);
            var clone = ClonarProdutoComPrecoFixo(origem, total);
            // A failed copy comes back as the same object; returning early keeps the add-on suffix
            // off the original.
            if (ReferenceEquals(clone, origem)) return origem;

            var sufixo = " + " + string.Join(" + ", adicionais.Select(a => a.Nome));
            var nome = (origem.Nome ?? string.Empty) + sufixo;
            // The name with suffixes is cut to 120 characters.
            clone.Nome = nome.Length > 120 ? nome[..120] : nome;
            return clone;
        }

        private void AbrirIdentificacaoConsumidor()
        {
            // Confirming copies document, name, address and client id into the view model;
            // cancelling clears all four, so F3 followed by cancel removes an earlier
            // identification.
            var dlg = new IdentificarConsumidorDialog(_dbHelper) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _vm.CpfConsumidor = dlg.CpfCnpj;
                _vm.ClienteNome = dlg.ClienteNome;
                _vm.ClienteEndereco = dlg.ClienteEndereco;
                _vm.ClienteId = dlg.ClienteId;
                _vm.DefinirMensagem(string.IsNullOrEmpty(_vm.CpfConsumidor)
                    ? "Venda sem identificação de consumidor"
                    : $"Consumidor identificado: {FormatarCpfCnpjExibicao(_vm.CpfConsumidor)}");
                return;
            }

            _vm.CpfConsumidor = null;
            _vm.ClienteNome = null;
            _vm.ClienteEndereco = null;
            _vm.ClienteId = null;
            _vm.DefinirMensagem("Venda sem identificação de consumidor");
        }

        private void AbrirIdentificacaoConsumidor_Click(object sender, RoutedEventArgs e) =>
            AbrirIdentificacaoConsumidor();

        /// <summary>
        /// Abre o seletor/cadastro de cliente (usado também pelo botão "Identificar Consumidor"
        /// do diálogo de finalização para mandar CPF direto na NFC-e). Retorna o Id do cliente
        /// escolhido (ou null se nenhum). Atualiza os campos do ViewModel se sim.
        /// </summary>
        private int? IdentificarConsumidorNoDialogo()
        {
            // Callback for the finalize dialog. Unlike AbrirIdentificacaoConsumidor, cancelling
            // here leaves any existing identification in place and only returns null.
            var dlg = new IdentificarConsumidorDialog(_dbHelper) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _vm.CpfConsumidor   = dlg.CpfCnpj;
                _vm.ClienteNome     = dlg.ClienteNome;
                _vm.ClienteEndereco = dlg.ClienteEndereco;
                _vm.ClienteId       = dlg.ClienteId;
                return dlg.ClienteId;
            }
            return null;
        }

        /// <summary>
        /// Example: 11 digits "12345678901" become "123.456.789-01", 14 digits "12345678000190"
        /// become "12.345.678/0001-90", and any other length is returned as it is.
        /// </summary>
        private static string FormatarCpfCnpjExibicao(string digitos) => digitos.Length switch
        {
            11 => $"{digitos[..3]}.{digitos.Substring(3, 3)}.{digitos.Substring(6, 3)}-{digitos[9..]}",
            14 => $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/{digitos.Substring(8, 4)}-{digitos[12..]}",
            _ => digitos
        };

        private static Produto? ClonarProdutoComPrecoDeVenda(DatabaseHelper db, int? listaAtivaId, Produto? origem)
        {
            // A null product gives null; a null price is sent to the resolver as an empty string.
            if (origem == null)
                return null;

            var precoBase = origem.ValorUnitario ?? "";
            var precoVenda = db.ResolverValorUnitarioVenda(listaAtivaId, origem.Id, precoBase);
            // When the resolved price equals the current text exactly (ordinal), the same instance
            // is returned and no copy is made.
            if (string.Equals(precoVenda, origem.ValorUnitario, StringComparison.Ordinal))
                return origem;

            // Otherwise a JSON copy carries the list price, so the registered product keeps its
            // own price.
            var clone = JsonConvert.DeserializeObject<Produto>(JsonConvert.SerializeObject(origem));
            if (clone == null)
                return origem;

            clone.ValorUnitario = precoVenda;
            return clone;
        }

        private void LimparListaPrecoAtiva()
        {
            // Called after every finalized or cancelled sale, so a chosen price list lasts for one
            // sale only.
            _listaPrecoAtivaId = null;
            _listaPrecoAtivaNome = null;
        }

        private bool GarantirCaixaAberto()
        {
            // Used before adding items, reading tabs and finalizing. It returns true only when the
            // register was already open, or the operator confirmed, filled in the opening dialog
            // and `_vm.AbrirCaixa` succeeded.
            if (_vm.CaixaAberto) return true;

            var resposta = new ConfirmacaoDialog(
                "Caixa fechado",
                "O caixa está FECHADO.\n\nPara lançar produtos ou finalizar vendas é necessário abrir o caixa primeiro.\n\nDeseja abrir agora?",
                "Sim", false, "Não") { Owner = this };
            if (resposta.ShowDialog() != true)
                return false;

            var dialog = new AbrirCaixaDialog { Owner = this };
            if (dialog.ShowDialog() == true && _vm.AbrirCaixa(dialog.ValorAbertura, dialog.Observacao))
            {
                // The opening receipt is printed only after a successful open; a print error is
                // shown but does not undo the opening.
                ImprimirComprovanteAbertura(dialog.ValorAbertura, dialog.Observacao);
                return true;
            }

            return false;
        }

        private void ImprimirComprovanteAbertura(decimal valorAbertura, string? observacao)
        {
            try
            {
                // The open register is looked up for the session user to get its number; when none
                // is found, 0 is printed.
                var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                _impressaoCaixa.ImprimirAbertura(Sessao.UsuarioNome ?? "Operador", caixa?.Id ?? 0, valorAbertura, observacao);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao imprimir abertura de caixa: " + ex.Message, "Impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ImprimirComprovanteMovimento(string tipo, int numeroCaixa, decimal valor, string? observacao)
        {
            try
            {
                // Shared by cash withdrawal and cash deposit receipts; a missing user name prints
                // as "Operador".
                _impressaoCaixa.ImprimirMovimento(tipo, Sessao.UsuarioNome ?? "Operador", numeroCaixa, valor, observacao);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao imprimir {tipo}: " + ex.Message, "Impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Finalizar_Click(object sender, RoutedEventArgs e)
        {
            // Finalization steps: items present, register open, tabs checked again, payment
            // dialog, then the TEF or regular finishing path chosen from the dialog result.
            if (_vm.Itens.Count == 0)
            {
                MessageBox.Show("Nenhum item na venda.", "PDV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_vm.CaixaAberto && !GarantirCaixaAberto())
                return;

            // Se a venda traz comandas, confere o estado atual no banco (pode ter mudado no App).
            if (_vm.TemComandas && !ConferirComandasAntesDeFinalizar())
                return;

            // Items and the total are read before the dialog; the total covers sale items only,
            // and the tab service charge is added separately.
            var items = _vm.ObterItensVenda();
            var totalBruto = _vm.TotalVendaAtual;

            // The manipulation password from the general settings is handed to the dialog, which
            // uses it for discounts and surcharges.
            var senhaManipula = _dbHelper.GetConfigGeral()?.SenhaManipulaValor;
            decimal desconto = 0m, acrescimo = 0m, troco = 0m;
            string formaPagamentoSelecionada = "Dinheiro";
            List<PagamentoItem> pagamentos = new();
            // A service charge exists only when the sale has tabs. Example: items R$100.00 with a
            // 10% charge give taxaServico 10 and totalComanda R$110.00 in the dialog.
            decimal taxaServico = _vm.TemComandas ? _vm.TaxaServicoComandas() : 0m;
            bool temTaxaServico = taxaServico > 0;
            decimal totalComanda = totalBruto + taxaServico;

            // The TEF service is passed only when TEF is enabled. A newly generated coupon number
            // becomes the TEF order id, and IdentificarConsumidorNoDialogo lets the dialog
            // identify the customer without closing.
            var dlg = new FinalizarVendaDialog(totalComanda, senhaManipula,
                temTaxaServico ? taxaServico : (decimal?)null, _vm.PercentualTaxaComandas, _vm.TaxaServicoAtivaInicial,
                null,
                TefHabilitado ? _tefService : null,
                FormasQueChamamTef.ToList(),
                orderIdTef: Uteis.GerarNumeroCupom(_dbHelper),
                consumidorIdentificado: !string.IsNullOrWhiteSpace(_vm.CpfConsumidor) || !string.IsNullOrWhiteSpace(_vm.ClienteNome),
                identificarConsumidor: IdentificarConsumidorNoDialogo,
                clienteId: _vm.ClienteId)
            { Owner = this };

            // Cancelling the dialog leaves the sale untouched.
            if (dlg.ShowDialog() != true) return;
            desconto = dlg.ValorDesconto;
            acrescimo = dlg.ValorAcrescimo;
            troco = dlg.Troco;
            formaPagamentoSelecionada = dlg.FormaPagamentoSelecionada;
            // A null payment list becomes empty, which the non-fiscal receipt prints as one cash
            // payment of the total.
            pagamentos = dlg.Pagamentos ?? new List<PagamentoItem>();
            // Delivery-receipt and installment choices are kept in the view model because the
            // receipt builder reads them there after finalization.
            _vm.ImprimirCupomEntrega = dlg.ImprimirCupomEntrega;
            _vm.ParcelasCrediario = dlg.ParcelasCrediario;

            // When the charge stays on, the helper adds it to the returned surcharge: the dialog's
            // surcharge leaves the service charge out, and totalBruto holds only the items.
            if (temTaxaServico && dlg.TaxaServicoAtiva)
                acrescimo = PDV.Core.Application.Services.VendaFinalizacaoHelper
                    .CalcularAcrescimoAplicado(acrescimo, taxaServico, taxaComandasAtiva: true);

            // Example: items R$100.00, discount R$5.00 and a surcharge of R$10.00 once the service
            // charge is included give R$105.00.
            decimal totalComDesconto = totalBruto - desconto + acrescimo;
            var cpf = _vm.CpfConsumidor;

            // TEF vindo da janela de Checkout (já finalizado) — apenas emitir fiscal
            if (dlg.TefResultado != null)
            {
                // TEF was already completed inside the payment dialog, so only the receipt type is
                // chosen and the TEF result is passed to the sale service.
                var escolhaCheckout = new EscolhaTipoVendaDialog(true) { Owner = this };
                if (escolhaCheckout.ShowDialog() != true) return;
                await ExecutarFinalizacaoAsync(items, formaPagamentoSelecionada, escolhaCheckout.EmitirNFCe, cpf, troco, desconto, acrescimo, totalComDesconto, pagamentos, dlg.TefResultado, dlg.ParcelasCrediario, dlg.ClienteId);
                return;
            }

            // Single-payment sales in a TEF form go through the POS TEF finisher, which asks for
            // the receipt type itself.
            if (DeveUsarTef(formaPagamentoSelecionada, pagamentos))
            {
                await FinalizarComSuperTefAsync(items, totalComDesconto, formaPagamentoSelecionada, cpf, troco, desconto, acrescimo, pagamentos);
                return;
            }

            // All other sales: the operator chooses between NFC-e and non-fiscal, then the sale
            // service finishes the sale.
            var escolha = new EscolhaTipoVendaDialog(false) { Owner = this };
            if (escolha.ShowDialog() != true) return;
            bool emitirNfce = escolha.EmitirNFCe;

            await ExecutarFinalizacaoAsync(items, formaPagamentoSelecionada, emitirNfce, cpf, troco, desconto, acrescimo, totalComDesconto, pagamentos, null, dlg.ParcelasCrediario, dlg.ClienteId);
        }

        private async Task FinalizarComSuperTefAsync(List<ItemVenda> itens, decimal totalComDesconto, string formaPrincipal, string? cpf, decimal troco, decimal desconto, decimal acrescimo, List<PagamentoItem> pagamentos)
        {
            // The receipt type is chosen before any charge is made; cancelling here leaves the
            // sale intact.
            var escolha = new EscolhaTipoVendaDialog(true) { Owner = this };
            if (escolha.ShowDialog() != true) return;
            bool emitirNfce = escolha.EmitirNFCe;

            // The coupon number is generated here and passed to the TEF finisher.
            var numeroCupom = Uteis.GerarNumeroCupom(_dbHelper);
            var progresso = new ProgressoNFCeDialog { Owner = this };
            // The scope routes fiscal UI through this window and the progress dialog; `using var`
            // disposes it when the method returns, after the catch blocks too.
            using var _fuiTef = FiscalUiBridge.BeginScope(this, progresso);
            try
            {
                // Status text goes both to the window's status line and to the progress dialog.
                var statusUpdater = new PdvStatusUpdater(_vm.DefinirMensagem, progresso);
                progresso.Show();

                // The NFC-e choice is passed as a function, so the finisher reads it when it needs
                // it.
                var (ok, mensagemFiscal, erroTef, foiFiscal) = await _finalizadorTefPos.FinalizarVendaComTefAsync(
                    itens, totalComDesconto, formaPrincipal, numeroCupom, () => emitirNfce, statusUpdater, cpf, troco, desconto, acrescimo);
                progresso.Close();

                // A TEF refusal keeps the items, so the operator can pick another payment and
                // finalize again.
                if (!string.IsNullOrEmpty(erroTef))
                {
                    MessageBox.Show($"Transação TEF não autorizada.\n\n{erroTef}",
                        "TEF — Transação não autorizada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!ok)
                {
                    MessageBox.Show("Erro ao finalizar venda. Verifique o log.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Success order: audit the discount or surcharge, close the tabs, print, clear the
                // sale and the price list, refocus. Printing must come before LimparVenda because
                // the receipt builder reads customer and installment data from the view model.
                AuditarDescontoAcrescimo(desconto, acrescimo, totalComDesconto, mensagemFiscal);
                EncerrarComandasDaVenda();
                await ImprimirCupomPosFinalizacaoAsync(itens, totalComDesconto, pagamentos, troco, mensagemFiscal, foiFiscal, desconto, acrescimo);
                _vm.LimparVenda();
                LimparListaPrecoAtiva();
                TxtEntrada.Focus();
            }
            catch (FinalizadorTefException tefEx)
            {
                // A TEF-specific failure offers to finish without TEF: on Yes, the receipt type is
                // asked again and the regular sale service runs with no TEF result.
                progresso.Close();
                var r = MessageBox.Show(
                    $"Erro ao processar transação TEF.\n\n{tefEx.Message}\n\nDeseja continuar mesmo assim?",
                    "Erro TEF", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r != MessageBoxResult.Yes) return;
                var escolha2 = new EscolhaTipoVendaDialog(true) { Owner = this };
                if (escolha2.ShowDialog() != true) return;
                await ExecutarFinalizacaoAsync(itens, formaPrincipal, escolha2.EmitirNFCe, cpf, troco, desconto, acrescimo, totalComDesconto, pagamentos, null);
            }
            catch (Exception ex)
            {
                // Any other exception closes the progress dialog and keeps the sale so it can be
                // retried.
                progresso.Close();
                MessageBox.Show($"Erro ao finalizar venda: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <param name="resultadoTef">TEF já confirmado na janela de pagamento; mantém tela modal única até gerar cupom/NFC-e.</param>
        private async Task ExecutarFinalizacaoAsync(List<ItemVenda> itens, string formaPrincipal, bool emitirNfce, string? cpf, decimal troco, decimal desconto, decimal acrescimo, decimal totalComDesconto, List<PagamentoItem> pagamentos, PDV.Integrations.Tef.TefRetornoResult? resultadoTef, List<(DateTime, decimal)>? parcelasCrediario = null, int? clienteId = null)
        {
            // Shared finishing path for the regular sale and for TEF already approved in the
            // payment dialog; the progress dialog stays modal-style until the receipt or NFC-e is
            // produced.
            var progresso = new ProgressoNFCeDialog { Owner = this };
            using var _fuiFin = FiscalUiBridge.BeginScope(this, progresso);
            try
            {
                var statusUpdater = new PdvStatusUpdater(_vm.DefinirMensagem, progresso);
                progresso.Show();

                // The service returns success, a message used as the coupon number, and whether an
                // NFC-e was issued, which decides the print path.
                var (ok, mensagem, foiFiscal) = await _vendaService.FinalizarVendaAsync(
                    itens, formaPrincipal, statusUpdater, emitirNfce, resultadoTef, pagamentos, cpf, troco, desconto, acrescimo, parcelasCrediario, clienteId);
                progresso.Close();

                // On failure the sale stays loaded; details are only in the log.
                if (!ok)
                {
                    MessageBox.Show("Erro ao finalizar venda. Verifique o log.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The service message goes to the audit record as the coupon number.
                AuditarDescontoAcrescimo(desconto, acrescimo, totalComDesconto, mensagem);

                EncerrarComandasDaVenda();
                await ImprimirCupomPosFinalizacaoAsync(itens, totalComDesconto, pagamentos, troco, mensagem, foiFiscal, desconto, acrescimo);
                _vm.LimparVenda();
                LimparListaPrecoAtiva();
                TxtEntrada.Focus();
            }
            catch (Exception ex)
            {
                progresso.Close();
                MessageBox.Show($"Erro ao finalizar venda: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AuditarDescontoAcrescimo(decimal desconto, decimal acrescimo, decimal totalComDesconto, string numeroCupom)
        {
            // Only sales with a positive discount or surcharge are audited.
            if (desconto <= 0 && acrescimo <= 0) return;
            // Rebuilds the amount before adjustments: R$105.00 + 5.00 − 10.00 = R$100.00, the
            // items-only total from the example in Finalizar_Click.
            var total = totalComDesconto + desconto - acrescimo;
            AuditoriaService.RegistrarDescontoAcrescimo(
                desconto, acrescimo, total, numeroCupom,
                senhaManipulacao: _dbHelper.GetConfigGeral()?.SenhaManipulaValor);
        }

        private async Task ImprimirCupomPosFinalizacaoAsync(List<ItemVenda> itens, decimal totalComDesconto, List<PagamentoItem> pagamentos, decimal troco, string? numeroCupom, bool foiFiscal, decimal desconto, decimal acrescimo)
        {
            // The fiscal settings decide, per NFC-e or non-fiscal sale, whether to ask; without a
            // prompt the receipt prints automatically.
            bool confirmarImpressao = PDV.Core.Infrastructure.Configuration.FiscalSettings.DeveConfirmarImpressaoNfce(foiFiscal);
            bool imprimir = !confirmarImpressao;
            if (confirmarImpressao)
            {
                var dlg = new ConfirmacaoDialog("Impressão", "Deseja imprimir o cupom?", "Imprimir", false, "Não") { Owner = this };
                imprimir = dlg.ShowDialog() == true;
            }

            if (!imprimir)
                return;

            var progressoImpressao = new ProgressoNFCeDialog { Owner = this };
            // An NFC-e reprints the last prepared document on a worker thread; print errors are
            // shown and the sale stays finished.
            if (foiFiscal)
            {
                progressoImpressao.Atualizar("Imprimindo NFC-e...");
                progressoImpressao.Show();
                try { await Task.Run(() => _fiscalManager.ImprimirUltimaNfcePreparada()); }
                catch (Exception ex) { MessageBox.Show("Erro ao imprimir cupom fiscal: " + ex.Message, "Impressão", MessageBoxButton.OK, MessageBoxImage.Warning); }
                progressoImpressao.Close();
            }
            else
            {
                progressoImpressao.Atualizar("Imprimindo cupom não fiscal...");
                progressoImpressao.Show();
                // The non-fiscal receipt is built and printed on a worker thread;
                // TentarImprimirCupomNaoFiscal catches its own errors.
                await Task.Run(() => TentarImprimirCupomNaoFiscal(itens, totalComDesconto, pagamentos, troco, numeroCupom, desconto, acrescimo));
                progressoImpressao.Close();
            }

            // A delivery receipt needs both the delivery flag from the payment dialog and a
            // customer address, and prints after the main receipt.
            if (_vm.ImprimirCupomEntrega && !string.IsNullOrWhiteSpace(_vm.ClienteEndereco))
            {
                var progressoEntrega = new ProgressoNFCeDialog { Owner = this };
                progressoEntrega.Atualizar("Imprimindo cupom de entrega...");
                progressoEntrega.Show();
                try
                {
                    await Task.Run(() => TentarImprimirCupomEntrega(itens, totalComDesconto, pagamentos, troco, numeroCupom, desconto, acrescimo));
                }
                finally
                {
                    progressoEntrega.Close();
                }
            }
        }

        private void TentarImprimirCupomNaoFiscal(
            List<ItemVenda> itens, decimal total, List<PagamentoItem> pagamentos, decimal troco, string? numeroCupom, decimal desconto, decimal acrescimo)
        {
            // Errors are caught here so a print failure never reaches the finalization code.
            try
            {
                var cupomDto = MontarCupomNaoFiscalDto(itens, total, pagamentos, troco, numeroCupom, desconto, acrescimo);
                _cupomNaoFiscalService.Imprimir(cupomDto);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao imprimir cupom: " + ex.Message, "Impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TentarImprimirCupomEntrega(
            List<ItemVenda> itens, decimal total, List<PagamentoItem> pagamentos, decimal troco,
            string? numeroCupom, decimal desconto, decimal acrescimo)
        {
            try
            {
                var cupomDto = MontarCupomNaoFiscalDto(itens, total, pagamentos, troco, numeroCupom, desconto, acrescimo);
                // Marked as delivery explicitly, although the builder already sets the flag from
                // the same view-model values.
                cupomDto.IsEntrega = true;
                _cupomNaoFiscalService.ImprimirCupomEntrega(cupomDto);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao imprimir cupom de entrega: " + ex.Message, "Impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private CupomNaoFiscalDTO MontarCupomNaoFiscalDto(
            List<ItemVenda> itens, decimal total, List<PagamentoItem> pagamentos, decimal troco,
            string? numeroCupom, decimal desconto, decimal acrescimo)
        {
            // Without a coupon number the sale code is the current time as "ddMMyyyyHHmmss", e.g.
            // 14 digits for a given second.
            var codigoVenda = !string.IsNullOrEmpty(numeroCupom) ? numeroCupom : DateTime.Now.ToString("ddMMyyyyHHmmss");
            // The address goes on the receipt only for deliveries.
            var imprimirEntrega = _vm.ImprimirCupomEntrega && !string.IsNullOrWhiteSpace(_vm.ClienteEndereco);
            // ValorRecebido is total plus change only when there is change: total R$45.00 with
            // R$5.00 change gives R$50.00; with no change it is 0.
            var cupomDto = new CupomNaoFiscalDTO
            {
                CodigoVenda = codigoVenda,
                DataVenda = DateTime.Now,
                ClienteNome = _vm.ClienteNome,
                ClienteCpfCnpj = _vm.CpfConsumidor,
                ClienteEndereco = imprimirEntrega ? _vm.ClienteEndereco : null,
                IsEntrega = imprimirEntrega,
                Subtotal = itens.Sum(iv => iv.Subtotal),
                Desconto = desconto,
                Acrescimo = acrescimo,
                Total = total,
                Troco = troco,
                ValorRecebido = troco > 0 ? total + troco : 0
            };
            foreach (var iv in itens)
            {
                // The unit price is parsed with the invariant culture and no comma replacement; an
                // unreadable value prints as 0.
                decimal.TryParse(iv.Produto.ValorUnitario, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorUnit);
                cupomDto.Itens.Add(new CupomNaoFiscalItemDTO
                {
                    ProdutoId = iv.Produto.Id,
                    ProdutoNome = iv.Produto.Nome ?? "",
                    Quantidade = iv.Quantidade,
                    ValorUnitario = valorUnit,
                    Subtotal = iv.Subtotal
                });
            }

            // Each payment prints as its own line; with no payments a single "Dinheiro" line for
            // the total is printed.
            if (pagamentos != null && pagamentos.Count > 0)
            {
                foreach (var p in pagamentos)
                    cupomDto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                    {
                        TipoPagamentoNome = p.FormaPagamento,
                        Valor = p.Valor
                    });
            }
            else
            {
                cupomDto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                {
                    TipoPagamentoNome = "Dinheiro",
                    Valor = total
                });
            }

            // Installments are numbered 1, 2, 3… in the order stored in the view model.
            foreach (var par in _vm.ParcelasCrediario)
            {
                var venc = par.Item1;
                var val  = par.Item2;
                cupomDto.Parcelas.Add(new CupomNaoFiscalParcelaDTO
                {
                    Numero     = cupomDto.Parcelas.Count + 1,
                    Vencimento = venc,
                    Valor      = val
                });
            }

            return cupomDto;
        }

        private void AtualizarBotaoCaixa()
        {
            // The caption length changes, so the shortcut bar is fitted again.
            BtnCaixa.Content = _vm.CaixaAberto ? "Fechar Caixa" : "Abrir Caixa";
            AjustarBarraAtalhos();
        }

        private void Caixa_Click(object sender, RoutedEventArgs e)
        {
            // F2 and the bar button share this toggle: closing when open, opening when closed.
            if (_vm.CaixaAberto)
                FecharCaixa_Click(sender, e);
            else
                AbrirCaixa_Click(sender, e);
        }

        private void AbrirCaixa_Click(object sender, RoutedEventArgs e)
        {
            // The receipt is printed only when the dialog is confirmed and the view model opens
            // the register.
            var dialog = new AbrirCaixaDialog { Owner = this };
            if (dialog.ShowDialog() == true && _vm.AbrirCaixa(dialog.ValorAbertura, dialog.Observacao))
                ImprimirComprovanteAbertura(dialog.ValorAbertura, dialog.Observacao);
        }

        private void FecharCaixa_Click(object sender, RoutedEventArgs e)
        {
            // Ignored when the register is already closed.
            if (!_vm.CaixaAberto) return;
            try
            {
                var dlg = new FecharCaixaWindow(_dbHelper) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    // Closing uses the session company and user with the totals from the closing
                    // window.
                    if (_caixaService.FecharCaixa(Sessao.WebEmpId, Sessao.UsuarioID,
                            dlg.ValorFechamento, dlg.ValorDinheiro, dlg.ValorCheque, dlg.ValorOutros))
                    {
                        // On success, register state is refreshed, the closing receipt is
                        // attempted, the success flag is set and the PDV window closes.
                        _vm.VerificarCaixaAberto();
                        FecharCaixaImpressaoHelper.TentarImprimir(this, _dbHelper, _impressaoCaixa, dlg.ValorFechamento, dlg.ValorDinheiro);

                        FechouCaixaComSucesso = true;
                        DialogHelper.Informacao(this, "Fechamento de Caixa", "Caixa fechado com sucesso!");
                        Close();
                    }
                    else
                        _vm.DefinirMensagem("✗ Erro ao fechar caixa");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building or running the closing window are logged and shown; the
                // register state is left as it was.
                Logger.Error("Erro ao abrir fechamento de caixa", ex, nameof(PdvWindow));
                DialogHelper.Erro(this, "Fechar Caixa",
                    "Não foi possível abrir o fechamento de caixa:\n" + ex.Message);
            }
        }

        private async void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            // A manual sync requires a logged-in user id above 0.
            if (Sessao.UsuarioID <= 0)
            {
                _vm.DefinirMensagem("Usuário não identificado para sincronização");
                return;
            }
            // Status text comes from the sync service; after the sync the last-sync label and the
            // register state are read again, since the sync can change both.
            await SincronizacaoAutomaticaServico.SincronizarAsync(_vm.DefinirMensagem);
            _vm.AtualizarUltimaSincronizacao();
            _vm.VerificarCaixaAberto();
            // On a failed sync the status message left by the service is also shown as a warning
            // box.
            if (SincronizacaoAutomaticaServico.UltimaComErro)
                MessageBox.Show(_vm.Mensagem, "Sincronização", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Pesquisar_Click(object sender, RoutedEventArgs e)
        {
            // Opens the search with no filter and quantity 1.
            AbrirBuscaProduto(null, 1m);
        }

        private void ConsultarPrecos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new ConsultaPrecoProdutoWindow(_dbHelper) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao abrir consulta de preço:\n{ex.Message}", "Consulta de preço", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AbrirBuscaProduto(string? filtro, decimal quantidade)
        {
            // The dialog gets the active price list and the prefilled quantity; the quantity it
            // returns is the one added, and the chosen product still goes through every
            // AdicionarProduto step.
            var dlg = new BuscaProdutoPdvWindow(_dbHelper, filtro, _listaPrecoAtivaId, quantidade) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ProdutoEscolhido != null)
                AdicionarProduto(dlg.ProdutoEscolhido, dlg.Quantidade);
        }

        private void VendasSemFiscal_Click(object sender, RoutedEventArgs e)
        {
            try { new VendasSemFiscalWindow(_dbHelper, _cupomNaoFiscalService, _fiscalService, _fiscalManager) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir Controle de DAV: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Passing null makes LerComanda show the selection dialog instead of looking up a number.
        /// </summary>
        private void LerComanda_Click(object sender, RoutedEventArgs e) => LerComanda(null);

        /// <summary>Já contém a comanda nesta venda? (compara pelo id resolvido)</summary>
        private bool ComandaJaNaVenda(int comandaId)
        {
            // Both ids are resolved before comparing, so two ids that resolve to the same tab
            // count as a duplicate.
            var alvo = _dbHelper.ResolverIdComanda(comandaId);
            return _vm.Comandas.Any(c => _dbHelper.ResolverIdComanda(c.Id) == alvo);
        }

        /// <summary>
        /// Lê uma comanda e agrega os itens dela na venda atual.
        /// <paramref name="codigo"/> = número lido/digitado; null abre o diálogo de seleção.
        /// </summary>
        private void LerComanda(string? codigo)
        {
            // A tab can be read only with an open register, since its items go into the sale.
            if (!_vm.CaixaAberto && !GarantirCaixaAberto()) return;

            try
            {
                Comanda? comanda;
                if (codigo == null)
                {
                    // The dialog receives ComandaJaNaVenda so it can reject tabs already in the
                    // sale.
                    var dlg = new LerComandaDialog(_dbHelper, ComandaJaNaVenda) { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    comanda = dlg.ComandaSelecionada;
                }
                else
                {
                    // A typed or scanned number must match an open tab; ValidarParaVenda returns
                    // an error text or null, and null means the tab may be added.
                    comanda = ComandaPdvServico.BuscarAbertaPorNumero(_dbHelper, codigo);
                    var erro = comanda == null
                        ? $"Comanda \"{codigo}\" não encontrada ou já fechada."
                        : ComandaPdvServico.ValidarParaVenda(comanda, ComandaJaNaVenda(comanda.Id));
                    if (erro != null)
                    {
                        _vm.DefinirMensagem("✗ " + erro);
                        System.Windows.MessageBox.Show(erro, "Comanda", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // Covers a dialog confirmed without a selection.
                if (comanda == null) return;

                // The tab's items are built from the database and loaded into the sale with their
                // tab reference, which marks them as tab lines.
                var itensComanda = ComandaPdvServico.MontarItensVenda(_dbHelper, comanda);
                _vm.CarregarComanda(comanda, itensComanda);
                _vm.DefinirMensagem($"✓ Comanda {comanda.Comanda_Numero} carregada ({itensComanda.Count} itens)");
                Logger.Info($"PDV: comanda {comanda.Comanda_Numero} (id={comanda.Id}) carregada na venda com {itensComanda.Count} itens", nameof(PdvWindow));
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao ler comanda no PDV", ex, nameof(PdvWindow));
                System.Windows.MessageBox.Show("Erro ao ler comanda:\n" + ex.Message, "Comanda", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including errors and cancellations, so scanning can
                // continue.
                FocarEntrada();
            }
        }

        /// <summary>
        /// Revalida as comandas no banco antes de finalizar: a comanda pode ter sido
        /// fechada/cancelada/alterada no App enquanto está na venda. Comandas fechadas saem
        /// da venda; alteradas têm os itens da venda atualizados.
        /// Retorna false se algo mudou (usuário revisa e conclui de novo).
        /// </summary>
        private bool ConferirComandasAntesDeFinalizar()
        {
            var avisos = new List<string>();

            // Iterates over a copy because tabs are removed and added back inside the loop.
            foreach (var refVenda in _vm.Comandas.ToList())
            {
                // A tab that no longer loads by id is removed from the sale with a notice.
                var atual = _dbHelper.BuscarComandaPorId(refVenda.Id);
                if (atual == null)
                {
                    _vm.RemoverComanda(refVenda.Id);
                    avisos.Add($"• Comanda {refVenda.Numero}: foi fechada ou cancelada em outro terminal e saiu da venda.");
                    continue;
                }

                // jaNaVenda is false because the tab being rechecked is itself in the sale.
                var errAtual = ComandaPdvServico.ValidarParaVenda(atual, jaNaVenda: false);
                if (errAtual != null)
                {
                    _vm.RemoverComanda(refVenda.Id);
                    avisos.Add($"• {errAtual} Ela saiu da venda.");
                    continue;
                }

                // A change is a different item count or a total difference above 0.009, i.e. one
                // cent or more: 3 items totalling R$45.00 when read and 4 items now counts as
                // changed.
                var totalAtual = atual.Itens.Sum(i => i.SubTotal);
                var mudou = atual.Itens.Count != refVenda.QuantidadeItens
                            || Math.Abs(totalAtual - refVenda.TotalItens) > 0.009m;
                // A tab that now loads with another id is reloaded without a notice; a changed tab
                // is reloaded with one, and that notice makes the method return false.
                if (mudou || atual.Id != refVenda.Id)
                {
                    _vm.RemoverComanda(refVenda.Id);
                    _vm.CarregarComanda(atual, ComandaPdvServico.MontarItensVenda(_dbHelper, atual));
                    if (mudou)
                        avisos.Add($"• Comanda {refVenda.Numero}: foi alterada (ex.: itens lançados pelo App) e os itens foram atualizados.");
                }
            }

            // With no notices the sale continues to the payment dialog.
            if (avisos.Count == 0) return true;

            MessageBox.Show("As comandas mudaram desde a leitura:\n\n" + string.Join("\n", avisos) +
                            "\n\nConfira os itens e conclua a venda novamente.",
                "Comandas atualizadas", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Após a venda concluída, encerra as comandas marcadas na venda.
        /// </summary>
        private void EncerrarComandasDaVenda()
        {
            // Runs after the sale is saved, so a failure to close one tab is logged and shown but
            // does not stop the rest or undo the sale.
            foreach (var refComanda in _vm.Comandas.ToList())
            {
                try
                {
                    ComandaPdvServico.Encerrar(_dbHelper, refComanda.Id);
                    Logger.Info($"PDV: comanda {refComanda.Numero} (id={refComanda.Id}) encerrada após a venda", nameof(PdvWindow));
                }
                catch (Exception ex)
                {
                    Logger.Error($"Venda concluída, mas falhou ao encerrar a comanda {refComanda.Numero}", ex, nameof(PdvWindow));
                    MessageBox.Show($"A venda foi concluída, mas não foi possível encerrar a comanda {refComanda.Numero}:\n{ex.Message}\n\nEncerre-a manualmente em Mesas / Comandas.",
                        "Comanda", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void Remover_Click(object sender, RoutedEventArgs e)
        {
            // Tab lines cannot be cancelled one at a time; the only option is to take the whole
            // tab out of the sale, and it stays open in the database.
            ItemVendaLinha? linha = LstItens.SelectedItem as ItemVendaLinha;
            if (linha is { ComandaId: { } comandaId })
            {
                var opcao = new ConfirmacaoDialog(
                    "Item de comanda",
                    $"Este item faz parte da {linha.Origem}.\n\n" +
                    "Os itens da comanda só podem ser alterados em Mesas / Comandas ou no App.\n\n" +
                    "Deseja tirar a comanda inteira desta venda? Ela continuará aberta.",
                    "Tirar comanda", false, "Voltar") { Owner = this };
                if (opcao.ShowDialog() == true)
                {
                    _vm.RemoverComanda(comandaId);
                    _vm.DefinirMensagem($"{linha.Origem} retirada da venda (continua aberta)");
                }
                return;
            }

            // Standalone items need an authorization with the manipulation password and a reason;
            // a null result means the operator gave up.
            var linhaAvulsa = LstItens.SelectedItem as ItemVendaLinha;
            if (linhaAvulsa == null)
            {
                MessageBox.Show("Selecione um item para remover.", "PDV", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var autorizacao = AutorizacaoAuditoriaDialog.Solicitar(
                this, "Cancelar item",
                $"{linhaAvulsa.Qtd} x {linhaAvulsa.Descricao}  ·  {linhaAvulsa.Subtotal}",
                _dbHelper.GetConfigGeral()?.SenhaManipulaValor, MotivosAuditoria.CancelarItem, "Cancelar item");
            if (autorizacao == null) return;

            // The item is removed first, then the cancellation is audited with the authorization,
            // product, quantity and subtotal.
            _vm.RemoverItem(linhaAvulsa);
            AuditoriaService.Registrar("cancelar_item",
                $"Item cancelado na venda: {linhaAvulsa.Qtd} x {linhaAvulsa.Descricao}",
                motivo: autorizacao.Motivo, autorizacao: autorizacao.Autorizacao,
                produtoId: linhaAvulsa.Item.Produto.Id, produtoNome: linhaAvulsa.Item.Produto.Nome,
                quantidade: linhaAvulsa.Item.Quantidade, valor: linhaAvulsa.Item.Subtotal);
            _vm.DefinirMensagem("Item cancelado: " + linhaAvulsa.Descricao);
        }

        private void CancelarVenda_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.Itens.Count == 0)
            {
                _vm.DefinirMensagem("Não há venda para cancelar");
                return;
            }

            // Only items added directly are counted; tab items return to their tabs, which stay
            // open.
            var lancados = _vm.Itens.Where(l => l.ComandaId == null).ToList();
            var temComandas = _vm.TemComandas;

            // A sale made only of tabs needs a simple yes/no, because nothing directly added is
            // being discarded.
            if (lancados.Count == 0)
            {
                // Venda só com comandas: nada lançado para cancelar — as comandas continuam abertas.
                if (MessageBox.Show("Deseja realmente cancelar a venda atual?", "Cancelar Venda",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                // The authorization prompt shows the count and total of direct items in Brazilian
                // currency format, e.g. "2 itens · R$ 15,90".
                var totalLancados = lancados.Sum(l => l.Item.Subtotal);
                var autorizacao = AutorizacaoAuditoriaDialog.Solicitar(
                    this, "Cancelar venda",
                    $"{lancados.Count} {(lancados.Count == 1 ? "item" : "itens")}  ·  {totalLancados.ToString("C", new CultureInfo("pt-BR"))}" +
                    (temComandas ? "\nAs comandas da venda continuam abertas." : ""),
                    _dbHelper.GetConfigGeral()?.SenhaManipulaValor, MotivosAuditoria.CancelarVenda, "Cancelar venda");
                if (autorizacao == null) return;

                // The audit record holds the item count, total and an item list with id, name,
                // quantity and subtotal.
                AuditoriaService.Registrar("cancelar_venda",
                    $"Venda cancelada antes da finalização ({lancados.Count} {(lancados.Count == 1 ? "item" : "itens")})",
                    autorizacao.Motivo, autorizacao.Autorizacao,
                    null, null, null, null,
                    lancados.Count, totalLancados, null,
                    new { itens = lancados.Select(l => new { id = l.Item.Produto.Id, nome = l.Item.Produto.Nome, qtd = l.Item.Quantidade, subtotal = l.Item.Subtotal }) });
            }

            // Clears the sale and the price list for both branches.
            _vm.LimparVenda();
            LimparListaPrecoAtiva();
            _vm.DefinirMensagem(temComandas ? "Venda cancelada — as comandas continuam abertas" : "Venda cancelada");
        }

        private void Sangria_Click(object sender, RoutedEventArgs e)
        {
            RegistrarSangriaSuprimento(false);
        }

        private void Suprimento_Click(object sender, RoutedEventArgs e)
        {
            RegistrarSangriaSuprimento(true);
        }

        private void RegistrarSangriaSuprimento(bool suprimento)
        {
            // One method serves both cash withdrawal (false) and cash deposit (true); the flag
            // picks the service call, dialog mode and receipt title.
            string tipo = suprimento ? "suprimento" : "sangria";
            if (!_vm.CaixaAberto)
            {
                MessageBox.Show($"⚠ Caixa precisa estar aberto para registrar {tipo}.", "PDV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The open register is looked up for the session user; when none is found, nothing
                // is recorded.
                var caixa = _caixaService.BuscarCaixaAberto(Sessao.UsuarioID);
                if (caixa == null)
                {
                    _vm.DefinirMensagem("⚠ Erro: Caixa não encontrado");
                    return;
                }

                var dlg = new SangriaSuprimentoDialog(suprimento) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    bool ok = suprimento
                        ? _caixaService.RegistrarSuprimento(caixa.Id, dlg.Valor, dlg.Observacao, dlg.ContaId, dlg.TipoPagamento)
                        : _caixaService.RegistrarSangria(caixa.Id, dlg.Valor, dlg.Observacao, dlg.ContaId, dlg.TipoPagamento);
                    // The receipt prints only when the movement was recorded.
                    if (ok) ImprimirComprovanteMovimento(suprimento ? "SUPRIMENTO DE CAIXA" : "SANGRIA DE CAIXA", caixa.Id, dlg.Valor, dlg.Observacao);
                    _vm.DefinirMensagem(ok
                        ? $"✓ {(suprimento ? "Suprimento" : "Sangria")} registrado: {dlg.Valor.ToString("C", new CultureInfo("pt-BR"))}"
                        : $"✗ Erro ao registrar {tipo}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao registrar {tipo}: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Clientes_Click(object sender, RoutedEventArgs e)
        {
            try { new CadastroClienteWindow(_dbHelper) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { MessageBox.Show($"Erro ao abrir cadastro de clientes: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ListaPreco_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The company id from the local database is needed to list price tables; 0 or less
                // means no data has been synchronized yet.
                var empresaId = _dbHelper.ObterEmpresaIdLocal();
                if (empresaId <= 0)
                {
                    MessageBox.Show(
                        "Não foi possível identificar a empresa no banco local (empresa_id). Faça login e aguarde a sincronização automática.",
                        "Lista de preços", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var tabelas = _dbHelper.ListarTabelasPrecoDisponiveis(empresaId);
                // A WinForms dialog opened from WPF; `using` disposes it, and it stays off the
                // taskbar.
                using var form = new PDV.Desktop.Forms.Vendas.FormListaPrecoSelecao(tabelas, _listaPrecoAtivaId);
                form.ShowInTaskbar = false;
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // A null selection goes back to the registered price. Only AdicionarProduto and
                // the search dialog read this field, so items already in the sale keep the price
                // they were added with.
                _listaPrecoAtivaId = form.ListaSelecionadaId;
                _listaPrecoAtivaNome = form.ListaSelecionadaNome;
                _vm.DefinirMensagem(_listaPrecoAtivaId.HasValue
                    ? $"Lista ativa: {_listaPrecoAtivaNome ?? "—"}"
                    : "Preço padrão do cadastro de produtos.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao definir lista de preços: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HistoricoNfce_Click(object sender, RoutedEventArgs e)
        {
            try { new HistoricoNfceWindow(_dbHelper, _fiscalManager) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Orcamentos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new OrcamentosWindow(_dbHelper, _configuration) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir Orçamentos: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Recebimento_Click(object sender, RoutedEventArgs e)
        {
            try { new RecebimentoContasWindow(_dbHelper) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir Recebimento de Contas: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void MenuTef_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing TEF service or a failed availability check stops the menu before any
                // settings are read.
                if (_tefService is null || !_tefService.VerificarDisponibilidade())
                {
                    MessageBox.Show("TEF não está disponível. Verifique Provider, Token e Chave do cliente em Config Sistema.",
                        "Menu TEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Settings come from the "Tef" section, defaulting to disabled, "Sitef" and 120
                // seconds; with no configuration, TefSettings keeps its own defaults.
                var tefSettings = new PDV.Core.Infrastructure.Configuration.TefSettings();
                if (_configuration is not null)
                {
                    var sec = _configuration.GetSection("Tef");
                    tefSettings.Habilitado = sec.GetValue<bool>("Habilitado", false);
                    tefSettings.Provider = sec["Provider"] ?? "Sitef";
                    tefSettings.TimeoutTransacao = sec.GetValue<int>("TimeoutTransacao", 120);
                }

                using var form = new PDV.Desktop.Forms.Tef.FormMenuTef(_tefService, tefSettings);
                form.ShowInTaskbar = false;
                form.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir menu TEF: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ConfigSistema_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The technical password gates system settings; a wrong password only sets the
                // status line.
                if (!SenhaTecnica.Verificar(this))
                {
                    _vm.DefinirMensagem("⛔ Acesso negado — senha técnica incorreta.");
                    return;
                }
                new ConfigSistemaWindow(_cupomNaoFiscalService) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir configurações: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ConfigBalanca_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same technical-password gate; TentarProcessarEtiquetaBalanca calls
                // BalancaConfig.Load only once per window.
                if (!SenhaTecnica.Verificar(this))
                {
                    _vm.DefinirMensagem("⛔ Acesso negado — senha técnica incorreta.");
                    return;
                }
                using var form = new PDV.Desktop.Forms.Balanca.FormConfigBalanca();
                form.ShowInTaskbar = false;
                form.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir configuração de balança: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void StatusSefaz_Click(object sender, RoutedEventArgs e)
        {
            // The status message is set before the query runs.
            try { _vm.DefinirMensagem("Consultando status da SEFAZ..."); _fiscalService.ConsultarStatusSefaz(); }
            catch (Exception ex) { MessageBox.Show("Erro ao consultar SEFAZ: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // With items in the sale, the confirmation is marked destructive and says the sale
            // will be cancelled.
            if (_vm.Itens.Count > 0)
            {
                if (!DialogHelper.Confirmar(this, "Venda em andamento",
                        $"Há uma venda em andamento com {_vm.Itens.Count} item(ns).\n\n" +
                        "Ao trocar de usuário a venda atual será CANCELADA.",
                        "Cancelar venda e trocar", "Voltar", destrutivo: true))
                    return;
            }
            else if (!DialogHelper.Confirmar(this, "Trocar usuário",
                         "Deseja sair e trocar de usuário?", "Trocar usuário", "Voltar"))
                return;
            // Restarting the WinForms application starts a new instance and ends this one, which
            // returns to login.
            System.Windows.Forms.Application.Restart();
        }

        private void Gaveta_Click(object sender, RoutedEventArgs e)
        {
            // The drawer settings come from configuration; a confirmation box appears only when no
            // exception is thrown.
            try { PDV.Core.Infrastructure.Printing.CashDrawer.OpenManualFromConfiguration(_configuration); MessageBox.Show("Comando de gaveta enviado.", "PDV", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Gaveta", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>Ícone de cada botão da barra — usado também no menu "mais opções".</summary>
        private Dictionary<Button, string> IconesAtalho() => new()
        {
            [BtnCaixa] = "\uEC59",
            [BtnIdentificarConsumidor] = "\uE77B",
            [BtnConsultarPrecos] = "\uE8EC",
            [BtnComanda] = "\uE8EC",
            [BtnCancelarVenda] = "\uE711",
            [BtnCancItem] = "\uE74D",
            [BtnSangria] = "\uE738",
            [BtnSuprimento] = "\uE710",
            [BtnSair] = "\uE7E8",
        };

        /// <summary>
        /// Ordem em que os botões saem da barra quando falta largura: primeiro os de menor uso.
        /// Só botões que o menu "⋯ mais opções" mostra (ou que ele já traz, como a Ajuda);
        /// Concluir Venda e o próprio "⋯" nunca saem.
        /// </summary>
        private IEnumerable<Button> OrdemSaidaAtalhos()
        {
            // Buttons are hidden in this order, least used first; buttons not listed here are
            // never hidden by AjustarBarraAtalhos.
            var ordem = new[]
            {
                BtnAjuda, BtnComanda, BtnConsultarPrecos, BtnSuprimento, BtnSangria,
                BtnIdentificarConsumidor, BtnCaixa, BtnCancItem, BtnCancelarVenda, BtnSair
            };
            // Only buttons still in the panel take part, so the tab button removed for pharmacies
            // is skipped.
            return ordem.Where(b => PnlAtalhos.Children.Contains(b));
        }

        private void RodapeAtalhos_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes matter, because the bar fitting depends only on width.
            if (e.WidthChanged)
                AjustarBarraAtalhos();
        }

        /// <summary>
        /// Mantém todos os botões em uma linha só: enquanto a largura disponível não comporta
        /// a barra inteira, esconde botões na ordem de saída; os escondidos continuam
        /// acessíveis pelo menu "⋯ mais opções".
        /// </summary>
        private void AjustarBarraAtalhos()
        {
            // Before the first layout the width is 0, so fitting waits for a later size change.
            double larguraDisponivel = ColAtalhos.ActualWidth;
            if (larguraDisponivel <= 0)
                return;

            // Buttons are made visible first because a collapsed element measures as zero width,
            // which would understate the bar.
            var botoes = PnlAtalhos.Children.OfType<Button>().ToList();

            // Mede a barra inteira primeiro, para só então decidir o que fica visível.
            foreach (var botao in botoes)
                botao.Visibility = Visibility.Visible;

            double larguraNecessaria = 0;
            foreach (var botao in botoes)
            {
                // Measuring with unlimited space gives each button its natural width.
                botao.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                larguraNecessaria += botao.DesiredSize.Width;
            }

            // Example: 800 available and 950 needed; hiding a 60-wide help button and a 90-wide
            // tab button leaves 800, so the loop stops. Buttons outside the order stay visible
            // even if the bar still overflows.
            foreach (var botao in OrdemSaidaAtalhos())
            {
                if (larguraNecessaria <= larguraDisponivel)
                    break;

                larguraNecessaria -= botao.DesiredSize.Width;
                botao.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Menu com as demais opções do PDV e os atalhos que não couberam na barra.
        /// </summary>
        private void MaisOpcoes_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so its shortcut section always reflects the
            // current bar.
            var menu = new ContextMenu { Style = (Style)FindResource("MenuOpcoes") };

            // Lists the buttons the fitting has collapsed; only buttons with an icon entry are
            // included, so the help button appears only in the AJUDA section.
            var atalhosVisiveis = PnlAtalhos.Children.OfType<Button>()
                .Where(b => b.Visibility != Visibility.Visible && IconesAtalho().ContainsKey(b))
                .ToList();

            if (atalhosVisiveis.Count > 0)
            {
                menu.Items.Add(CriarCabecalhoMenu("ATALHOS"));
                var icones = IconesAtalho();
                foreach (var botao in atalhosVisiveis)
                {
                    // Each menu item raises its button's own Click event, so the menu runs exactly
                    // the handler wired to that button.
                    var captura = botao;
                    menu.Items.Add(CriarItemMenu(
                        icones[captura], captura.Content?.ToString() ?? string.Empty,
                        (_, _) => captura.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)),
                        captura.Tag as string, perigo: ReferenceEquals(captura, BtnCancelarVenda)));
                }
                menu.Items.Add(CriarDivisorMenu());
            }

            menu.Items.Add(CriarCabecalhoMenu("VENDAS"));
            menu.Items.Add(CriarItemMenu("\uE8EC", "Consultar preços", ConsultarPrecos_Click, "F5"));
            menu.Items.Add(CriarItemMenu("\uE721", "Pesquisar Produtos", Pesquisar_Click, "F6"));
            // The tab entry appears only where tabs are in use.
            if (_usaComandas)
                menu.Items.Add(CriarItemMenu("\uE8EC", "Ler Comanda", LerComanda_Click));
            menu.Items.Add(CriarItemMenu("\uE7C3", "Controle de DAV", VendasSemFiscal_Click, "F4"));
            menu.Items.Add(CriarItemMenu("\uE81C", "Histórico NFC-e", HistoricoNfce_Click));
            menu.Items.Add(CriarItemMenu("\uE8EF", "Orçamentos", Orcamentos_Click));
            menu.Items.Add(CriarDivisorMenu());

            menu.Items.Add(CriarCabecalhoMenu("FINANCEIRO"));
            menu.Items.Add(CriarItemMenu("\uE8A1", "Recebimento de Contas", Recebimento_Click));
            menu.Items.Add(CriarDivisorMenu());

            menu.Items.Add(CriarCabecalhoMenu("CADASTROS"));
            menu.Items.Add(CriarItemMenu("\uE77B", "Cadastro de Clientes", Clientes_Click));
            menu.Items.Add(CriarItemMenu("\uE8EC", "Lista de preços (offline)", ListaPreco_Click));
            menu.Items.Add(CriarDivisorMenu());

            menu.Items.Add(CriarCabecalhoMenu("SISTEMA"));
            menu.Items.Add(CriarItemMenu("\uE8C7", "TEF Admin", MenuTef_Click));
            menu.Items.Add(CriarItemMenu("\uE713", "Configurações", ConfigSistema_Click));
            menu.Items.Add(CriarItemMenu("\uE9D9", "Balança", ConfigBalanca_Click));
            menu.Items.Add(CriarItemMenu("\uE7B8", "Abrir gaveta manualmente", Gaveta_Click));
            menu.Items.Add(CriarItemMenu("\uE701", "Status SEFAZ", StatusSefaz_Click));
            menu.Items.Add(CriarDivisorMenu());
            menu.Items.Add(CriarCabecalhoMenu("AJUDA"));
            menu.Items.Add(CriarItemMenu("\uE897", "Atalhos do teclado", Ajuda_Click, "F1"));
            menu.Items.Add(CriarDivisorMenu());
            menu.Items.Add(CriarCabecalhoMenu("SESSÃO"));
            menu.Items.Add(CriarItemMenu("\uE748", $"Trocar Usuário ({Sessao.UsuarioNome})", Logout_Click));

            // The menu opens anchored to the clicked element.
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
        }

        private MenuItem CriarItemMenu(string icone, string texto, RoutedEventHandler handler,
                                       string? tecla = null, bool perigo = false)
        {
            // The danger style is chosen by the caller's flag; InputGestureText only shows the
            // key, and the keys themselves are handled in Window_PreviewKeyDown.
            var item = new MenuItem
            {
                Style = (Style)FindResource(perigo ? "ItemOpcaoPerigo" : "ItemOpcao"),
                Icon = icone,
                Header = texto,
                InputGestureText = tecla ?? string.Empty
            };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Header items have a style and text but no click handler.
        /// </summary>
        private MenuItem CriarCabecalhoMenu(string texto) => new()
        {
            Style = (Style)FindResource("CabecalhoOpcao"),
            Header = texto
        };

        private Separator CriarDivisorMenu() => new() { Style = (Style)FindResource("DivisorOpcao") };

        private void Sair_Click(object sender, RoutedEventArgs e)
        {
            // Closes only after confirmation.
            if (DialogHelper.Confirmar(this, "Sair do PDV",
                    "Tem certeza que deseja sair do PDV?", "Sair do PDV", "Voltar"))
                Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown runs before the focused text box gets the key, so function keys work
            // while the entry box has focus.
            var tecla = TeclaAtalho.De(e);

            // Escape closes the active window; while a sale is in progress it asks for
            // confirmation first.
            if (tecla == Key.Escape)
            {
                // The key is marked handled even when the window is inactive or the operator
                // declines, so Escape never reaches the controls.
                if (IsActive && (_vm.Itens.Count == 0 || DialogHelper.Confirmar(this, "Venda em andamento",
                        $"Há uma venda em andamento com {_vm.Itens.Count} item(ns).\n\n" +
                        "Deseja sair do PDV mesmo assim?",
                        "Sair do PDV", "Voltar", destrutivo: true)))
                    Close();
                e.Handled = true;
                return;
            }

            // Unmapped keys pass through to the focused control, which lets ordinary typing and
            // Enter reach the entry box.
            if (ExecutarAtalho(tecla, sender, e))
                e.Handled = true;
        }

        /// <summary>
        /// Executa o botão da tela pelo atalho do teclado. Usado pela tela de ajuda para
        /// qualquer atalho (inclusive os que ficam escondidos por falta de espaço na barra) —
        /// assim os dois caminhos nunca divergem.
        /// </summary>
        private bool ExecutarAtalho(Key tecla, object sender, RoutedEventArgs e)
        {
            // Single key map shared by the keyboard and the help dialog; it returns false for
            // unmapped keys so the caller leaves them unhandled.
            switch (tecla)
            {
                case Key.F1: AbrirAjudaAtalhos(); break;
                case Key.F2: Caixa_Click(sender, e); break;
                case Key.F3: AbrirIdentificacaoConsumidor(); break;
                case Key.F4: VendasSemFiscal_Click(sender, e); break;
                case Key.F5: ConsultarPrecos_Click(sender, e); break;
                case Key.F6: Pesquisar_Click(sender, e); break;
                case Key.F7: CancelarVenda_Click(sender, e); break;
                case Key.F8: Finalizar_Click(sender, e); break;
                case Key.F9: Remover_Click(sender, e); break;
                case Key.F10: Sangria_Click(sender, e); break;
                case Key.F11: Suprimento_Click(sender, e); break;
                case Key.F12: Sair_Click(sender, e); break;
                default: return false;
            }
            return true;
        }

        private void AbrirAjudaAtalhos()
        {
            // The help dialog gets the register state and the tab flag; a key chosen there runs
            // through ExecutarAtalho with this window as sender.
            var dialogo = new AtalhosPdvDialog(_vm.CaixaAberto, _usaComandas) { Owner = this };
            if (dialogo.ShowDialog() == true && dialogo.TeclaEscolhida is { } tecla)
                ExecutarAtalho(tecla, this, new RoutedEventArgs());

            // Focus returns to the entry box whether or not a shortcut was chosen.
            FocarEntrada();
        }

        /// <summary>
        /// The help button and the F1 menu entry open the same dialog as the F1 key.
        /// </summary>
        private void Ajuda_Click(object sender, RoutedEventArgs e) => AbrirAjudaAtalhos();
    }
}
