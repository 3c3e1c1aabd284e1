using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Desktop.Forms.Mesas;
using PDV.Integrations.Tef;

namespace PDV.Desktop.Wpf;

public class MesasViewModel : ObservableObject
{
    private readonly DatabaseHelper                _db;
    private readonly MesaApiService                _api;
    private readonly IVendaService                 _vendaService;
    private readonly ICaixaService                 _caixaService;
    private readonly ICupomNaoFiscalService        _cupomNaoFiscalService;
    private readonly IFinalizadorTefPosService     _finalizadorTefPos;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly FiscalManager                 _fiscalManager;
    private Comanda?                               _comandaAtiva;

    public Window? JanelaPai { get; set; }

    private List<Mesa>    _mesas    = new();
    private bool          _abaMesas = true; // aberto por padrão — visualização em primeiro

    public ObservableCollection<MesaCard>    Mesas           { get; } = new();
    public ObservableCollection<ComandaCard> ComandasAvulsas { get; } = new();
    private List<Comanda> _comandas = new();

    // ── Estado ────────────────────────────────────────────────────────────────
    private bool   _temComanda;
    private bool   _temParciais;
    private int    _qtdLivres, _qtdOcupadas, _qtdPediuConta, _qtdComandas;
    private string _status = "Carregando...";

    // Taxa de serviço — persistida por loja, aplicada ao abrir alguma mesa
    private string  _taxaLabel        = string.Empty;
    private decimal _taxaPercentual   = 10m;
    private bool    _taxaAtiva        = true;

    // Comanda ativa — exibida no painel direito
    private string _comandaTitulo   = string.Empty;
    private string _comandaCliente  = string.Empty;
    private string _comandaTempo    = string.Empty;
    private string _comandaSubtotal = string.Empty;
    private string _comandaTaxa     = string.Empty;
    private string _comandaTotal    = string.Empty;
    private string _comandaPago     = string.Empty;
    private string _comandaRestante = string.Empty;

    private const string MsgComandaEncerrada =
        "Esta comanda já foi encerrada (pelo App Garçom ou no Iniciar Venda).\n\nNada foi alterado.";

    public ObservableCollection<ComandaItemRow> ItensComanda { get; } = new();

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public MesasViewModel(
        DatabaseHelper db,
        IVendaService vendaService,
        ICaixaService caixaService,
        ICupomNaoFiscalService cupomNaoFiscalService,
        IFinalizadorTefPosService finalizadorTefPos,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        FiscalManager fiscalManager)
    {
        _db = db;
        _api = new MesaApiService(Sessao.BaseURL, Sessao.WebEmpId, Sessao.Token);
        _vendaService = vendaService;
        _caixaService = caixaService;
        _cupomNaoFiscalService = cupomNaoFiscalService;
        _finalizadorTefPos = finalizadorTefPos;
        _configuration = configuration;
        _fiscalManager = fiscalManager;
    }

    public bool AbaMesas
    {
        get => _abaMesas;
        set => SetProperty(ref _abaMesas, value);
    }

    // ── Filtro (busca nas mesas e nas comandas) ───────────────────────────────
    private string _filtro = string.Empty;
    public string Filtro
    {
        get => _filtro;
        set
        {
            if (SetProperty(ref _filtro, value ?? string.Empty))
                MontarCards();
        }
    }

    public int QtdLivres      { get => _qtdLivres;      private set => SetProperty(ref _qtdLivres, value); }
    public int QtdOcupadas    { get => _qtdOcupadas;    private set => SetProperty(ref _qtdOcupadas, value); }
    public int QtdPediuConta  { get => _qtdPediuConta;  private set => SetProperty(ref _qtdPediuConta, value); }
    public int QtdComandas    { get => _qtdComandas;    private set => SetProperty(ref _qtdComandas, value); }
    public string TextoLivres     => QtdLivres   == 1 ? "1 livre"   : $"{QtdLivres} livres";
    public string TextoOcupadas   => QtdOcupadas == 1 ? "1 ocupada" : $"{QtdOcupadas} ocupadas";
    public string TextoPediuConta => QtdPediuConta == 1 ? "1 pediu a conta" : $"{QtdPediuConta} pediram a conta";

    public bool SemMesasNoFiltro    => Mesas.Count == 0;
    public bool SemComandasNoFiltro => ComandasAvulsas.Count == 0;

    private string _comandaLocal = string.Empty;
    public string ComandaLocal  { get => _comandaLocal;  private set => SetProperty(ref _comandaLocal, value); }
    private string _comandaQtdItens = string.Empty;
    public string ComandaQtdItens { get => _comandaQtdItens; private set => SetProperty(ref _comandaQtdItens, value); }
    private bool _comandaTemItens;
    public bool ComandaTemItens  { get => _comandaTemItens; private set => SetProperty(ref _comandaTemItens, value); }

    public string Status      { get => _status;      private set => SetProperty(ref _status, value); }
    public string TaxaLabel   { get => _taxaLabel;   private set => SetProperty(ref _taxaLabel, value); }

    public string ComandaTitulo   { get => _comandaTitulo;   private set => SetProperty(ref _comandaTitulo, value); }
    public string ComandaCliente  { get => _comandaCliente;  private set => SetProperty(ref _comandaCliente, value); }
    public string ComandaTempo    { get => _comandaTempo;    private set => SetProperty(ref _comandaTempo, value); }
    public string ComandaSubtotal { get => _comandaSubtotal; private set => SetProperty(ref _comandaSubtotal, value); }
    public string ComandaTaxa     { get => _comandaTaxa;     private set => SetProperty(ref _comandaTaxa, value); }
    public string ComandaTotal    { get => _comandaTotal;    private set => SetProperty(ref _comandaTotal, value); }
    public string ComandaPago     { get => _comandaPago;     private set => SetProperty(ref _comandaPago, value); }
    public string ComandaRestante { get => _comandaRestante; private set => SetProperty(ref _comandaRestante, value); }
    private bool _comandaTemTaxa;
    public bool TemComanda     { get => _temComanda;     private set => SetProperty(ref _temComanda, value); }
    public bool TemParciais    { get => _temParciais;    private set => SetProperty(ref _temParciais, value); }
    public bool ComandaTemTaxa { get => _comandaTemTaxa; private set => SetProperty(ref _comandaTemTaxa, value); }

    public Comanda?        ComandaAtiva => _comandaAtiva;
    public List<Mesa>      MesasLista   => _mesas;
    public List<Comanda>   ComandasLista => _comandas;

    public event Action<string, string, bool>? Mensagem;
    public event Action<Mesa>? AbrirComandaEmMesaSolicitada;
    /// <summary>Mesma tela de abertura, porem sem mesa (comanda avulsa / viagem).</summary>
    public event Action? NovaComandaSolicitada;
    public event Func<string, string, string, bool>? Confirmar;

    /// <summary>
    /// Comanda aberta com o cartao informado — o cartao e o identificador (numero da etiqueta),
    /// nao o nome do cliente. <c>null</c> se nao houver.
    /// </summary>
    public Comanda? BuscarComandaAbertaPorNumero(int numero)
        => NumeracaoComanda.AbertaComNumero(_db.BuscarComandasAbertas(), numero);

    // ── Inicialização ─────────────────────────────────────────────────────────
    public async Task InicializarAsync()
    {
        CarregarConfigTaxa();
        await SincronizarAsync();
    }

