/*
 * Drives the tables-and-comandas screen. The left panel has two tabs of cards: tables, and
 * comandas without a table. The right panel shows the active comanda. SincronizarAsync first
 * pushes the offline change queue through MesaApiService, then pulls the table layout,
 * recalculates occupancy and reloads _mesas and _comandas from the local database. CarregarGrid
 * rebuilds every card from those two lists. A card click either loads a comanda's detail or opens
 * a new comanda on a free table, then refreshes the panel and the cards. When the back office is
 * unreachable, a new comanda gets a local temporary id and an ABRIR_COMANDA queue entry, which the
 * next sync sends.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Forms.Mesas;

/// <summary>
/// Gestão de Mesas e Comandas.
/// </summary>
public partial class FormMesas : FormLayoutPadrao
{
    // ── Dependências ─────────────────────────────────────────────────────
    private readonly DatabaseHelper                _db;
    /// <summary>
    /// Built once from the session's base URL, company id and token, so a session change needs a
    /// new form instance.
    /// </summary>
    private readonly MesaApiService                _api;
    /// <summary>
    /// The single-argument constructor passes null for this and the services below it, so any code
    /// using them has to handle null.
    /// </summary>
    private readonly IVendaService?                _vendaService;
    private readonly ICaixaService?                _caixaService;
    private readonly ICupomNaoFiscalService?       _cupomNaoFiscalService;
    private readonly IFinalizadorTefPosService?    _finalizadorTefPos;
    private readonly IConfiguration?               _configuration;
    private readonly FiscalManager?                _fiscalManager;

    /// <summary>
    /// True only when a configuration was supplied and Tef:Habilitado reads as true; a null
    /// configuration or a missing key both give false.
    /// </summary>
    private bool TefHabilitado => _configuration?.GetSection("Tef").GetValue<bool>("Habilitado") == true;

    // ── Estado ───────────────────────────────────────────────────────────
    private List<Mesa>    _mesas    = new();
    /// <summary>
    /// Open comandas loaded from the local database; it is replaced as a whole after a sync or
    /// after opening a comanda, never edited item by item here.
    /// </summary>
    private List<Comanda> _comandas = new();
    /// <summary>
    /// The comanda shown on the right; cards compare against it by Id to decide which one is
    /// highlighted.
    /// </summary>
    private Comanda?      _comandaAtiva;
    private Produto?      _produtoSelecionado;
    private ToolStripDropDown? _dropSugestoesProduto;
    private ListBox?           _lbSugestoesProduto;
    private ToolStripControlHost? _hostSugestoesProduto;
    private bool _ignorarTextChangedBusca;
    private Font? _fontSugestaoLinha1;
    private Font? _fontSugestaoLinha2;

    /// <summary>
    /// Marks the "new comanda" buttons so DescartarControles knows they own a font created just for
    /// them.
    /// </summary>
    private const string TagBotaoNovaAvulsa = "nova_avulsa";

    /// <summary>
    /// Copied onto every comanda opened in AbrirComandaEmMesaLivreAsync as PercentualTaxa, together
    /// with _taxaAtiva.
    /// </summary>
    private decimal _taxaPercentual = 10m;
    private bool    _taxaAtiva      = true;
        // -- Controles construídos por código ---------------------------------
    private FlowLayoutPanel flpMesas              = new();
    private Panel           pnlToolbar            = new();
    private Button          btnGerarMesas         = new();
    private Button          btnSync               = new();
    private Label           lblShortcuts          = new();
    private SplitContainer  splitMain             = new();
    private Panel           pnlDashHeader         = new();
    private Label           lblTabMesa            = new();
    private Label           lblTabComanda         = new();
    /// <summary>
    /// True while the left panel shows the tables tab; the tab click handlers use it to ignore
    /// clicks on the tab that is already active.
    /// </summary>
    private bool            _abaEsquerdaMesas     = true;
    private FlowLayoutPanel flpLegend             = new();
    private Panel           pnlMesaScrollHost     = new();
    private Panel           pnlComandasSemMesa    = new();
    private Label           lblTituloSemMesa      = new();
    private FlowLayoutPanel flpAvulsas            = new();
    private TableLayoutPanel tableComanda         = new();
    private Panel           pnlComandaHeader      = new();
    private Panel           pnlGridHost           = new();
    private Panel           pnlFooterStack        = new();
    private Label           lblComandaInfo        = new();
    private Label           lblSemItens           = new();
    private Panel           pnlTaxa               = new();
    private Label           lblTaxaLabel          = new();
    private NumericUpDown   nudTaxa               = new();
    private Label           lblPctSuffix          = new();
    private CheckBox        chkTaxaAtiva          = new();
    private DataGridView    dgvItens              = new();
    private DataGridViewTextBoxColumn colId       = new();
    private DataGridViewTextBoxColumn colNome     = new();
    private DataGridViewTextBoxColumn colQtd      = new();
    private DataGridViewTextBoxColumn colUnit     = new();
    private DataGridViewTextBoxColumn colSub      = new();
    private DataGridViewTextBoxColumn colObs      = new();
    private DataGridViewTextBoxColumn colEstado   = new();
    private DataGridViewTextBoxColumn colCozinha  = new();
    private Panel           pnlTotais             = new();
    private Label           lblSubtotal           = new();
    private Label           lblTaxa               = new();
    private Label           lblTotal              = new();
    private Panel           pnlAddItem            = new();
    private Label           lblAddItemTitulo      = new();
    private Label           lblBuscaHint          = new();
    private Panel           pnlBuscaCampo         = new();
    private Label           lblBuscaIcon          = new();
    private TextBox         txtBuscaProduto       = new();
    private TextBox         txtQuantidade         = new();
    private TextBox         txtObservacao         = new();
    private Button          btnAdicionarItem      = new();
    private Button          btnRemoverItem        = new();
    private Panel           pnlBotoes             = new();
    private TableLayoutPanel tblBotoesComanda     = new();
    private Button          btnFecharConta        = new();
    private Button          btnImprimirConta      = new();
    private Button          btnPagamentoParcial   = new();
    private Button          btnTransferir         = new();
    private Button          btnJuntar             = new();
    private Button          btnCozinha            = new();
    private Button          btnCancelarComanda    = new();
    private StatusStrip     statusStrip           = new();
    private ToolStripStatusLabel lblStatus        = new();

    // ── Construtor ───────────────────────────────────────────────────────
    public FormMesas(DatabaseHelper db) : this(db, null, null, null, null, null, null) { }

    /// <summary>
    /// Full constructor: stores the optional services and wires FormClosing; the tab layout and
    /// cards are not built here.
    /// </summary>
    public FormMesas(
        DatabaseHelper db,
        IVendaService? vendaService,
        ICaixaService? caixaService,
        ICupomNaoFiscalService? cupomNaoFiscalService,
        IFinalizadorTefPosService? finalizadorTefPos,
        IConfiguration? configuration,
        FiscalManager? fiscalManager)
    {
        InitializeComponent();
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(960, 600);
        _db         = db;
        _api        = new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Token);
        _vendaService = vendaService;
        _caixaService = caixaService;
        _cupomNaoFiscalService = cupomNaoFiscalService;
        _finalizadorTefPos = finalizadorTefPos;
        _configuration = configuration;
        _fiscalManager = fiscalManager;

        Text            = "Mesas / Comandas — PDV";
        StartPosition   = FormStartPosition.CenterScreen;
        WindowState     = FormWindowState.Maximized;
        KeyPreview      = true;
        FormClosing    += FormMesas_FormClosing;
    }

    // ── Load ─────────────────────────────────────────────────────────────
    private void AplicarLarguraInicialPainelDireito(int larguraPainel2Px)
    {
        // Before the split has a real width there is nothing to place the splitter against, so the
        // method returns and can be called again later.
        int w = splitMain.ClientSize.Width;
        if (w <= 0)
            return;

        int splitterW = splitMain.SplitterWidth;
        // Puts the requested width on Panel2 and clamps the rest to both panels' minimums; with
        // width 1400, Panel2 at 420 and a 4 px splitter, the suggested distance is 976.
        int sugerido = w - larguraPainel2Px - splitterW;
        int minP1 = splitMain.Panel1MinSize;
        int maxP1 = w - splitMain.Panel2MinSize - splitterW;
        splitMain.SplitterDistance = Math.Clamp(sugerido, minP1, maxP1);
    }


    private void LblTabMesa_Click(object? sender, EventArgs e)
    {
        // Re-clicking the active tab would only redo the same layout work, so it returns early.
        if (_abaEsquerdaMesas)
            return;
        _abaEsquerdaMesas = true;
        AplicarAbaPainelEsquerdo(true);
        AjustarLayoutFluxoMesas();
    }

    private void LblTabComanda_Click(object? sender, EventArgs e)
    {
        if (!_abaEsquerdaMesas)
            return;
        _abaEsquerdaMesas = false;
        AplicarAbaPainelEsquerdo(false);
        AjustarLayoutFluxoMesas();
    }

    /// <summary>
    /// Shows exactly one of the two left-panel hosts, docks it to fill, and bolds the matching tab
    /// label.
    /// </summary>
    private void AplicarAbaPainelEsquerdo(bool mesas)
    {
        if (mesas)
        {
            lblTabMesa.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblTabMesa.ForeColor = CorTabAtiva;
            lblTabComanda.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblTabComanda.ForeColor = CorTabInativa;
            pnlComandasSemMesa.Visible = false;
            pnlMesaScrollHost.Visible = true;
            pnlMesaScrollHost.Dock = DockStyle.Fill;
        }
        else
        {
            lblTabComanda.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblTabComanda.ForeColor = CorTabAtiva;
            lblTabMesa.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblTabMesa.ForeColor = CorTabInativa;
            pnlMesaScrollHost.Visible = false;
            pnlComandasSemMesa.Visible = true;
            pnlComandasSemMesa.Dock = DockStyle.Fill;
        }

        // Forces layout now so the newly docked host has its final size before
        // AjustarLayoutFluxoMesas measures it.
        splitMain.Panel1.PerformLayout();
    }

    private void AjustarLayoutFluxoMesas()
    {
        // Without a handle the host's client width is not yet meaningful, so sizing is skipped.
        if (pnlMesaScrollHost.IsDisposed || !pnlMesaScrollHost.IsHandleCreated)
            return;
        // Keeps at least 220 px: a 600 px host gives 584, and anything under 236 gives 220.
        int w = Math.Max(220, pnlMesaScrollHost.ClientSize.Width - 16);
        flpMesas.SuspendLayout();
        try
        {
            flpMesas.Width = w;
            // Asking for the preferred size with height 0 lets the wrapped cards choose the
            // height; Max with 1 keeps the panel from collapsing to zero when it is empty.
            int ph = flpMesas.GetPreferredSize(new Size(w, 0)).Height;
            flpMesas.Height = Math.Max(ph, 1);
        }
        finally
        {
            // Resuming with performLayout true applies the width and height set while layout was
            // suspended.
            flpMesas.ResumeLayout(performLayout: true);
        }
    }

    private void MontarLegendaCores()
    {
        // Rebuilt from scratch on each call, so calling it again does not repeat entries.
        flpLegend.Controls.Clear();
        // Each entry is a colour dot and a caption inside an auto-sized horizontal flow.
        void Item(Color cor, string texto)
        {
            var dot = new Panel
            {
                Size      = new Size(10, 10),
                Margin    = new Padding(0, 6, 4, 0),
                BackColor = cor,
            };
            var lbl = new Label
            {
                Text      = texto,
                AutoSize  = true,
                Margin    = new Padding(0, 2, 18, 0),
                ForeColor = Color.FromArgb(0x71, 0x71, 0x71),
                Font      = new Font("Segoe UI", 8.5F),
            };
            var host = new FlowLayoutPanel
            {
                AutoSize   = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor  = Color.Transparent,
            };
            host.Controls.Add(dot);
            host.Controls.Add(lbl);
            flpLegend.Controls.Add(host);
        }

        Item(MesasDashboardTema.VerdeDisponivel, "Disponível");
        Item(MesasDashboardTema.VermelhoOcupada, "Ocupada");
        Item(MesasDashboardTema.AmareloConta, "Pediu a conta");
    }

    // ── Sincronização ─────────────────────────────────────────────────────
    private async Task SincronizarAsync()
    {
        // The queue goes first so comandas and items made offline reach the server before fresh
        // data is read back.
        SetStatus("Enviando alterações locais (fila)...");
        Logger.Info(
            $"SincronizarAsync: fila antes={_db.MesasFilaContar()}", "Mesas");
        try
        {
            var (filaOk, filaErr) = await _api.ProcessarFilaMesasAsync(_db);
            Logger.Info(
                $"SincronizarAsync: ProcessarFila OK={filaOk} err={filaErr} filaDepois={_db.MesasFilaContar()}", "Mesas");
            // A queue failure only sets the status; the layout sync below still runs.
            if (!filaOk)
                SetStatus("⚠ Fila: " + filaErr + " — tente de novo com F5.");
        }
        catch (Exception ex)
        {
            Logger.Error("SincronizarAsync: ProcessarFila exceção", ex, "Mesas");
            SetStatus("⚠ Fila: " + ex.Message);
        }

        SetStatus("Sincronizando layout de mesas...");
        try
        {
            var mesasApi = await _api.BuscarMesasAsync();
            // A null answer leaves the locally stored layout untouched.
            if (mesasApi != null)
                _db.SalvarMesas(mesasApi);

            // Counts what is still queued after both steps, so the status shows how many changes
            // still wait for F5.
            int pendentes = _db.MesasFilaContar();
            SetStatus(pendentes > 0
                ? $"✓ Sincronizado — {pendentes} alteração(ões) ainda na fila"
                : "✓ Sincronizado");
        }
        catch (Exception ex)
        {
            SetStatus("⚠ Erro: " + ex.Message);
        }

        // Runs even when both network steps failed, so the screen always reloads from the local
        // database.
        _db.RecalcularOcupacaoMesas();
        _mesas    = _db.BuscarMesas();
        _comandas = _db.BuscarComandasAbertas();
    }

    // ── Merge estado_producao sem descartar itens locais offline ─────────
    private static void MesclarEstadoProducaoLocal(Comanda servidor, Comanda local)
    {
        // Changes the server comanda in place. Each server item whose Id matches a local item
        // takes the local EnviadoCozinha flag. It takes the local Estado only when that item was
        // sent to the kitchen and the state is not blank.
        foreach (var item in servidor.Itens)
        {
            var loc = local.Itens.FirstOrDefault(i => i.Id == item.Id);
            if (loc == null) continue;
            item.EnviadoCozinha = loc.EnviadoCozinha;
            // Local items never sent to the kitchen keep the server's state, so a blank local
            // value cannot overwrite it.
            if (loc.EnviadoCozinha && !string.IsNullOrWhiteSpace(loc.Estado))
                item.Estado = loc.Estado;
        }

        // Itens offline (Id negativo) podem ainda não constar na resposta do servidor.
        foreach (var itemLocal in local.Itens.Where(i => i.Id < 0 && servidor.Itens.All(x => x.Id != i.Id)))
            servidor.Itens.Add(itemLocal);
    }

    private void SincronizarComandaNoCacheLocal(Comanda atualizada)
    {
        // Replaces the cached entry that has the same Id; an Id not in the cache is ignored, not
        // added.
        var ix = _comandas.FindIndex(c => c.Id == atualizada.Id);
        if (ix >= 0)
            _comandas[ix] = atualizada;
    }

    // ── Grid ──────────────────────────────────────────────────────────────
    private Button CriarBotaoNovaComandaAvulsa()
    {
        // Each button gets its own Font, which DescartarControles disposes through the tag.
        var b = new Button
        {
            Text = "＋ Nova" + Environment.NewLine + "comanda",
            Size = new Size(200, 134),
            Margin = new Padding(8, 6, 8, 6),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = MesasDashboardTema.VerdeDisponivel,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Tag = TagBotaoNovaAvulsa,
            TabStop = false,
        };
        b.FlatAppearance.BorderSize = 0;
        // Both "new comanda" buttons, one per tab, share the same click handler.
        b.Click += BtnMesa_Click;
        return b;
    }

    private void CarregarGrid()
    {
        // The old cards are collected before Clear so they can be disposed after they leave the
        // panels.
        var antigos = flpMesas.Controls.Cast<Control>()
            .Concat(flpAvulsas.Controls.Cast<Control>())
            .ToList();
        flpMesas.Controls.Clear();
        flpAvulsas.Controls.Clear();
        // Disposal is posted so a card raising the current click is not disposed mid-event.
        if (antigos.Count > 0)
        {
            // BeginInvoke needs a window handle, so without one the controls are disposed at once.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => DescartarControles(antigos)));
            else
                DescartarControles(antigos);
        }
        // Sorting is ordinal and ignores case, so "Mesa 10" comes before "Mesa 2".
        foreach (var mesa in _mesas.OrderBy(m => m.Nome, StringComparer.OrdinalIgnoreCase))
        {
            // Only comandas with EmAtendimento equal to 1 count toward a table's card.
            var comandasMesa = _comandas
                .Where(c => c.MesaId == mesa.Id && c.EmAtendimento == 1)
                .ToList();
            // The table card is highlighted when the active comanda is one of its comandas.
            bool mesaAtiva = _comandaAtiva != null && comandasMesa.Any(c => c.Id == _comandaAtiva.Id);
            var cartao = new MesaCartaoControl(mesa, comandasMesa, mesaAtiva, Br);
            cartao.CartaoClicado += MesaCartao_OnClick;
            flpMesas.Controls.Add(cartao);
        }

        flpMesas.Controls.Add(CriarBotaoNovaComandaAvulsa());
        flpAvulsas.Controls.Add(CriarBotaoNovaComandaAvulsa());

        foreach (var comanda in _comandas.Where(c => c.EmAtendimento == 1))
        {
            // A comanda goes on the no-table tab when its MesaId is null or points to no loaded
            // table; a comanda whose table was removed from the layout is still listed.
            bool centralComanda = comanda.MesaId != null
                && _mesas.Any(m => m.Id == comanda.MesaId);
            if (centralComanda)
                continue;

            bool ativa = _comandaAtiva?.Id == comanda.Id;
            var cartaoAv = new ComandaAvulsaCartaoControl(comanda, ativa, Br);
            cartaoAv.CartaoClicado += ComandaAvulsaCartao_OnClick;
            flpAvulsas.Controls.Add(cartaoAv);
        }

        // The comanda panel is refreshed before the flow height is recalculated for the new set of
        // cards.
        AtualizarPainelComanda();
        AjustarLayoutFluxoMesas();
    }

    private void DescartarControles(List<Control> controles)
    {
        foreach (var c in controles)
        {
            // The font is captured before Dispose because only the tagged buttons own their font;
            // other cards' fonts are left alone.
            var fonte = TagBotaoNovaAvulsa.Equals(c.Tag) ? c.Font : null;
            c.Dispose();
            fonte?.Dispose();
        }
    }

    /// <summary>
    /// An occupied table loads its ComandaPrincipal. A free table opens the opening dialog. Either
    /// way the tax label, panel and cards refresh afterwards, also when the dialog was cancelled.
    /// </summary>
    private async void MesaCartao_OnClick(object? sender, EventArgs e)
    {
        if (sender is not MesaCartaoControl cartao)
            return;

        if (cartao.ComandasNaMesa.Count > 0)
        {
            SetStatus("Carregando comanda...");
            await AplicarDetalheComandaNaTelaAsync(cartao.ComandaPrincipal);
            SetStatus("Pronto");
            // A comanda with no items goes straight to item entry.
            if (ComandaAtivaSemItens())
                AbrirLancamentoItens();
        }
        else
        {
            await AbrirComandaEmMesaLivreAsync(cartao.MesaRef);
        }

        AtualizarLabelTaxa();
        AtualizarPainelComanda();
        // The cards are rebuilt last so the highlight follows the new _comandaAtiva.
        CarregarGrid();
    }

    private async void ComandaAvulsaCartao_OnClick(object? sender, EventArgs e)
    {
        if (sender is not ComandaAvulsaCartaoControl cartao)
            return;

        SetStatus("Carregando comanda...");
        await AplicarDetalheComandaNaTelaAsync(cartao.ComandaRef);
        SetStatus("Pronto");
        if (ComandaAtivaSemItens())
            AbrirLancamentoItens();

        AtualizarLabelTaxa();
        AtualizarPainelComanda();
        CarregarGrid();
    }

    private async Task AbrirComandaEmMesaLivreAsync(Mesa mesa)
    {
        // The dialog receives the current open comandas and the table; cancelling returns with
        // nothing changed.
        using var dlg = new FormAbrirComanda(_comandas, mesa);
        if (dlg.ShowDialog() != DialogResult.OK) return;

        SetStatus("Abrindo comanda...");
        var (ok, nova, err) = await _api.AbrirComandaAsync(
            dlg.NumeroComanda, mesa.Id, mesa.Nome,
            dlg.ClienteNome, dlg.ClienteFone);

        if (!ok)
        {
            // Only a back-office-unavailable error switches to offline mode; any other error is
            // shown and the method stops without saving.
            if (!MesaApiErros.RetaguardaIndisponivel(err))
            {
                MessageBox.Show("Erro ao abrir comanda: " + err, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Fila será processada na próxima sincronização (F5).
            int idLocal = _db.ProximoTempComandaId();
            nova = new Comanda
            {
                Id             = idLocal,
                Comanda_Numero = dlg.NumeroComanda,
                MesaId         = mesa.Id,
                MesaNome       = mesa.Nome,
                ClienteNome    = dlg.ClienteNome,
                ClienteFone    = dlg.ClienteFone,
                Total          = 0m,
                EmAtendimento  = 1,
                Status         = 1
            };
            // The queued payload carries the same fields passed to AbrirComandaAsync, so the sync
            // can repeat the request.
            var payload = JsonConvert.SerializeObject(new
            {
                Comanda_Numero = dlg.NumeroComanda,
                MesaId         = mesa.Id,
                MesaNome       = mesa.Nome,
                ClienteNome    = dlg.ClienteNome,
                ClienteFone    = dlg.ClienteFone
            });
            _db.MesasFilaEnqueue(idLocal, "ABRIR_COMANDA", null, payload);
            SetStatus("⚠ Comanda aberta no modo offline — será sincronizada no F5");
        }

        // Online and offline comandas both get the current tax settings; the tax amount starts at
        // 0 because there are no items yet.
        nova!.PercentualTaxa = _taxaPercentual;
        nova.TaxaAtiva       = _taxaAtiva;
        nova.Taxa            = 0m;
        // The "o" format writes UTC as a round-trip ISO 8601 string.
        nova.AbertoEm        = DateTime.UtcNow.ToString("o");
        _db.SalvarComanda(nova);
        // The table is marked occupied locally right away, so its card changes state before any
        // sync.
        _db.AtualizarOcupacaoMesa(mesa.Id, true);
        // The list is reloaded from the database instead of being appended to, so it matches what
        // was stored.
        _comandas   = _db.BuscarComandasAbertas();
        _comandaAtiva = nova;
        SetStatus("✓ Comanda aberta");
        AbrirLancamentoItens();
    }
}