    private void CarregarConfigTaxa()
    {
        var (pct, ativa) = _db.GetConfigTaxa();
        _taxaPercentual = pct;
        _taxaAtiva      = ativa;
        TaxaLabel = "Taxa de serviço: " + (ativa ? $"{pct.ToString("0.#", Br)}%" : "desativada");
    }

    public async Task SincronizarAsync()
    {
        Status = "Sincronizando...";
        try
        {
            // Envia alterações pendentes ANTES de baixar o estado do servidor,
            // para não sobrescrever itens ainda não enviados no banco local.
            await _api.ProcessarFilaMesasAsync(_db);

            var res = await _api.BuscarMesasAsync();
            if (res != null)
                _db.SalvarMesas(res);

            // Configuração da taxa de serviço da loja vem do servidor.
            if (_api.ConfigTaxaServidor is (var tpct, var tativa))
            {
                _db.SalvarConfigTaxa(tpct, tativa);
                CarregarConfigTaxa();
            }

            Status = "✓ Sincronizado";
        }
        catch (Exception ex) { Status = "⚠ Erro: " + ex.Message; }
        finally
        {
            // Runs even when sync fails, so the screen always reflects the local database while
            // offline.
            RecarregarLocal();
        }
    }

    private void RecarregarLocal()
    {
        // Occupancy is rebuilt from the open comandas before reading the mesas, so the cards'
        // free/occupied state matches them.
        _db.RecalcularOcupacaoMesas();
        _mesas    = OrdenarMesas(_db.BuscarMesas());
        _comandas = _db.BuscarComandasAbertas();

        MontarCards();
        ReleituraSilenciosaDaComandaAtiva();
    }

    public void AtualizarCards()
    {
        _db.RecalcularOcupacaoMesas();
        _mesas    = OrdenarMesas(_db.BuscarMesas());
        _comandas = _db.BuscarComandasAbertas();

        MontarCards();
        ReleituraSilenciosaDaComandaAtiva();
    }

    private static List<Mesa> OrdenarMesas(IEnumerable<Mesa> mesas)
        => mesas.OrderBy(NumeroMesa).ThenBy(m => m.Nome, StringComparer.OrdinalIgnoreCase).ToList();

    private void MontarCards()
    {
        var ativaId = _comandaAtiva?.Id;

        // Monta listas completas primeiro para calcular contadores
        var todosMesaCards = _mesas.Select(mesa => new MesaCard(
            mesa,
            _comandas.Where(c => c.MesaId == mesa.Id && c.EmAtendimento == 1).ToList(),
            Br, ativaId)).ToList();

        // A comanda whose MesaId points to a mesa that no longer exists is shown as avulsa instead
        // of disappearing.
        var todasAvulsas = _comandas
            .Where(c => c.EmAtendimento == 1 && (!c.MesaId.HasValue || !_mesas.Any(m => m.Id == c.MesaId)))
            .Select(c => new ComandaCard(c, Br, ativaId))
            .ToList();

        QtdLivres     = todosMesaCards.Count(c => c.Livre);
        QtdPediuConta = todosMesaCards.Count(c => c.PediuConta);
        // Every mesa that is not free counts as occupied, including those that asked for the bill.
        QtdOcupadas   = todosMesaCards.Count - QtdLivres;
        QtdComandas   = todasAvulsas.Count;

        // Aplica filtro de busca — mesa: nome; comanda: cartao + cliente
        Mesas.Clear();
        foreach (var m in todosMesaCards.Where(c => AtendeFiltro(
                     c.Numero,
                     c.Mesa.Nome,
                     c.ClienteNome,
                     c.Comandas.Select(x => x.Comanda_Numero))))
            Mesas.Add(m);

        ComandasAvulsas.Clear();
        foreach (var c in todasAvulsas.Where(c => AtendeFiltro(c.Comanda.Comanda_Numero, c.Cliente)))
            ComandasAvulsas.Add(c);

        OnPropertyChanged(nameof(TextoLivres));
        OnPropertyChanged(nameof(TextoOcupadas));
        OnPropertyChanged(nameof(TextoPediuConta));
        OnPropertyChanged(nameof(SemMesasNoFiltro));
        OnPropertyChanged(nameof(SemComandasNoFiltro));
    }

    private bool AtendeFiltro(params object?[] campos)
    {
        var filtro = _filtro.Trim();
        if (filtro.Length == 0)
            return true;

        // Insensível a maiúsculas/acentos (padrão do sistema). Número encontrado dentro
        // do campo: a mesa 10 aparece ao digitar "1". O filtro não altera os totais,
        // calculados no início de MontarCards.
        var cmp = Br.CompareInfo;
        foreach (var campo in campos)
        {
            // A collection field (the comanda numbers of a mesa) matches if any of its elements
            // matches. Non-string scalars become null and are skipped.
            IEnumerable<string?> textos = campo is IEnumerable<string?> varios
                ? varios
                : new[] { campo as string };

            if (textos.Any(t => !string.IsNullOrEmpty(t)
                                && cmp.IndexOf(t!, filtro, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
                return true;
        }
        return false;
    }

    // Aceita que quem administra as mesas nomeie de jeitos distintos
    // ("Mesa 3", "mesa3", "Balcão 1") sem quebrar a ordem.
    private static int NumeroMesa(Mesa mesa)
    {
        // The first digit run decides the order, so "Mesa 10" comes after "Mesa 9". Names without
        // digits go last and are then ordered by name.
        var match = Regex.Match(mesa?.Nome ?? string.Empty, @"\d+");
        return match.Success && int.TryParse(match.Value, out var numero)
            ? numero : int.MaxValue;
    }

    // ── Ações ─────────────────────────────────────────────────────────────────
    public void SelecionarMesa(MesaCard card)
    {
        if (card.ComandaPrincipal == null)
        {
            AbrirComandaEmMesaSolicitada?.Invoke(card.Mesa);
        }
        else
        {
            ExibirComanda(card.ComandaPrincipal);
        }
    }

    public void SelecionarComanda(ComandaCard card) => ExibirComanda(card.Comanda);

    /// <summary>Seleciona a comanda pelo id, se ela ainda existir no banco local.</summary>
    public void SelecionarComandaPorId(int comandaId)
    {
        var comanda = _db.BuscarComandaPorId(comandaId);
        if (comanda is not null)
            ExibirComanda(comanda);
    }

    /// <summary>Comanda da mesa antes de iniciar uma segunda venda.</summary>
    public Comanda? BuscarComandaAbertaNaMesa(int mesaId)
        => _comandas.FirstOrDefault(c => c.MesaId == mesaId && c.EmAtendimento == 1)
           ?? _db.BuscarComandasAbertas().FirstOrDefault(
               c => c.MesaId == mesaId && c.EmAtendimento == 1);

    /// <summary>
    /// Comanda cujo lançamento ficou incompleto: número e cliente definidos, sem nenhum item.
    /// </summary>
    public bool ComandaEstaVazia(int comandaId)
    {
        var comanda = _db.BuscarComandaPorId(comandaId);
        if (comanda is null) return false;
        if (comanda.Itens is { Count: > 0 }) return false;
        // A total above 0.009 means something was billed even with an empty item list, so the
        // comanda is not treated as empty.
        if (comanda.Total > 0.009m) return false;
        return true;
    }

    public void NovaComandaAvulsa()
    {
        NovaComandaSolicitada?.Invoke();
    }

    private void ExibirComanda(Comanda comanda)
    {
        // The cards are rebuilt only when the selection changes, since only the highlight depends
        // on it.
        var mudouCard = _comandaAtiva?.Id != comanda.Id;
        _comandaAtiva = comanda;
        RenderComanda();
        if (mudouCard)
            MontarCards();
    }

    /// <summary>
    /// Relê a comanda ativa do banco antes de alterá-la.
    /// </summary>
    /// <returns><c>false</c> se a comanda não existe mais — que foi fechada pelo App Garçom ou em
    /// outro dispositivo. Nesse caso o chamador não altera nada.</returns>
    private bool AtualizarComandaAtivaDoBanco()
    {
        // Returns false both when nothing is selected and when the comanda was closed elsewhere.
        // In the second case the selection is dropped and the operator is warned once.
        if (_comandaAtiva == null) return false;
        var atual = _db.BuscarComandaPorId(_comandaAtiva.Id);
        if (atual == null)
        {
            DescartarComandaEncerrada();
            Mensagem?.Invoke("Mesas", MsgComandaEncerrada, true);
            return false;
        }
        _comandaAtiva = atual;
        return true;
    }

    /// <summary>Solta, sem alert, uma comanda que alguém fechou por fora.</summary>
    private void DescartarComandaEncerrada()
    {
        _comandaAtiva = null;
        RenderComanda();   // sem comanda ativa vira "selecione uma comanda"
        MontarCards();     // tira o azul de selecionada do card
    }

    /// <summary>
    /// Releitura silenciosa para não sumir o total/itens quando outro processo alterar a comanda.
    /// Não reconstrói ComandasAvulsas, para não parecer que o card mudou sozinho.
    /// </summary>
    private void ReleituraSilenciosaDaComandaAtiva()
    {
        if (_comandaAtiva == null) return;
        var atual = _db.BuscarComandaPorId(_comandaAtiva.Id);
        if (atual == null)
        {
            DescartarComandaEncerrada();
            return;
        }
        // Replaces the in-memory comanda with the database copy, so edits made elsewhere are not
        // lost on the next action.
        _comandaAtiva = atual;
        RenderComanda();
    }

    private void RecalcularTaxaComanda()
    {
        if (_comandaAtiva == null) return;
        // A percentage already set on the comanda wins over the store setting. A store change
        // therefore does not alter open comandas.
        var pct = _comandaAtiva.PercentualTaxa > 0
            ? _comandaAtiva.PercentualTaxa
            : _taxaPercentual;
        _comandaAtiva.PercentualTaxa = pct;
        // The tax can only switch off here, never on. A 0% rate also forces it off.
        _comandaAtiva.TaxaAtiva      = _comandaAtiva.TaxaAtiva && pct > 0m;
        _comandaAtiva.Taxa = _comandaAtiva.TaxaAtiva
            ? CalcularTaxaServico(_comandaAtiva.Subtotal, pct)
            : 0m;
    }

    /// <summary>Subtotal × percentual, arredondado em 2 casas.</summary>
    private static decimal CalcularTaxaServico(decimal subtotal, decimal percentual)
        => Math.Round(subtotal * (percentual / 100m), 2, MidpointRounding.AwayFromZero);

    private void RenderComanda()
    {
        if (_comandaAtiva == null) { LimparComanda(); return; }

        var c = _comandaAtiva;

        // Com mesa, o título é o rótulo da mesa e a linha de identificação traz a comanda;
        // sem mesa, o título é a própria comanda.
        var mesa = c.MesaId.HasValue ? _mesas.FirstOrDefault(m => m.Id == c.MesaId) : null;
        ComandaTitulo   = mesa != null ? MesaCard.Rotulo(mesa) : NumeracaoComanda.Titulo(c);
        ComandaLocal    = mesa != null ? NumeracaoComanda.Titulo(c) : "Sem mesa";
        ComandaCliente  = string.IsNullOrWhiteSpace(c.ClienteNome) ? "Sem cliente" : c.ClienteNome.Trim();
        ComandaTempo    = MesasDashboardTema.FormatarDecorridoLongo(c.AbertoEm);
        ComandaSubtotal = c.Subtotal.ToString("C", Br);

        ComandaTaxa = c.TaxaAtiva
            ? $"{c.PercentualTaxa.ToString("0.#", Br)}%  ·  R$ {c.Taxa.ToString("N2", Br)}"
            : "Desativada";
        ComandaTemTaxa = c.TaxaAtiva;

        ComandaTotal = c.TotalLiquido.ToString("C", Br);
        // Paid is re-read from the database on every render, so parcials recorded elsewhere show
        // up. Restante depends on this value.
        c.TotalPago = _db.TotalPagoParciaisComanda(c.Id);
        ComandaPago     = c.TotalPago.ToString("C", Br);
        ComandaRestante = c.Restante.ToString("C", Br);
        TemParciais = c.TotalPago > 0;
        TemComanda = true;

        var itens = c.Itens ?? new List<ComandaItem>();
        ComandaQtdItens = itens.Count == 1 ? "1 item" : $"{itens.Count} itens";
        ComandaTemItens = itens.Count > 0;

        ItensComanda.Clear();
        foreach (var item in itens)
            ItensComanda.Add(new ComandaItemRow(item, Br));
    }

    private void LimparComanda()
    {
        // Redraws the cards only when a selection is actually dropped, which avoids a rebuild on
        // every empty render.
        var eraCardSelecionado = _comandaAtiva != null;
        _comandaAtiva   = null;
        ComandaLocal = string.Empty;
        ComandaQtdItens = string.Empty;
        ComandaTemItens = false;
        if (eraCardSelecionado) MontarCards(); // somem as bordas da seleção
        ComandaTitulo   = string.Empty;
        ComandaCliente  = string.Empty;
        ComandaTempo    = string.Empty;
        ComandaSubtotal = string.Empty;
        ComandaTaxa     = string.Empty;
        ComandaTotal    = string.Empty;
        ComandaPago     = string.Empty;
        ComandaRestante = string.Empty;
        TemComanda   = false;
        TemParciais  = false;
        ItensComanda.Clear();
    }

    public void AdicionarItem(Produto produto, decimal qtd, string obs, List<int>? adicionaisIds = null)
    {
        if (_comandaAtiva == null || produto == null || produto.Id <= 0) return;
        if (!AtualizarComandaAtivaDoBanco()) return;

        try
        {
            // ValorUnitario is stored with an invariant decimal point, not the pt-BR comma. Null
            // becomes 0, and an unparsable value throws into the catch below.
            decimal precoOriginal = decimal.Parse(produto.ValorUnitario ?? "0", System.Globalization.CultureInfo.InvariantCulture);

            // Calcular soma dos adicionais
            decimal somaAdicionais = _db.ListarAdicionaisProduto(produto.Id)
                .Where(a => (adicionaisIds ?? new List<int>()).Contains(a.Id))
                .ToList()
                .Sum(a => a.Valor);

            // Add-ons are added per unit and then multiplied. Example: price 20.00, add-ons 3.50,
            // qtd 2 gives 47.00 and a unit value of 23.50.
            decimal subTotal = (precoOriginal + somaAdicionais) * qtd;

            var novoItem = new ComandaItem
            {
                Id        = _db.ProximoTempItemId(),
                ComandaId = _comandaAtiva.Id,
                ProdutoId = produto.Id,
                ProdutoNome = produto.Nome ?? "",
                Unidade     = produto.Unidade ?? "UN",
                Quantidade  = qtd,
                ValorUnitario = qtd > 0 ? subTotal / qtd : 0m,
                SubTotal    = subTotal,
                Observacao  = obs,
                Estado      = "novo",
                AdicionaisEscolhidos = adicionaisIds ?? new List<int>(),
                // Só pizza carrega sabor/tamanho.
                TamanhoId       = produto.Pizza?.TamanhoId,
                SaboresEscolhidos = produto.Pizza?.SaboresIds ?? new List<int>(),
            };

            _comandaAtiva.Itens.Add(novoItem);
            // Total is rebuilt from all items rather than incremented, so it always equals the sum
            // of the lines.
            _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);
            // A new item resets ConfirmaMesa to 0.
            _comandaAtiva.ConfirmaMesa = 0;
            RecalcularTaxaComanda();

            // Saved before enqueueing, so the queued ADD_ITEM always refers to a comanda that
            // exists locally.
            _db.SalvarComanda(_comandaAtiva);
            _db.MesasFilaEnqueue(
                _comandaAtiva.Id,
                "ADD_ITEM",
                novoItem.Id,
                JsonConvert.SerializeObject(new {
                    tempItemId = novoItem.Id,
                    produtoId  = produto.Id,
                    quantidade = qtd,
                    subTotal,
                    observacao = obs,
                    adicionais = adicionaisIds ?? new List<int>(),
                    tamanhoId  = novoItem.TamanhoId,
                    sabores    = novoItem.SaboresEscolhidos
                }));

            Status = "Item adicionado: " + produto.Nome;
            RenderComanda();
            MontarCards();
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", "Erro ao adicionar item: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Cancela o item: remove da comanda local, enfileira a remoção para a retaguarda
    /// e registra a auditoria com o motivo e a autorização informados.
    /// </summary>
    public async Task RemoverItemAsync(ComandaItemRow item, AutorizacaoAuditoria? autorizacao = null)
    {
        if (_comandaAtiva == null || item == null) return;
        if (!AtualizarComandaAtivaDoBanco()) return;

        // Itens ainda não confirmados pelo backend têm id negativo.
        var itemId = _db.ResolverIdItemComanda(item.Id);

        try
        {
            var itemLocal = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);

            // The item was never sent, so its ADD_ITEM entry is removed from the queue and no
            // REMOVE_ITEM is needed. Otherwise the server would get an add followed by a remove of
            // an id it never knew.
            if (itemId < 0)
            {
                _db.MesasFilaRemoverPorTempItem(itemId);
                var temp = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
                if (temp != null)
                    _comandaAtiva.Itens.Remove(temp);
            }
            else
            {
                var loc = _comandaAtiva.Itens.FirstOrDefault(x => x.Id == itemId);
                if (loc != null)
                    _comandaAtiva.Itens.Remove(loc);

                _db.MesasFilaEnqueue(
                    _comandaAtiva.Id,
                    "REMOVE_ITEM",
                    null,
                    JsonConvert.SerializeObject(new { itemId }));
            }

            _comandaAtiva.Total = _comandaAtiva.Itens.Sum(i => i.SubTotal);
            RecalcularTaxaComanda();
            _db.SalvarComanda(_comandaAtiva);

            // Audit runs only when the item was found in the re-read comanda. An item already gone
            // (removed elsewhere) leaves no record.
            if (itemLocal is not null)
                AuditoriaService.Registrar(
                    "cancelar_item_mesa",
                    $"Item cancelado na {DescreverComanda(_comandaAtiva)}: {itemLocal.Quantidade:0.###} x {itemLocal.ProdutoNome}",
                    autorizacao?.Motivo,
                    autorizacao?.Autorizacao,
                    referencia: ReferenciaComanda(_comandaAtiva),
                    produtoId: itemLocal.ProdutoId,
                    produtoNome: itemLocal.ProdutoNome,
                    quantidade: itemLocal.Quantidade,
                    valor: itemLocal.SubTotal,
                    dados: new
                    {
                        PedidoId = _comandaAtiva.Id,
                        _comandaAtiva.MesaNome,
                        itemLocal.EnviadoCozinha
                    });

            // The local removal is kept even when sending fails. The operator is told to use F5,
            // and the queued entry retries later.
            var (ok, _) = await _api.ProcessarFilaMesasAsync(_db, _comandaAtiva.Id);
            // Re-read after the flush so that ids just confirmed by the server are shown. If the
            // comanda vanished, the in-memory copy is kept for display.
            _comandaAtiva = _db.BuscarComandaPorId(_comandaAtiva.Id) ?? _comandaAtiva;
            RenderComanda();
            MontarCards();
            if (!ok)
                Mensagem?.Invoke("Fila", "Removido no PDV.\nEnvio à retaguarda falhou.\n\nUse F5.", true);
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", "Erro ao remover item: " + ex.Message, true);
        }
    }

    public async Task EnviarParaCozinhaAsync(List<int> itemIds)
    {
        if (_comandaAtiva == null || itemIds == null || itemIds.Count == 0) return;
        if (!AtualizarComandaAtivaDoBanco()) return;
        // Resolved and de-duplicated before the API call, so both the server and
        // MarcarItensEnviadosCozinha get server ids.
        itemIds = itemIds.Select(_db.ResolverIdItemComanda).Distinct().ToList();

        try
        {
            var (ok, resultado) = await _api.EnviarParaCozinhaAsync(_comandaAtiva.Id, itemIds);

            // If the server rejects the request, no local state is marked and nothing is printed.
            if (!ok)
            {
                Mensagem?.Invoke("Erro", $"Erro: {resultado}", true);
                return;
            }

            _db.MarcarItensEnviadosCozinha(_comandaAtiva.Id, itemIds);

            // ── Imprime o ticket de produçăo ──
            var itensEnviados = _comandaAtiva.Itens
                .Where(x => itemIds.Contains(x.Id))
                .ToList();

            // Conta os reenvios e marca o estado local como enviado
            int reenvios = itensEnviados.Count(it => it.EnviadoCozinha);
            foreach (var it in itensEnviados)
            {
                it.EnviadoCozinha = true;
                it.Estado = "produzindo";
            }

            var ticket = new TicketCozinha
            {
                ComandaId = _comandaAtiva.Id,
                MesaNome = _comandaAtiva.MesaNome ?? "Avulsa",
                ComandaNumero = _comandaAtiva.Comanda_Numero ?? "",
                ClienteNome = _comandaAtiva.ClienteNome,
                Itens = itensEnviados
            };

            int ticketId     = _db.SalvarTicketCozinha(ticket);
            List<PizzaTamanho>? tamanhosPizza = null;
            // Printer lookups are passed as delegates. The pizza sizes are loaded at most once per
            // ticket, and only when some item needs a size name.
            var resultImp     = ImpressaoCozinha.Imprimir(
                ticket,
                _db.ObterImpressoraProduto,
                _db.ListarAdicionaisProduto,
                pid => _db.BuscarProdutoPorId(pid)?.Nome ?? $"#{pid}",
                tid => (tamanhosPizza ??= _db.CarregarCardapioPizza().Tamanhos).FirstOrDefault(t => t.Id == tid)?.Nome);

            // The ticket counts as printed if at least one printer succeeded, even if others
            // failed.
            if (resultImp.Impressos.Count > 0) _db.MarcarTicketImpresso(ticketId);
            RenderComanda();

            if (resultImp.Falhas.Count > 0)
                Mensagem?.Invoke("Impressão de produção",
                    $"Itens enviados para a cozinha, mas a impressão falhou:\n{string.Join("\n", resultImp.Falhas)}", true);
            else
                Status = reenvios == itemIds.Count && reenvios > 0
                    ? $"✓ {itemIds.Count} item(ns) reenviado(s) para cozinha"
                    : reenvios > 0
                        ? $"✓ {itemIds.Count} item(ns) enviado(s) ({reenvios} reenvio(s))"
                        : $"✓ {itemIds.Count} item(ns) enviado(s) para cozinha";
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", $"Erro ao enviar para cozinha: {ex.Message}", true);
        }
    }

    // ────────────────────────────────────────────────────────────
    // Cancelar comanda inteira + Pagamento parcial
    // ────────────────────────────────────────────────────────────

    /// <summary>
    /// Mensagem do bloqueio, ou null quando o cancelamento é livre.
    ///
    /// Cancelar depois de receber pagamento parcial inverte o caixa sem rastro formal: o dinheiro
    /// já entrou no caixa. Por isso a regra vale para todos os usuários.
    ///
    /// O fechamento normal e o desconto seguem livres: descontar zera o que foi pago e a comanda
    /// fecha de fato.
    /// </summary>
    public string? MotivoBloqueioCancelamento(Comanda comanda)
    {
        var pago = _db.TotalPagoParciaisComanda(comanda.Id);
        // Sums below one cent count as nothing paid.
        if (pago <= 0.009m) return null;

        return $"Esta comanda já tem {pago.ToString("C", Br)} em pagamento parcial e não pode "
             + "ser cancelada (o valor recebido sairia do caixa).\n\n"
             + "Use Fechar conta: se for preciso, aplique desconto até o valor já pago.";
    }

    /// <summary>
    /// Itens cobertos por algum parcial. Mandar todos ao webservice marcaria tudo como pago e o
    /// fechamento normal passaria a cobrar valor 0, no lugar do restante.
    /// </summary>
    public HashSet<int> ItensJaPagos(Comanda comanda)
    {
        // Ids are resolved to their current server ids, so a parcial stored with a temporary id
        // still matches the item after sync. Entries with malformed JSON are ignored.
        var ids = new HashSet<int>();
        foreach (var p in _db.BuscarPagamentosParciaisDaComanda(comanda.Id))
        {
            if (string.IsNullOrWhiteSpace(p.ItensCobertos)) continue;
            try
            {
                var lista = System.Text.Json.JsonSerializer.Deserialize<List<int>>(p.ItensCobertos);
                foreach (var itemId in lista ?? new List<int>())
                    ids.Add(_db.ResolverIdItemComanda(itemId));
            }
            catch (System.Text.Json.JsonException) { }
        }
        return ids;
    }

    /// <summary>
    /// Registra pagamento parcial de uma comanda: gravaçăo na retaguarda + local.
    /// Ao final o total ainda devido fica visível em ComandaRestante.
    /// </summary>
    public async Task RegistrarPagamentoParcialAsync(
        decimal valorPago,
        string tipoPagamento,
        string tipoPagamentoNome,
        string modalidade,
        List<int> itensCobertos)
    {
        if (_comandaAtiva == null) return;
        if (!AtualizarComandaAtivaDoBanco()) return;
        itensCobertos = itensCobertos.Select(_db.ResolverIdItemComanda).Distinct().ToList();

        // Ids covered by a parcial are resolved before the API call and before they are stored. A
        // temporary negative id that the backend has since confirmed is sent under its server id,
        // so it matches what ItensJaPagos later resolves.
        try
        {
            Status = "Registrando pagamento parcial...";
            _comandaAtiva.TotalPago = _db.TotalPagoParciaisComanda(_comandaAtiva.Id);
            // Restante is read only after TotalPago has been refreshed from the database, so a
            // parcial recorded elsewhere counts. The value is rounded to 2 places and anything at
            // or below 0.009 counts as paid off.
            var restante = Math.Round(_comandaAtiva.Restante, 2);
            if (restante <= 0.009m)
            {
                Status = "Comanda já quitada";
                Mensagem?.Invoke("Pagamento Parcial", "A comanda já está quitada. Use Fechar conta.", true);
                return;
            }

            // O parcial nunca passa o que falta na conta.
            valorPago = Math.Min(Math.Round(valorPago, 2), restante);

            // 1) Registra na API
            var (ok, _, api) = await _api.RegistrarPagamentoParcialAsync(
                _comandaAtiva.Id, valorPago, tipoPagamento, modalidade, itensCobertos);

            // The API is called before the local save. If it fails, nothing is stored locally, so
            // the PDV never shows a parcial the back office lacks.
            if (!ok)
            {
                Mensagem?.Invoke("Erro", $"Erro: {api}", true);
                return;
            }

            // 2) Registra local
            var pag = new PagamentoParcial
            {
                ComandaId = _comandaAtiva.Id,
                Valor = valorPago,
                TipoPagamento = tipoPagamento,
                TipoPagamentoNome = tipoPagamentoNome,
                Modalidade = modalidade,
                ItensCobertos = itensCobertos.Any()
                    ? System.Text.Json.JsonSerializer.Serialize(itensCobertos)
                    : null
            };
            _db.SalvarPagamentoParcial(pag);

            _comandaAtiva.TotalPago = _db.TotalPagoParciaisComanda(_comandaAtiva.Id);
            RenderComanda();

            Status = $"✓ Pagamento de R$ {valorPago.ToString("N2", Br)} registrado — Restante: R$ {_comandaAtiva.Restante.ToString("N2", Br)}";

            Mensagem?.Invoke("Pagamento Parcial",
                $"✓ Pagamento de R$ {valorPago.ToString("N2", Br)} ({tipoPagamentoNome}) registrado!\n" +
                $"Restante a pagar: R$ {_comandaAtiva.Restante.ToString("N2", Br)}",
                false);
        }
        catch (Exception ex)
        {
            Mensagem?.Invoke("Erro", "Erro ao registrar pagamento parcial: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Encerra a conta no PDV e libera a mesa na tela antes de falar com a retaguarda.
    /// Se a retaguarda não confirmar agora, o fechamento fica na fila e a
    /// sincronizacao acontece depois, sozinha.
    /// </summary>
    public async Task<bool> FecharContaAsync(bool cupomJaEmitido = false, string? avisoExtra = null)
    {
        if (_comandaAtiva == null) return false;
        if (!AtualizarComandaAtivaDoBanco()) return false;
        var pedidoId = _comandaAtiva.Id;
        var mesaId   = _comandaAtiva.MesaId;

        // Only server-known ids (> 0) are queued for closing. A comanda opened offline with a
        // negative id is simply dropped locally.
        if (pedidoId > 0)
            _db.MesasFilaEnqueueFecharConta(pedidoId);

        // Removes the comanda, its parcials and the mesa's occupancy before any network call. The
        // operator is never held up by the back office, and the queued FECHAR entry carries the
        // closure.
        FinalizarEncerramentoLocal(pedidoId, mesaId);

        Status = "✓ Conta encerrada";

        // Ordena a retaguarda a fechar o pedido e liberar a mesa. Se não der certo agora,
        // fica na fila para a sincronização — nunca trava o operador.
        var confirmada = await TentarEncerrarRetaguardaAsync(pedidoId);
        Status = confirmada
            ? (cupomJaEmitido ? "✓ Cupom emitido e mesa liberada" : "✓ Conta encerrada")
            : "✓ Conta encerrada — retaguarda será atualizada na sincronização";

        // Só interrompe o operador quando há aviso; no mais o Status da barra cobre.
        if (!string.IsNullOrWhiteSpace(avisoExtra))
            Mensagem?.Invoke(
                "Fechar conta",
                MesaApiErros.MensagemFecharContaLocal(cupomJaEmitido, confirmada, avisoExtra),
                false);

        return true;
    }

    /// <summary>
    /// Ordena o encerramento do pedido na retaguarda.
    /// Best-effort: envia a fila deste pedido e, se o fechamento ainda estiver pendente, fecha
    /// a comanda no servidor. Qualquer falha fica para a sincronização em background — o
    /// pagamento já entrou no caixa, então a conta nunca é reaberta por isso.
    /// </summary>
    private async Task<bool> TentarEncerrarRetaguardaAsync(int pedidoId)
    {
        // Nothing exists on the server for a non-positive id, so there is nothing to confirm.
        if (pedidoId <= 0) return true;

        try
        {
            // Só o pedidoId desta conta — nunca a fila inteira.
            await _api.ProcessarFilaMesasAsync(_db, pedidoId);

            // Confirma pela tabela de pendências de fechamento.
            if (!_db.MesasFilaPedidosComFecharContaPendente().Contains(pedidoId))
                return true;

            var (ok, _) = await _api.FecharComandaAsync(pedidoId);

            // The pending entry is cleared only on success. On failure it stays in the table and a
            // later sync retries it.
            if (ok)
                _db.MesasFilaRemoverFecharContaPedido(pedidoId);

            return ok;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Parciais desta comanda convertidos em formas de venda, para o PDF e o caixa.</summary>
    public List<PagamentoItem> PagamentosParciaisParaVenda()
    {
        if (_comandaAtiva == null) return new List<PagamentoItem>();

        return _db.BuscarPagamentosParciaisDaComanda(_comandaAtiva.Id)
                 .Where(p => p.Valor > 0)
                 .Select(p => new PagamentoItem(FormaVendaDoParcial(p), p.Valor))
                 .ToList();
    }

    /// <summary>Nome de venda de um parcial, a partir do código TPag.</summary>
    private static string FormaVendaDoParcial(PagamentoParcial p)
        => p.TipoPagamento switch
        {
            "03" => "Cartão de Crédito",
            "04" => "Cartão de Débito",
            "17" => "PIX",
            "06" => "Crediário",
            "15" => "Vale Refeição",
            _    => "Dinheiro"
        };

    /// <summary>
    /// Fecha a conta emitindo a venda no caixa (Venda + NFC-e), com o mesmo fluxo do
    /// Iniciar Venda: desconto/acréscimo, taxa de serviço, financeiro por forma de
    /// pagamento (parciais incluídos), troco e cupom.
    /// </summary>
    /// <param name="passouPelaFinalizacao">
    /// true = o caixa passou pela finalizaçăo; só nesse caso a venda é emitida.
    /// </param>
    /// <param name="valorDesconto">Desconto em reais — a mesma base do Iniciar Venda.</param>
    public async Task<bool> FinalizarComandaAsync(
        bool passouPelaFinalizacao,
        decimal valorDesconto,
        decimal acrescimo,
        decimal totalComDesconto,
        decimal troco,
        string formaPrincipal,
        List<PagamentoItem> pagamentos,
        bool taxaServicoAtiva = true,
        ConferenciaComanda? conferencia = null,
        TefRetornoResult? resultadoTef = null,
        List<(DateTime Vencimento, decimal Valor)>? parcelasCrediario = null,
        int? clienteId = null,
        string? cpfCnpj = null)
    {
        if (_comandaAtiva == null) return false;
        if (!AtualizarComandaAtivaDoBanco()) return false;
        // Compares the comanda as re-read from the database with the snapshot taken when payment
        // entry started. Any difference aborts before anything is recorded, so items or parcials
        // added meanwhile are never left uncharged. With TEF approved, the message tells the
        // operator how to reuse the authorization.
        if (conferencia is not null && !conferencia.Confere(_comandaAtiva))
        {
            RenderComanda();
            MontarCards();

            var tef = resultadoTef is { Sucesso: true };
            Mensagem?.Invoke(
                "Fechar conta",
                "A comanda mudou enquanto o pagamento era informado " +
                "(item lançado ou pagamento registrado pelo App Garçom ou em outra tela).\n\n" +
                (tef
                    ? AvisoVendaNaoGravada(resultadoTef!)
                    : "Nada foi cobrado. Confira os itens e feche a conta de novo."),
                true);
            return false;
        }

        var cupomEmitido = false;
        string? avisoExtra = null;

        if (passouPelaFinalizacao)
        {
            // If any service is missing, the conta is blocked instead of closing without a sale.
            // This keeps the rule that a finalization always records a venda.
            var resultado = _vendaService != null
                && _fiscalManager != null
                && _cupomNaoFiscalService != null
                && _caixaService != null
                ? await TentarEmitirCupomFiscalAsync(
                    valorDesconto, acrescimo, totalComDesconto, troco, formaPrincipal, pagamentos, taxaServicoAtiva, resultadoTef, parcelasCrediario, clienteId, cpfCnpj)
                : MesaApiErros.ResultadoCupomMesa.BloquearPagamento(
                    "A venda não foi registrada no caixa, por isso a conta continua aberta. " +
                    "Feche a conta de novo.");

            // Every failure to record the venda returns here with the comanda untouched. Nothing
            // is queued and nothing is removed.
            if (!resultado.FecharMesa)
            {
                // Cupom não saiu (caixa fechado, CPF recusado/cancelado, erro
                // fiscal, etc.) — a conta continua aberta para o operador resolver.
                RenderComanda();
                Status = "Conta não fechada — venda não registrada";
                if (!string.IsNullOrWhiteSpace(resultado.Aviso))
                    Mensagem?.Invoke("Fechar conta", resultado.Aviso, true);
                return false;
            }

            cupomEmitido = resultado.CupomEmitido;
            avisoExtra   = resultado.Aviso;
        }

        // O pagamento não espera pela rede: a mesa é fechada localmente e chega na
        // retaguarda pela fila de sincronização.
        return await FecharContaAsync(cupomEmitido, avisoExtra);
    }

    private async Task TentarSincronizarFilaBestEffortAsync()
    {
        Status = "Sincronizando fila...";
        var (ok, _) = await _api.ProcessarFilaMesasAsync(_db);
        if (ok) return;

        Status = "⚠ Retaguarda indisponível — continuando no PDV";
    }

    private void FinalizarEncerramentoLocal(int pedidoId, int? mesaId)
    {
        _db.LimparPagamentosParciaisComanda(pedidoId);
        _db.RemoverComandaLocal(pedidoId);
        if (mesaId.HasValue)
            _db.AtualizarOcupacaoMesa(mesaId.Value, false);

        _comandaAtiva = null;
        _comandas     = _db.BuscarComandasAbertas();
        MontarCards();
        LimparComanda();
    }

    /// <summary>
    /// Garante caixa aberto antes de emitir o cupom fiscal, igual ao Iniciar Venda.
    /// Sem caixa aberto oferece abrir agora; se o operador recusar, o cupom não é emitido.
    /// </summary>
    private bool GarantirCaixaAberto()
    {
        if (_caixaService == null) return false;

        if (Sessao.UsuarioID <= 0)
        {
            Mensagem?.Invoke("Caixa", "Não é possível verificar o caixa — usuário não identificado.", true);
            return false;
        }

        if (_caixaService.VerificarCaixaAberto(Sessao.UsuarioID))
            return true;

        var desejaAbrir = Confirmar?.Invoke(
            "Caixa fechado",
            "O caixa está FECHADO.\n\nPara emitir cupom fiscal é necessário abrir o caixa.",
            "Abrir caixa");
        if (desejaAbrir != true) return false;

        var dlg = new AbrirCaixaDialog();
        if (dlg.ShowDialog() != true) return false;

        return _caixaService.AbrirCaixa(Sessao.UsuarioID, dlg.ValorAbertura, dlg.Observacao);
    }

    private List<ItemVenda> MontarItensVenda(bool taxaServicoAtiva)
    {
        if (_comandaAtiva == null) return new();

        // A taxa de serviço só entra na venda se ela é aplicada.
        return ItensVendaComanda.Montar(
            _db,
            _comandaAtiva.Itens,
            taxaServicoAtiva ? _comandaAtiva.Taxa : 0m);
    }

    private void ImprimirCupomNaoFiscal(List<ItemVenda> itens, decimal total, List<PagamentoItem>? pagamentos, string formaPrincipal, decimal troco, string numeroCupom, decimal desconto, decimal acrescimo)
    {
        if (_cupomNaoFiscalService == null || itens.Count == 0) return;

        try
        {
            // Without a cupom number, a timestamp is used as the sale code.
            var numero = !string.IsNullOrEmpty(numeroCupom)
                ? numeroCupom
                : DateTime.Now.ToString("ddMMyyyyHHmmss");

            var dto = new CupomNaoFiscalDTO
            {
                CodigoVenda = numero,
                DataVenda = DateTime.Now,
                Subtotal = itens.Sum(iv => iv.Subtotal),
                Desconto = desconto,
                Acrescimo = acrescimo,
                Total = total,
                Troco = troco,
                ValorRecebido = troco > 0 ? total + troco : 0
            };

            foreach (var iv in itens)
            {
                dto.Itens.Add(new CupomNaoFiscalItemDTO
                {
                    ProdutoId = iv.Produto.Id,
                    ProdutoNome = iv.Produto.Nome ?? "",
                    Quantidade = iv.Quantidade,
                    ValorUnitario = decimal.TryParse(iv.Produto.ValorUnitario,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var preco) ? preco : 0,
                    Subtotal = iv.Subtotal
                });
            }

            // With no detailed payments, the whole total is printed as one line in the main form.
            if (pagamentos != null && pagamentos.Count > 0)
            {
                foreach (var p in pagamentos)
                {
                    dto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                    {
                        TipoPagamentoNome = p.FormaPagamento,
                        Valor = p.Valor
                    });
                }
            }
            else
            {
                dto.Pagamentos.Add(new CupomNaoFiscalPagamentoDTO
                {
                    TipoPagamentoNome = formaPrincipal ?? "Dinheiro",
                    Valor = total
                });
            }

            _cupomNaoFiscalService.Imprimir(dto);
        }
        catch (System.Exception ex)
        {
            Mensagem?.Invoke("Impressão", $"Erro ao imprimir cupom: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Cancela a comanda ativa. Uma comanda encerrada por fora (App Garçom, outra tela) não é
    /// alterada; comanda com pagamento parcial não pode ser cancelada.
    /// </summary>
    public async Task<bool> CancelarComandaAsync(AutorizacaoAuditoria? autorizacao = null)
    {
        if (_comandaAtiva == null) return false;
        if (!AtualizarComandaAtivaDoBanco()) return false;
        var pedidoId = _comandaAtiva.Id;
        var mesaId   = _comandaAtiva.MesaId;

        // Pagamento parcial já em caixa não pode ser anulado em silêncio: inverteria o fluxo de
        // caixa sem histórico formal. A mensagem aponta o fechamento com desconto, que é o
        // caminho que de fato zera o recebido depois de cobrar.
        var bloqueio = MotivoBloqueioCancelamento(_comandaAtiva);
        if (bloqueio is not null)
        {
            Mensagem?.Invoke("Cancelar comanda", bloqueio, true);
            return false;
        }

        // Audited before anything is removed, while item list, totals and TotalPago are still
        // readable.
        AuditoriaService.Registrar(
            "cancelar_comanda",
            $"{DescreverComanda(_comandaAtiva)} cancelada " +
            $"({_comandaAtiva.Itens.Count} {(_comandaAtiva.Itens.Count == 1 ? "item" : "itens")})",
            autorizacao?.Motivo,
            autorizacao?.Autorizacao,
            referencia: ReferenciaComanda(_comandaAtiva),
            quantidade: _comandaAtiva.Itens.Count,
            valor: _comandaAtiva.TotalLiquido,
            dados: new
            {
                PedidoId = pedidoId,
                _comandaAtiva.MesaNome,
                ClienteNome = _comandaAtiva.ClienteNome,
                Pago = _comandaAtiva.TotalPago,
                Itens = _comandaAtiva.Itens.Select(i => new
                {
                    i.ProdutoId,
                    i.ProdutoNome,
                    i.Quantidade,
                    Subtotal = i.SubTotal
                })
            });

        // A negative id was never on the server, so removing it locally is the whole cancellation.
        if (pedidoId > 0)
            _db.MesasFilaEnqueue(pedidoId, "CANCELAR_COMANDA", null, "{}");

        _db.LimparPagamentosParciaisComanda(pedidoId);

        _db.RemoverComandaLocal(pedidoId);
        if (mesaId.HasValue)
            _db.AtualizarOcupacaoMesa(mesaId.Value, false);

        _comandaAtiva = null;
        _comandas     = _db.BuscarComandasAbertas();
        MontarCards();
        LimparComanda();

        // Envia o cancelamento à retaguarda; se falhar, fica na fila.
        var confirmada = pedidoId <= 0;
        if (pedidoId > 0)
        {
            Status = "Cancelando comanda na retaguarda...";
            (confirmada, _) = await _api.ProcessarFilaMesasAsync(_db, pedidoId);
        }

        Status = confirmada ? "✓ Comanda cancelada" : "✓ Comanda cancelada no PDV — retaguarda pendente";
        Mensagem?.Invoke(
            "Cancelar",
            confirmada
                ? "Comanda cancelada com sucesso."
                : "Comanda cancelada no PDV.\n\nA retaguarda será atualizada automaticamente na próxima sincronização.",
            false);
        return true;
    }

    // ── Nome do cliente na comanda ────────────────────────────────────────────
    // Só o nome: identificação com CPF/CNPJ é no fechamento.
    public async Task<bool> AlterarClienteNomeAsync(string clienteNome)
    {
        if (_comandaAtiva == null) return false;
        var pedidoId = _comandaAtiva.Id;

        // Changed locally first. A negative id stays local until the queue sends the comanda
        // itself.
        if (!_db.AlterarClienteNomeComanda(pedidoId, clienteNome))
        {
            Mensagem?.Invoke("Erro", "Comanda não encontrada.", true);
            return false;
        }

        AtualizarCards();

        Status = "✓ Nome do cliente alterado";

        // A fila entrega a alteração à retaguarda.
        if (pedidoId > 0)
        {
            var (ok, _) = await _api.ProcessarFilaMesasAsync(_db, pedidoId);
            if (!ok)
                Status = "✓ Nome alterado no PDV — retaguarda pendente";
        }

        return true;
    }

    // ── Nova Comanda ──────────────────────────────────────────────────────────
    public Task<bool> AbrirNovaComandaAsync(Mesa mesa) => AbrirNovaComandaAsync(string.Empty, null, null, mesa);

    public async Task<bool> AbrirNovaComandaAsync(string numeroCartao, string? clienteNome, string? clienteFone = null, Mesa? mesa = null)
    {
        try
        {
            Status = "Abrindo comanda...";

            // O número do cartão só vale para comanda sem mesa; comanda de mesa ignora.
            int? cartao = mesa is null ? NumeracaoComanda.Numero(numeroCartao) : null;

            var aberto = _db.AbrirComandaLocal(cartao, mesa, clienteNome, clienteFone, _taxaPercentual, _taxaAtiva);

            if (aberto.Erro is not null)
            {
                Mensagem?.Invoke("Abrir comanda", aberto.Erro, true);
                return false;
            }

            // Opening a number that is already open selects the existing comanda instead of
            // creating a duplicate.
            if (aberto.ExistenteId is { } existente_id)
            {
                _comandas = _db.BuscarComandasAbertas();
                var existente = _db.BuscarComandaPorId(existente_id);
                if (existente == null) return false;

                // Sem mesa informada, a aba segue a comanda já existente.
                if (mesa == null)
                {
                    var mid = existente.MesaId;
                    // Switches to the tab where the existing comanda is listed: mesas only if its
                    // mesa still exists.
                    AbaMesas = mid != null && _mesas.Any(m => m.Id == mid);
                }
                ExibirComanda(existente);
                MontarCards();
                Status = $"{ComandaTitulo} já estava aberta";
                return true;
            }

            _comandas = _db.BuscarComandasAbertas();
            _comandaAtiva = aberto.Nova;
            if (mesa == null) AbaMesas = false;
            RenderComanda();
            MontarCards();

            // Sent right away. When offline, the comanda stays local with its temporary id until
            // F5.
            var (ok, _) = await _api.ProcessarFilaMesasAsync(_db, aberto.Nova.Id);
            AtualizarCards();

            Status = ok
                ? "✓ Comanda aberta"
                : "⚠ Comanda aberta no modo offline — será sincronizada no F5";
            return true;
        }
        catch (Exception ex) { Mensagem?.Invoke("Erro", "Erro ao abrir comanda: " + ex.Message, true); return false; }
    }

    // ── Transferir Mesa ───────────────────────────────────────────────────────
    public async Task TransferirAsync(Mesa destino, bool moverComandaInteira, List<int> itemIds)
    {
        try
        {
            await TransferirInternoAsync(destino, moverComandaInteira, itemIds);
        }
        catch (Exception ex)
        {
            Logger.Error("Transferência de mesa/itens", ex, nameof(MesasViewModel));
            Status = "Falha na transferência";
            Mensagem?.Invoke(
                "Erro",
                $"Erro ao transferir: {ex.Message}\n\nUse F5 Sincronizar e confira as mesas antes de tentar de novo.",
                true);
        }
    }

    private async Task TransferirInternoAsync(Mesa destino, bool moverComandaInteira, List<int> itemIds)
    {
        if (_comandaAtiva == null) return;
        if (!AtualizarComandaAtivaDoBanco()) return;

        Status = "Transferindo...";
        // Operação de pedido inteiro não roda com itens pendentes na fila.
        if (!await GarantirFilaVaziaAsync("Transferir", new[] { _comandaAtiva.Id })) return;

        var idComandaAnt = _comandaAtiva.Id;
        itemIds = itemIds.Select(_db.ResolverIdItemComanda).Distinct().ToList();

        // Dados da origem antes da mudança, para a auditoria.
        var origemAuditoria  = _comandaAtiva;
        var mesaOrigem       = string.IsNullOrWhiteSpace(origemAuditoria.MesaNome)
                                ? "sem mesa" : origemAuditoria.MesaNome;
        // Captured before any change, because after SincronizarAsync the origin may be gone or
        // lose these items.
        var itensMovidos     = _comandaAtiva.Itens.Where(i => itemIds.Contains(i.Id)).ToList();

        // false quando o servidor aceitou a mudança mas a base local não foi atualizada.
        var baseLocalAtualizada = true;

        if (moverComandaInteira)
        {
            var (ok, erro) = await _api.TransferirComandaAsync(_comandaAtiva.Id, destino.Id);
            if (!ok)
            {
                Logger.Error($"Transferir comanda recusado (pedido {_comandaAtiva.Id} → mesa {destino.Id}): {erro}", nameof(MesasViewModel));
                Mensagem?.Invoke("Erro", "Erro ao transferir: " + erro, true);
                return;
            }
            var local = _db.BuscarComandaPorId(_comandaAtiva.Id) ?? _comandaAtiva;
            local.MesaId   = destino.Id;
            local.MesaNome = destino.Nome;
            _db.SalvarComanda(local);
        }
        else
        {
            // The server cannot move items it has never received.
            if (itemIds.Any(id => id < 0))
            {
                Mensagem?.Invoke("Sincronização",
                    "Há itens ainda não enviados ao servidor (sincronize com F5 antes de mover itens).", true);
                return;
            }
            var destinoIds = _db.BuscarComandasAbertas()
                .Where(c => c.MesaId == destino.Id)
                .Select(c => c.Id)
                .ToList();
            if (destinoIds.Count == 0)
            {
                Mensagem?.Invoke("Transferência",
                    destino.Nome + " não tem comanda aberta.\n\n" +
                    "Itens só podem ir para uma mesa aberta. Para levar a comanda toda para uma mesa livre, use \"Mover comanda inteira\".",
                    true);
                return;
            }
            // The destination's own queue is flushed first. If a comanda there still has a
            // temporary id afterwards, the transfer is refused.
            await _api.ProcessarFilaMesasAsync(_db, apenasPedidoIds: destinoIds);
            if (_db.BuscarComandasAbertas().Any(c => c.MesaId == destino.Id && c.Id < 0))
            {
                Mensagem?.Invoke("Sincronização",
                    "A comanda de " + destino.Nome + " ainda não foi sincronizada com o servidor.\n\n" +
                    "Use F5 Sincronizar e tente novamente.",
                    true);
                return;
            }

            var origem = _db.BuscarComandaPorId(_comandaAtiva.Id) ?? _comandaAtiva;
            var (ok, erro) = await _api.TransferirItensAsync(origem.Id, destino.Id, itemIds);
            if (!ok)
            {
                Logger.Error($"Transferir itens recusado (pedido {origem.Id} → mesa {destino.Id}): {erro}", nameof(MesasViewModel));
                Mensagem?.Invoke("Erro", "Erro ao transferir itens: " + erro, true);
                return;
            }

            // The server has already moved the items at this point, so a failure here only affects
            // the screen. It is reported, not rolled back.
            baseLocalAtualizada = await AplicarTransferenciaItensLocalAsync(origem, destino);

        }

        if (moverComandaInteira)
            AuditoriaService.Registrar(
                "transferir_mesa",
                $"Comanda {origemAuditoria.Comanda_Numero} transferida de {mesaOrigem} para {destino.Nome}",
                referencia: ReferenciaComanda(origemAuditoria),
                quantidade: origemAuditoria.Itens.Count,
                valor: origemAuditoria.TotalLiquido,
                dados: new { PedidoId = idComandaAnt, MesaOrigem = mesaOrigem, MesaDestino = destino.Nome, MesaDestinoId = destino.Id });
        else
            AuditoriaService.Registrar(
                "transferir_itens",
                $"{itemIds.Count} {(itemIds.Count == 1 ? "item transferido" : "itens transferidos")} " +
                $"de {DescreverComanda(origemAuditoria)} para {destino.Nome}",
                referencia: ReferenciaComanda(origemAuditoria),
                quantidade: itemIds.Count,
                valor: itensMovidos.Sum(i => i.SubTotal),
                dados: new { PedidoId = idComandaAnt, MesaOrigem = mesaOrigem, MesaDestino = destino.Nome, MesaDestinoId = destino.Id, Itens = itensMovidos.Select(i => new { i.ProdutoId, i.ProdutoNome, i.Quantidade, Subtotal = i.SubTotal }) });

        await SincronizarAsync();
        // Depois de recarregar, a comanda ativa volta a ser a original ou, se ela sumiu,
        // a maior comanda da mesa de destino.
        var mantida = _comandas.FirstOrDefault(c => c.Id == idComandaAnt);
        if (mantida is not null)
        {
            _comandaAtiva = _db.BuscarComandaPorId(mantida.Id) ?? mantida;
        }
        else
        {
            _comandaAtiva = _comandas
                .Where(c => c.MesaId == destino.Id && c.EmAtendimento == 1)
                .OrderByDescending(c => c.TotalLiquido)
                .FirstOrDefault();
        }

        RenderComanda();
        Status = "✓ Transferido para " + destino.Nome;
        if (baseLocalAtualizada)
            Mensagem?.Invoke("Sucesso", "Transferência realizada para " + destino.Nome + ".", false);
        else
            Mensagem?.Invoke(
                "Transferência",
                $"Itens transferidos para {destino.Nome} na retaguarda, mas não foi possível atualizar a tela."
                    + "\n\nVerifique a conexão e confira as mesas antes de lançar novos itens.",
                true);
    }

    /// <summary>
    /// Atualiza a origem e o destino de uma transferência pela base que o backend acabou de devolver —
    /// os itens já mudaram de comanda no servidor.
    /// </summary>
    /// <returns><c>false</c> quando algum detalhe do servidor não chega (falta de rede) ou nenhuma
    /// comanda de destino foi atualizada. A origem que não existe mais no servidor é removida da
    /// base local, senão vira comanda sem item a cada F5.</returns>
    private async Task<bool> AplicarTransferenciaItensLocalAsync(Comanda origem, Mesa destino)
    {
        var lado = await _api.BuscarComandasAsync();
        if (lado is null) return false;

        var idsAbertos   = lado.Value.Abertas.Select(a => a.Id).ToHashSet();
        var itensOrigem  = origem.Itens.ToList();
        var completo     = true;

        // An origin no longer open on the server is deleted locally. Otherwise it would come back
        // as an empty comanda on every F5.
        if (!idsAbertos.Contains(origem.Id))
        {
            // A origem não é mais listada como aberta no servidor.
            _db.RemoverComandaLocal(origem.Id);
        }
        else
        {
            var origemDetalhe = await _api.BuscarDetalheComandaAsync(origem.Id);
            if (origemDetalhe is null) completo = false;
            else if (origemDetalhe.EmAtendimento == 0 && origemDetalhe.Itens.Count == 0)
                // Sem itens e encerrada no servidor: não há o que manter na base local.
                _db.RemoverComandaLocal(origem.Id);
            else _db.SalvarComanda(ComItensDoServidor(origem, origemDetalhe));
        }

        // O destino é procurado entre as comandas locais da mesa e as comandas abertas
        // no servidor que ainda não existem localmente.
        var locais         = _db.BuscarComandasAbertas();
        var idsLocais      = locais.Select(c => c.Id).ToHashSet();

        // Comandas com fechamento de conta pendente no PDV não voltam para a tela.
        var fechandoNoPdv  = _db.MesasFilaPedidosComFecharContaPendente();

        var jaNoDestino = locais
            .Where(c => c.MesaId == destino.Id && c.Id > 0)
            .Select(c => c.Id)
            .ToList();
        var idsNovos = idsAbertos
            .Where(id => id > 0 && id != origem.Id && !idsLocais.Contains(id))
            .Where(id => !fechandoNoPdv.Contains(id));

        var achouDestino = false;

        foreach (var id in jaNoDestino.Concat(idsNovos).Distinct())
        {
            var detalhe = await _api.BuscarDetalheComandaAsync(id);
            if (detalhe is null) { completo = false; continue; }

            // Só interessam as comandas da mesa de destino.
            if (detalhe.MesaId != destino.Id && (detalhe.MesaId is not null || !jaNoDestino.Contains(id)))
                continue;

            var local = locais.FirstOrDefault(c => c.Id == id) ?? new Comanda
            {
                Id            = id,
                Status        = 1,
                EmAtendimento = 1,
                PercentualTaxa = origem.PercentualTaxa > 0 ? origem.PercentualTaxa : _taxaPercentual,
                TaxaAtiva      = origem.TaxaAtiva,
                AbertoEm       = DateTime.UtcNow.ToString("o")
            };
            local.MesaId   = destino.Id;
            local.MesaNome = destino.Nome;
            if (string.IsNullOrWhiteSpace(local.Comanda_Numero))
                local.Comanda_Numero = detalhe.Comanda_Numero;

            var atualizada = ComItensDoServidor(local, detalhe);
            CopiarEstadoProducao(atualizada, itensOrigem);
            _db.SalvarComanda(atualizada);
            achouDestino = true;
        }

        // True only if every detail call succeeded and at least one destination comanda was
        // written.
        return completo && achouDestino;
    }

    /// <summary>
    /// Aplica localmente a junção: taxa informada, subtotal e, se o servidor devolver a comanda
    /// principal completa, os itens dele.
    /// </summary>
    private async Task AplicarJuncaoLocalAsync(int principalId, decimal percentualTaxa, List<ComandaItem> itensAntes)
    {
        var principal = _db.BuscarComandaPorId(principalId);
        if (principal == null) return;

        if (percentualTaxa > 0)
            principal.PercentualTaxa = percentualTaxa;
        // A rate of 0 turns the tax off for the joined comanda.
        principal.TaxaAtiva = percentualTaxa > 0m;

        principal.Total = principal.Itens.Sum(i => i.SubTotal);

        var detalhe = await _api.BuscarDetalheComandaAsync(principalId);
        // The server's items replace the local list only when the server returns at least as many.
        // A shorter list suggests it has not caught up yet, so local items and the recalculated
        // tax are kept.
        if (detalhe != null && detalhe.Itens.Count >= principal.Itens.Count)
        {
            ComItensDoServidor(principal, detalhe);
            CopiarEstadoProducao(principal, itensAntes);
        }
        else
        {
            var pct = principal.PercentualTaxa > 0 ? principal.PercentualTaxa : _taxaPercentual;
            principal.PercentualTaxa = pct;
            principal.Taxa = CalcularTaxaServico(principal.Subtotal, pct);
            principal.UpdatedAt = DateTime.UtcNow.ToString("o");
        }

        _db.SalvarComanda(principal);
    }

    /// <summary>Itens que o servidor devolveu viram a base da comanda; o subtotal cai junto.</summary>
    private Comanda ComItensDoServidor(Comanda local, Comanda servidor)
    {
        // Must run before the replacement, while local.Itens still holds the production flags and
        // the pending negative-id items.
        MesclarEstadoProducaoLocal(servidor, local);
        foreach (var item in servidor.Itens)
            item.ComandaId = local.Id;
        local.Itens  = servidor.Itens;
        local.Total  = servidor.Total;
        var pct = local.PercentualTaxa > 0 ? local.PercentualTaxa : _taxaPercentual;
        local.PercentualTaxa = pct;
        local.Taxa = CalcularTaxaServico(local.Subtotal, pct);
        local.UpdatedAt = DateTime.UtcNow.ToString("o");
        return local;
    }

    /// <summary>
    /// Mantém marcado como enviado à cozinha o item que já estava enviado na origem,
    /// com o estado de produção dele.
    /// </summary>
    private static void CopiarEstadoProducao(Comanda destino, List<ComandaItem> itensOrigem)
    {
        foreach (var item in destino.Itens)
        {
            var ant = itensOrigem.FirstOrDefault(i => i.Id == item.Id);
            if (ant == null || !ant.EnviadoCozinha) continue;

            item.EnviadoCozinha = true;
            if (!string.IsNullOrWhiteSpace(ant.Estado)) item.Estado = ant.Estado;
        }
    }

    // ── Juntar Mesas ──────────────────────────────────────────────────────────
    public async Task JuntarAsync(List<int> comandaIds, decimal percentualTaxa)
    {
        if (_comandaAtiva == null) return;
        if (!AtualizarComandaAtivaDoBanco()) return;
        // Resolved again after the queue flush, because flushing can replace temporary ids with
        // server ids.
        comandaIds = comandaIds.Select(_db.ResolverIdComanda).Distinct().ToList();
        try
        {
            if (!await GarantirFilaVaziaAsync("Juntar mesas", comandaIds)) return;
            comandaIds = comandaIds.Select(_db.ResolverIdComanda).Distinct().ToList();

            // The first id is the principal comanda that the others merge into.
            var principalId = comandaIds[0];

            Status = "Juntando mesas...";

            var (ok, conjunta, erro) = await _api.JuntarComandasAsync(comandaIds, percentualTaxa);
            if (!ok)
            {
                Mensagem?.Invoke("Erro", "Erro ao juntar: " + erro, true);
                return;
            }

            // Salvar comanda conjunta localmente como snapshot
            _db.SalvarComandaConjunta(conjunta);

            // Read before JuntarComandasLocal removes the secondary comandas, so the audit and the
            // production state still see them.
            var comandasOrigem = comandaIds
                .Select(id => _db.BuscarComandaPorId(id))
                .Where(c => c != null)
                .Cast<Comanda>()
                .ToList();

            var itensOrigem = comandasOrigem.SelectMany(c => c.Itens).ToList();
            AuditoriaService.Registrar(
                "juntar_mesas",
                "Mesas juntadas: " + string.Join(", ", comandasOrigem.Select(DescreverComanda)),
                referencia: "Conjunta #" + conjunta.Numero,
                quantidade: comandasOrigem.Count,
                valor: conjunta.TotalGeral,
                dados: new
                {
                    PedidoPrincipalId = principalId,
                    Comandas = comandasOrigem.Select(c => new { c.Id, c.Comanda_Numero, c.MesaNome, c.TotalLiquido }),
                    PercentualTaxa = percentualTaxa
                });

            _db.JuntarComandasLocal(principalId, comandaIds.Skip(1));
            await AplicarJuncaoLocalAsync(principalId, percentualTaxa, itensOrigem);

            // Recarrega do backend (fonte de verdade)
            await SincronizarAsync();
            _comandaAtiva = _db.BuscarComandaPorId(principalId) ?? _comandaAtiva;
            RenderComanda();

            var msg = $"Comanda conjunta #{conjunta.Numero} criada!\n\n";
            foreach (var s in conjunta.SubtotaisMesas)
                msg += $"  {s.MesaNome}: R$ {s.Total.ToString("N2", Br)}\n";
            msg += $"\nTotal geral: R$ {conjunta.TotalGeral.ToString("N2", Br)}";

            if (conjunta.Taxa > 0)
                msg += $"\nCom taxa ({percentualTaxa}%): R$ {conjunta.TotalComTaxa.ToString("N2", Br)}";

            Mensagem?.Invoke("Mesas Juntadas", msg, false);
            Status = "✓ Mesas juntadas";
        }
        catch (Exception ex) { Mensagem?.Invoke("Erro", "Erro ao juntar mesas: " + ex.Message, true); }
    }

    // Operações de pedido inteiro (mover, juntar) só funcionam com o pedido já existindo na
    // retaguarda: um id negativo (comanda aberta offline) não existe lá. Envia o que ainda está
    // na fila antes do ato e, se a comanda continuar sem registro, avisa com mensagem clara.
    private async Task<bool> GarantirFilaVaziaAsync(string operacao, IReadOnlyCollection<int> comandaIds)
    {
        var ids = comandaIds.ToList();

        var (enviou, erroSync) = await _api.ProcessarFilaMesasAsync(_db, apenasPedidoIds: ids);

        // A comanda ativa ainda com id temporário: procura a cópia já registrada no servidor.
        if (enviou && _comandaAtiva != null && _comandaAtiva.Id < 0 && ids.Contains(_comandaAtiva.Id))
        {
            var ativa = _comandaAtiva;
            // The queue may have saved the server copy under a new id. It is matched by card
            // number and mesa.
            var espelho = _db.BuscarComandasAbertas().FirstOrDefault(c =>
                c.Id > 0 && c.Comanda_Numero == ativa.Comanda_Numero && c.MesaId == ativa.MesaId);
            if (espelho != null)
            {
                ids[ids.IndexOf(ativa.Id)] = espelho.Id;
                _comandaAtiva = espelho;
                (enviou, erroSync) = await _api.ProcessarFilaMesasAsync(_db, espelho.Id);
            }
        }

        // Succeeds only if the flush went through and every comanda now has a server id.
        if (enviou
            && ids.Select(_db.ResolverIdComanda).All(id => id > 0))
            return true;

        var motivo = enviou
            ? "A comanda ainda não foi registrada na retaguarda."
            : erroSync ?? "Sem comunicação com a retaguarda.";

        Mensagem?.Invoke(
            "Sincronização",
            $"{operacao}: a comanda ainda não foi sincronizada com o servidor.\n\n" +
            $"{motivo}\n\n" +
            "Use F5 Sincronizar e tente novamente.",
            true);
        return false;
    }

    /// <summary>
    /// Leva para os itens do servidor o estado de produção conhecido localmente e acrescenta
    /// os itens locais ainda não confirmados (id negativo) que o servidor não devolveu.
    /// </summary>
    private static void MesclarEstadoProducaoLocal(Comanda servidor, Comanda local)
    {
        foreach (var item in servidor.Itens)
        {
            var havido = local.Itens.FirstOrDefault(i => i.Id == item.Id);
            if (havido is null) continue;

            item.EnviadoCozinha = havido.EnviadoCozinha;
            if (havido.EnviadoCozinha && !string.IsNullOrWhiteSpace(havido.Estado))
                item.Estado = havido.Estado;
        }

        // Itens pendentes que o servidor ainda não conhece não podem sumir da comanda.
        foreach (var item in local.Itens.Where(i => i.Id < 0
            && servidor.Itens.All(x => x.Id != i.Id)))
            servidor.Itens.Add(item);
    }

    private static string DescreverComanda(Comanda c)
        => string.IsNullOrWhiteSpace(c.MesaNome)
            ? $"Comanda {c.Comanda_Numero}"
            : $"Comanda {c.Comanda_Numero} ({c.MesaNome})";

    private static string ReferenciaComanda(Comanda c)
        => "Comanda " + c.Comanda_Numero;

    /// <summary>
    /// Classifica falha de transporte (aparelho offline) versus resposta do servidor.
    /// </summary>
    private static bool ErroPareceConexao(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro)) return false;

        var e = erro.ToLowerInvariant();
        // Matched as substrings on the lowercased message, covering both Portuguese and English
        // system texts.
        return e.Contains("nenhuma conexão")
            || e.Contains("actively refused")
            || e.Contains("conexão recusou")
            || e.Contains("connection refused")
            || e.Contains("host desconhecido")
            || e.Contains("name or service not known")
            || e.Contains("timeout")
            || e.Contains("timed out")
            || e.Contains("forcibly closed")
            || e.Contains("no such host")
            || e.Contains("network is unreachable");
    }

    /// <summary>
    /// Adapter that feeds the venda service's progress texts into both the screen's Status bar and
    /// the NFC-e progress dialog.
    /// </summary>
    private sealed class StatusUpdater : IStatusUpdater
    {
        private readonly MesasViewModel _vm;
        private readonly ProgressoNFCeDialog _dialog;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public StatusUpdater(MesasViewModel vm, ProgressoNFCeDialog dialog)
        {
            _vm = vm;
            _dialog = dialog;
            // Captured in the constructor, which runs on the UI thread inside
            // TentarEmitirCupomFiscalAsync. That makes this the UI dispatcher.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        public void AtualizarTexto(string texto) => Postar(texto);
        /// <summary>
        /// The colour argument is ignored. Only the text reaches Status and the dialog.
        /// </summary>
        public void AtualizarTexto(string texto, string cor) => Postar(texto);
        public void ProcessarEventosUI() { }

        /// <summary>
        /// FinalizarVendaAsync may report progress from a worker thread. Status and the dialog are
        /// WPF-bound, so the call is marshalled to the dispatcher that created this object. Invoke
        /// blocks the worker until the UI has been updated.
        /// </summary>
        private void Postar(string texto)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Invoke(() => Postar(texto));
                return;
            }
            _vm.Status = texto;
            _dialog.Atualizar(texto);
        }
    }

    /// <summary>
    /// Finaliza a venda da comanda no caixa: itens, parciais na forma de venda e cupom fiscal
    /// ou não fiscal, como no Iniciar Venda.
    /// </summary>
    /// <returns>
    /// A conta fecha quando a venda está registrada. Caixa fechado, venda não gravada ou tipo de
    /// venda não escolhido (sem TEF aprovado) mantêm a comanda aberta.
    /// </returns>
    private async Task<MesaApiErros.ResultadoCupomMesa> TentarEmitirCupomFiscalAsync(
        decimal valorDesconto,
        decimal acrescimo,
        decimal totalComDesconto,
        decimal troco,
        string formaPrincipal,
        List<PagamentoItem> pagamentos,
        bool taxaServicoAtiva,
        TefRetornoResult? resultadoTef,
        List<(DateTime Vencimento, decimal Valor)>? parcelasCrediario,
        int? clienteId,
        string? cpfCnpj)
    {
        // Com o cartão já aprovado no TEF a venda não pode ser descartada.
        var aprovacaoTef = resultadoTef is { Sucesso: true };

        // Checked first so that no dialog opens and nothing is built while the caixa is closed.
        // The conta stays open.
        if (!GarantirCaixaAberto())
            return MesaApiErros.ResultadoCupomMesa.BloquearPagamento(
                "O caixa está fechado. A conta continua aberta: abra o caixa e feche a conta de " +
                "novo para o pagamento entrar no caixa.");

        var itensVenda = MontarItensVenda(taxaServicoAtiva);
        // With no item lines, the sale would have nothing to record, so the conta stays open.
        if (itensVenda.Count == 0)
            return MesaApiErros.ResultadoCupomMesa.BloquearPagamento(
                "A venda não foi registrada no caixa, por isso a conta continua aberta. " +
                "Feche a conta de novo.");

        // Rateio da diferença do arredondamento — mesma regra do Iniciar Venda.
        var acrescimoTotalCupom = VendaFinalizacaoHelper.CalcularAcrescimoAplicado(acrescimo,
            taxaServicoAtiva && _comandaAtiva != null ? _comandaAtiva.Taxa : 0m,
            taxaServicoAtiva && _comandaAtiva != null);
        var descontoCupom = valorDesconto;
        // The gap between the total the cashier confirmed and the cupom's own sum (items -
        // discount + acréscimo) goes to one side only. A positive gap raises the acréscimo and a
        // negative gap raises the discount. Example: items 100.00, discount 10.00, no acréscimo,
        // confirmed total 90.01 gives a gap of +0.01, so the acréscimo becomes 0.01.
        var diferencaCupom = Math.Round(totalComDesconto - (itensVenda.Sum(i => i.Subtotal) - descontoCupom + acrescimoTotalCupom), 2);
        if (diferencaCupom > 0)
            acrescimoTotalCupom += diferencaCupom;
        else if (diferencaCupom < 0)
            descontoCupom -= diferencaCupom;

        // CPF vem do chamador ou é informado aqui mesmo.
        var cpfId = cpfCnpj;
        // A CPF/CNPJ passed in by the caller skips the dialog. If the operator closes the dialog,
        // the sale goes ahead without identification. clienteId keeps any value it already had.
        if (string.IsNullOrWhiteSpace(cpfId))
        {
            var idCons = new IdentificarConsumidorDialog(_db);
            if (JanelaPai != null) idCons.Owner = JanelaPai;
            if (idCons.ShowDialog() == true)
            {
                cpfId = idCons.CpfCnpj;
                clienteId ??= idCons.ClienteId;
            }
        }

        var tipoVenda = new EscolhaTipoVendaDialog(aprovacaoTef);
        if (JanelaPai != null) tipoVenda.Owner = JanelaPai;
        bool emitirNfce;
        // With TEF already approved, cancelling this dialog cannot block the sale, because the
        // card was charged. The sale is forced to NFC-e. Without TEF, cancelling returns with no
        // aviso and the conta stays open.
        if (tipoVenda.ShowDialog() == true)
            emitirNfce = tipoVenda.EmitirNFCe;
        else if (aprovacaoTef)
        {
            Mensagem?.Invoke("Aviso", "O pagamento no cartão já foi aprovado. A venda será registrada com NFC-e.", false);
            emitirNfce = true;
        }
        else
            return MesaApiErros.ResultadoCupomMesa.BloquearPagamento(null);

        var dialog = new ProgressoNFCeDialog();
        if (JanelaPai != null) dialog.Owner = JanelaPai;
        var statusUpdater = new StatusUpdater(this, dialog);
        // Diálogos fiscais desta venda abrem sobre a janela desta tela.
        using var fiscalUi = JanelaPai != null
            ? FiscalUiBridge.BeginScope(JanelaPai, dialog) : null;
        // Set only after FinalizarVendaAsync reports success. The catch below uses it to decide
        // between releasing the mesa and keeping the conta open.
        var vendaGravada = false;

        try
        {
            Status = "Finalizando cupom...";
            dialog.Show();

            var (sucesso, numeroCupom, nfceAutorizada) = await _vendaService!.FinalizarVendaAsync(
                itensVenda,
                formaPrincipal,
                statusUpdater,
                emitirNfce,
                resultadoTef,
                pagamentos,
                cpfId,
                troco,
                descontoCupom,
                acrescimoTotalCupom,
                (parcelasCrediario != null && parcelasCrediario.Count > 0) ? parcelasCrediario : null,
                clienteId);

            dialog.Close();

            if (!sucesso)
                return MesaApiErros.ResultadoCupomMesa.BloquearPagamento(
                    AvisoVendaNaoGravada(resultadoTef));

            vendaGravada = true;

            // Auditoria de desconto/acréscimo, como no Iniciar Venda.
            if (descontoCupom > 0m || acrescimoTotalCupom > 0m)
                AuditoriaService.RegistrarDescontoAcrescimo(
                    descontoCupom, acrescimoTotalCupom,
                    totalComDesconto + descontoCupom - acrescimoTotalCupom,
                    numeroCupom,
                    _db.GetConfigGeral()?.SenhaManipulaValor,
                    _comandaAtiva != null ? "Mesas · " + DescreverComanda(_comandaAtiva) : "Mesas");

            // Venda já gravada: nunca vale o motivo "venda não registrada".
            var avisoExtra = emitirNfce && !nfceAutorizada
                ? "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível."
                : null;

            // A configuração fiscal decide se a impressão é confirmada com o operador.
            var confirmarImpressao = FiscalSettings.DeveConfirmarImpressaoNfce(nfceAutorizada);

            // When confirmation is off, printing always runs. When confirmation is on and no
            // handler is attached to Confirmar, nothing is printed.
            bool deveImprimir = !confirmarImpressao
                || (Confirmar?.Invoke("Impressão", "Deseja imprimir o cupom?", "Imprimir") ?? false);

            if (deveImprimir)
            {
                var dialogImpressao = new ProgressoNFCeDialog();
                if (JanelaPai != null) dialogImpressao.Owner = JanelaPai;

                if (nfceAutorizada)
                {
                    dialogImpressao.Atualizar("Imprimindo NFC-e...");
                    dialogImpressao.Show();
                    try
                    {
                        // Imprime fora da thread da interface para não congelar o diálogo.
                        await Task.Run(() => _fiscalManager.ImprimirUltimaNfcePreparada());
                    }
                    catch (Exception ex)
                    {
                        Mensagem?.Invoke("Impressão", $"Erro ao imprimir cupom fiscal: {ex.Message}", true);
                    }
                    dialogImpressao.Close();
                }
                else
                {
                    dialogImpressao.Atualizar("Imprimindo cupom não fiscal...");
                    dialogImpressao.Show();
                    // The non-fiscal cupom is used whenever the NFC-e was not authorized,
                    // including a sale chosen without NFC-e. Its own errors are reported inside
                    // ImprimirCupomNaoFiscal, so they do not reach the outer catch.
                    await Task.Run(() => ImprimirCupomNaoFiscal(
                        itensVenda, totalComDesconto, pagamentos, formaPrincipal, troco, numeroCupom, descontoCupom, acrescimoTotalCupom));
                    dialogImpressao.Close();
                }
            }

            // A venda está no caixa: a conta pode fechar.
            return MesaApiErros.ResultadoCupomMesa.LiberarMesa(cupomEmitido: true, aviso: avisoExtra);
        }
        catch (Exception ex)
        {
            dialog.Close();
            Logger.Error("Fechar conta da mesa", ex, nameof(MesasViewModel));
            // Venda já gravada: a conta não é reaberta, senão a venda seria duplicada.
            return vendaGravada
                ? MesaApiErros.ResultadoCupomMesa.LiberarMesa(cupomEmitido: true, aviso: ex.Message)
                : MesaApiErros.ResultadoCupomMesa.BloquearPagamento(
                    AvisoVendaNaoGravada(resultadoTef) + "\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Mensagem para venda que não foi gravada. Com o cartão já aprovado no TEF, orienta o
    /// operador a informar o valor no próximo fechamento sem passar de novo no Pinpad.
    /// </summary>
    private static string AvisoVendaNaoGravada(TefRetornoResult? resultadoTef)
    {
        const string padrao = "A venda não foi registrada no caixa, por isso a conta continua aberta. "
                              + "Feche a conta de novo.";

        if (resultadoTef is not { Sucesso: true })
            return padrao;

        return padrao + "\n\n"
             + $"O pagamento no cartão já foi aprovado (autorização {resultadoTef.CodigoAutorizacao}). "
             + "Ao fechar de novo, informe esse valor como "
             + "Crédito ou Débito, sem passar no Pinpad.";
    }

}
