using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Domain.Enums;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Wpf;

public partial class PedidosDeliveryViewModel : ObservableObject
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ApiClient _api;
    private readonly DatabaseHelper _db;
    private readonly PedidoDeliverySyncService _sync;
    private readonly PedidoDeliveryServico _fiscal;
    private bool _syncEmAndamento;
    private int _carregarLocalEmAndamento;
    private string? _ultimoSnapshotKanban;

    public ObservableCollection<PedidoDeliveryCard> Novos { get; } = new();
    public ObservableCollection<PedidoDeliveryCard> Aprovados { get; } = new();
    public ObservableCollection<PedidoDeliveryCard> Finalizados { get; } = new();
    public ObservableCollection<PedidoDeliveryCard> Cancelados { get; } = new();

    public string TotalNovos { get; private set; } = "R$ 0,00";
    public string TotalAprovados { get; private set; } = "R$ 0,00";
    public string TotalFinalizados { get; private set; } = "R$ 0,00";
    public string TotalCancelados { get; private set; } = "R$ 0,00";
    public string ValorEmAndamento { get; private set; } = "R$ 0,00";
    public string Faturado { get; private set; } = "R$ 0,00";
    public string TicketMedio { get; private set; } = "R$ 0,00";

    public PedidosDeliveryViewModel(
        DatabaseHelper? db = null,
        IVendaService? vendaService = null,
        ICaixaService? caixaService = null,
        ICupomNaoFiscalService? cupomNaoFiscalService = null,
        FiscalManager? fiscalManager = null)
    {
        _api = new ApiClient();
        // _db may be null when no database is supplied. Every public operation checks it and
        // returns early. _fiscal is only created when a database exists.
        _db = db!;
        _sync = new PedidoDeliverySyncService(_api);
        if (db != null)
        {
            _fiscal = new PedidoDeliveryServico(db, _api, _sync, vendaService, caixaService, cupomNaoFiscalService, fiscalManager);
        }
    }

    public Window? JanelaPai { get; set; }

    public event Action<string, string, bool>? Mensagem;

    private string _status = "Carregando...";
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    private string _tipoFiltro = "";
    public string TipoFiltro
    {
        get => _tipoFiltro;
        set => SetProperty(ref _tipoFiltro, value);
    }

    private string _busca = string.Empty;
    public string Busca
    {
        get => _busca;
        set
        {
            if (!SetProperty(ref _busca, value ?? string.Empty)) return;
            // Reapplies the last loaded snapshot with the new search text, without reading the
            // database. Nothing happens before the first load.
            if (_ultimosPedidos != null)
                AplicarSnapshotKanban(_ultimosPedidos, _ultimosPendentes, DateTime.Today.ToString("dd/MM/yyyy", Br), MontarAssinaturaKanban(_ultimosPedidos));
        }
    }

    private List<PedidoDeliveryResumoDto>? _ultimosPedidos;
    private int _ultimosPendentes;

    private int _contagemNovos;
    public int ContagemNovos { get => _contagemNovos; private set => SetProperty(ref _contagemNovos, value); }
    private int _contagemAprovados;
    public int ContagemAprovados { get => _contagemAprovados; private set => SetProperty(ref _contagemAprovados, value); }
    private int _contagemFinalizados;
    public int ContagemFinalizados { get => _contagemFinalizados; private set => SetProperty(ref _contagemFinalizados, value); }
    private int _contagemCancelados;
    public int ContagemCancelados { get => _contagemCancelados; private set => SetProperty(ref _contagemCancelados, value); }

    private int _naoLidos;
    public int NaoLidos
    {
        get => _naoLidos;
        private set
        {
            if (SetProperty(ref _naoLidos, value))
                OnPropertyChanged(nameof(TemNaoLidos));
        }
    }

    public bool TemNaoLidos => NaoLidos > 0;

    public int PedidosDia { get; private set; }
    public int EmAndamento { get; private set; }
    public int QtdFinalizados { get; private set; }
    public int QtdCancelados { get; private set; }

    private int _pendentesSync;
    public int PendentesSync
    {
        get => _pendentesSync;
        private set
        {
            if (SetProperty(ref _pendentesSync, value))
                NotificarSync();
        }
    }

    private bool _sincronizando;
    public bool Sincronizando
    {
        get => _sincronizando;
        private set
        {
            if (SetProperty(ref _sincronizando, value))
                NotificarSync();
        }
    }

    /// <summary>
    /// 2 means syncing, 1 means changes are pending, 0 means everything is synced. Syncing takes
    /// precedence over pending.
    /// </summary>
    public int SituacaoSync =>
        Sincronizando ? 2 : (PendentesSync > 0 ? 1 : 0);

    public string SyncTexto =>
        Sincronizando ? "Sincronizando..." :
        PendentesSync > 0 ? $"{PendentesSync} alteração(ões) aguardando envio" : "Tudo sincronizado";

    private void NotificarSync()
    {
        OnPropertyChanged(nameof(SituacaoSync));
        OnPropertyChanged(nameof(SyncTexto));
    }

    public void AtualizarTempos()
    {
        foreach (var c in Novos)
            c.AtualizarTempo();
        foreach (var c in Aprovados)
            c.AtualizarTempo();
    }
    /// <summary>Intervalo mínimo entre consultas HTTP (delivery WPF).</summary>
    public static readonly TimeSpan IntervaloSincronizacaoDelivery = TimeSpan.FromMinutes(5);
    /// <summary>Recarrega Kanban do banco local com frequência (sem HTTP).</summary>
    public static readonly TimeSpan IntervaloAtualizacaoLocalDelivery = TimeSpan.FromSeconds(60);
    private DateTime _ultimaSyncUtc = DateTime.MinValue;
    private readonly HashSet<int> _pedidosEmEdicao = new();
    public ApiClient Api => _api;
    public DatabaseHelper Db => _db;
    public bool TemFiscal => _fiscal != null;

    public bool TemPedidoEmEdicao => _pedidosEmEdicao.Count > 0;

    public async Task CarregarAsync(bool tentarSync = true, bool forcarSync = false)
    {
        if (_db == null)
        {
            Status = "Banco local indisponível";
            if (!TemPedidoEmEdicao)
                Mensagem?.Invoke("Erro", "Banco de dados local não disponível.", true);
            return;
        }

        await CarregarLocalAsync();

        if (!tentarSync)
            return;

        // Edição ativa: Kanban atualiza do SQLite, mas não sincroniza (evita travar o form)
        if (_pedidosEmEdicao.Count > 0 && !forcarSync)
            return;

        // Network sync is throttled to once every five minutes. _ultimaSyncUtc is only set after
        // the queue has been processed while connected. While offline, every load therefore tries
        // again.
        if (!forcarSync && DateTime.UtcNow - _ultimaSyncUtc < IntervaloSincronizacaoDelivery)
            return;

        // Fila em background: não bloqueia a tela
        _ = ExecutarSyncAsync(forcarSync);
    }

    private async Task CarregarLocalAsync()
    {
        if (_db == null)
            return;

        // Acts as a reentrancy guard. A call made while another local load is running returns at
        // once and is dropped, not queued. The finally block always resets the flag.
        if (Interlocked.Exchange(ref _carregarLocalEmAndamento, 1) == 1)
            return;

        try
        {
            var tipo = string.IsNullOrWhiteSpace(TipoFiltro) ? null : TipoFiltro;
            // The database reads run on the thread pool. Because of ConfigureAwait(false), the
            // code after this line is not on the UI thread. The snapshot must be applied through
            // the dispatcher, because it changes ObservableCollections bound to the view.
            var (pedidos, pendentes) = await Task.Run(() =>
            {
                var lista = _db.ListarPedidosDeliveryLocal(tipo, true);
                var fila = _db.DeliveryFilaContagem();
                return (lista, fila);
            }).ConfigureAwait(false);

            var rotuloDia = DateTime.Today.ToString("dd/MM/yyyy", Br);
            var assinatura = MontarAssinaturaKanban(pedidos);

            var dispatcher = Application.Current?.Dispatcher;
            // With no WPF application, for example when no Application exists, the snapshot is
            // applied directly on the current thread.
            if (dispatcher == null)
            {
                AplicarSnapshotKanban(pedidos, pendentes, rotuloDia, assinatura);
                return;
            }

            await dispatcher.InvokeAsync(() => AplicarSnapshotKanban(pedidos, pendentes, rotuloDia, assinatura), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    Status = "Erro ao carregar";
                    if (!TemPedidoEmEdicao)
                        Mensagem?.Invoke("Erro", ex.Message, true);
                }, DispatcherPriority.Background);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _carregarLocalEmAndamento, 0);
        }
    }

    private void AplicarSnapshotKanban(List<PedidoDeliveryResumoDto> pedidos, int pendentes, string rotuloDia, string assinatura)
    {
        if (_db == null)
            return;

        try
        {
            _ultimosPedidos = pedidos;
            _ultimosPendentes = pendentes;
            PendentesSync = pendentes;

            // busca — filtro client-side do Kanban
            var buscaTxt = _busca.Trim();
            var exibidos = buscaTxt.Length == 0
                ? pedidos
                : pedidos.Where(p => CorrespondeBusca(p, buscaTxt)).ToList();

            // The search text is appended to the data signature, so changing only the search still
            // fails the comparison below and rebuilds the columns.
            assinatura = assinatura + "§" + buscaTxt;

            // When the signature matches the last applied one, the columns, counts and totals are
            // left untouched. Only Status is refreshed.
            if (assinatura != _ultimoSnapshotKanban)
            {
                _ultimoSnapshotKanban = assinatura;
                AtualizarColuna(Novos, exibidos.Where(p => p.Estado == "novo"));
                AtualizarColuna(Aprovados, exibidos.Where(p => p.Estado == "aprovado"));
                AtualizarColuna(Finalizados, exibidos.Where(p => p.Estado == "finalizado"));
                AtualizarColuna(Cancelados, exibidos.Where(p => p.Estado == "cancelado"));

                ContagemNovos = Novos.Count;
                ContagemAprovados = Aprovados.Count;
                ContagemFinalizados = Finalizados.Count;
                ContagemCancelados = Cancelados.Count;
                // Counts unread orders across the whole list, not just the orders that match the
                // search, so the badge ignores the filter.
                NaoLidos = pedidos.Count(p => p.PedidoLido == 0);

                TotalNovos = Novos.Sum(c => c.Dto.ValorTotal).ToString("C", Br);
                TotalAprovados = Aprovados.Sum(c => c.Dto.ValorTotal).ToString("C", Br);
                TotalFinalizados = Finalizados.Sum(c => c.Dto.ValorTotal).ToString("C", Br);
                TotalCancelados = Cancelados.Sum(c => c.Dto.ValorTotal).ToString("C", Br);

                AtualizarIndicadores(pedidos);

                OnPropertyChanged(nameof(TotalNovos));
                OnPropertyChanged(nameof(TotalAprovados));
                OnPropertyChanged(nameof(TotalFinalizados));
                OnPropertyChanged(nameof(TotalCancelados));
            }

            Status = pendentes > 0
                ? $"{pedidos.Count} pedido(s) do expediente ({rotuloDia}) · {pendentes} pendente(s) de sync"
                : $"{pedidos.Count} pedido(s) do expediente ({rotuloDia})";
        }
        catch (Exception ex)
        {
            Status = "Erro ao carregar";
            if (!TemPedidoEmEdicao)
                Mensagem?.Invoke("Erro", ex.Message, true);
        }
    }

    private void AtualizarIndicadores(List<PedidoDeliveryResumoDto> pedidos)
    {
        var naoCancelados = pedidos.Where(p => p.Estado != "cancelado").ToList();
        var andamento = naoCancelados.Where(p => p.Estado is "novo" or "aprovado").ToList();
        var finalizados = naoCancelados.Where(p => p.Estado == "finalizado").ToList();

        PedidosDia = naoCancelados.Count;
        QtdCancelados = pedidos.Count - naoCancelados.Count;
        EmAndamento = andamento.Count;
        ValorEmAndamento = andamento.Sum(p => p.ValorTotal).ToString("C", Br);
        QtdFinalizados = finalizados.Count;
        Faturado = finalizados.Sum(p => p.ValorTotal).ToString("C", Br);
        // The average covers all orders that are not cancelled, including ones still in progress.
        // With no such orders it shows zero instead of throwing. For example, orders of 30 and 50
        // give R$ 40,00.
        TicketMedio = (naoCancelados.Count > 0 ? naoCancelados.Average(p => p.ValorTotal) : 0m)
            .ToString("C", Br);

        OnPropertyChanged(nameof(PedidosDia));
        OnPropertyChanged(nameof(QtdCancelados));
        OnPropertyChanged(nameof(EmAndamento));
        OnPropertyChanged(nameof(ValorEmAndamento));
        OnPropertyChanged(nameof(QtdFinalizados));
        OnPropertyChanged(nameof(Faturado));
        OnPropertyChanged(nameof(TicketMedio));
    }

    private static string MontarAssinaturaKanban(IEnumerable<PedidoDeliveryResumoDto> pedidos)
    {
        // Inclui totais/discriminadores para detectar mudança de conteúdo do cartão e não
        // apenas de estado (ex.: pedido editado com novo valor, desconto ou qtd. de itens).
        return string.Join("|", pedidos.Select(p => $"{p.Id}:{p.Estado}:{p.ValorTotal:F2}:{p.PedidoLido}:{p.QtdItens}:{p.Desconto:F2}"));
    }

    public void AgendarAtualizacaoKanban()
    {
        if (Application.Current?.Dispatcher != null)
            Application.Current.Dispatcher.InvokeAsync(() => CarregarLocalAsync(), DispatcherPriority.Background);
        else
            _ = CarregarLocalAsync();
    }

    /// <summary>
    /// Forces the next snapshot to rebuild the columns even when the signature is unchanged.
    /// </summary>
    public void InvalidarCacheKanban()
    {
        _ultimoSnapshotKanban = null;
    }

    /// <summary>
    /// Registers both the id given and its resolved local id. This means checks by either a
    /// temporary id or a server id see the order as being edited. The sync gate is only signalled
    /// for the first order entering edit.
    /// </summary>
    public void RegistrarPedidoEmEdicao(int pedidoId)
    {
        if (_pedidosEmEdicao.Count == 0)
            PedidoDeliverySyncGate.RegistrarEdicao();
        _pedidosEmEdicao.Add(pedidoId);
        if (_db != null)
        {
            var locId = _db.ResolverPedidoDeliveryIdLocal(pedidoId);
            _pedidosEmEdicao.Add(locId);
        }
    }

    /// <summary>
    /// Removes both ids. When nothing remains in edit, the gate is released, the cache is dropped
    /// so the next load is redrawn, and a sync for this order is started.
    /// </summary>
    public void LiberarPedidoEmEdicao(int pedidoId)
    {
        _pedidosEmEdicao.Remove(pedidoId);
        if (_db != null)
        {
            var locId = _db.ResolverPedidoDeliveryIdLocal(pedidoId);
            _pedidosEmEdicao.Remove(locId);
            if (_pedidosEmEdicao.Count == 0)
                PedidoDeliverySyncGate.LiberarEdicao();
            InvalidarCacheKanban();
            AgendarAtualizacaoKanban();
            _ = SincronizarPedidoEmBackgroundAsync(locId);
        }
        else if (_pedidosEmEdicao.Count == 0)
        {
            PedidoDeliverySyncGate.LiberarEdicao();
        }
    }

    private IReadOnlySet<int> PedidosEmEdicao => _pedidosEmEdicao;

    private async Task ExecutarSyncAsync(bool forcarSync = false)
    {
        // _syncEmAndamento is a plain flag, not an Interlocked one. It relies on being called from
        // the same context each time.
        if (_syncEmAndamento || _db == null || TemPedidoEmEdicao)
            return;

        if (PedidoDeliverySyncGate.AbortarRede)
            return;

        _syncEmAndamento = true;
        Sincronizando = true;
        try
        {
            Status = "Sincronizando...";

            // Edit state and the network abort gate are checked again after each await. An edit
            // can begin while the sync is in flight.
            if (await _api.VerificarConexaoAsync())
            {
                if (TemPedidoEmEdicao)
                    return;
                if (PedidoDeliverySyncGate.AbortarRede)
                    return;
                await _sync.SincronizarBairrosAsync(_db);
                if (TemPedidoEmEdicao)
                    return;
                if (PedidoDeliverySyncGate.AbortarRede)
                    return;
                await _sync.ProcessarFilaAsync(_db, null, PedidosEmEdicao);
                _ultimaSyncUtc = DateTime.UtcNow;
            }

            await CarregarLocalAsync();
        }
        catch
        {
            Status = "Sync pendente (offline)";
            await CarregarLocalAsync();
        }
        finally
        {
            _syncEmAndamento = false;
            Sincronizando = false;
        }
    }

    /// <summary>
    /// Reconciles a column in place instead of clearing it, so unchanged cards keep their
    /// instances. It removes missing ids, replaces cards whose data changed, inserts new ones, then
    /// reorders to match the target. Ids must be unique within a column, because ToDictionary
    /// throws on a duplicate.
    /// </summary>
    private static void AtualizarColuna(ObservableCollection<PedidoDeliveryCard> coluna,
        IEnumerable<PedidoDeliveryResumoDto> pedidos)
    {
        var alvo = pedidos.Select(p => new PedidoDeliveryCard(p)).ToList();
        var idsAlvo = alvo.Select(c => c.Id).ToList();
        var existentes = coluna.ToDictionary(c => c.Id);

        // Walks backwards so RemoveAt does not shift indexes that have not been visited yet.
        for (var i = coluna.Count - 1; i >= 0; i--)
        {
            if (!idsAlvo.Contains(coluna[i].Id))
                coluna.RemoveAt(i);
        }

        for (var i = 0; i < alvo.Count; i++)
        {
            var novo = alvo[i];
            if (existentes.TryGetValue(novo.Id, out var existente))
            {
                if (!PedidoDeliveryCard.DadosEquivalentes(existente.Dto, novo.Dto))
                {
                    var ix = coluna.IndexOf(existente);
                    if (ix >= 0)
                        coluna[ix] = novo;
                }
            }
            else
            {
                // After removals the column can be shorter than i. Clamping keeps Insert within
                // range. For example, with i = 3 and 2 cards present, the card goes in at index 2.
                coluna.Insert(Math.Min(i, coluna.Count), novo);
            }
        }

        // The final pass moves each target id to position i. This fixes any order left by the
        // replace and insert passes.
        for (var i = 0; i < idsAlvo.Count && i < coluna.Count; i++)
        {
            var id = idsAlvo[i];
            var atual = -1;
            for (var c = 0; c < coluna.Count; c++)
            {
                if (coluna[c].Id == id) { atual = c; break; }
            }
            if (atual >= 0 && atual != i)
                coluna.Move(atual, i);
        }
    }

    public Task<int?> CriarPedidoAsync(PedidoDeliveryAberturaDados dados)
    {
        if (_db == null)
            return Task.FromResult<int?>(null);

        // The order is created locally under a temporary id and queued as CRIAR_PEDIDO. The
        // temporary id is what is returned. Later calls pass it through ResolverPedidoId to reach
        // the current local id.
        var tempId = _db.ProximoTempPedidoDeliveryId();
        _db.InserirPedidoDeliveryLocal(dados, tempId, _db.ProximoNumeroLocalPedidoDelivery());
        _db.DeliveryFilaEnqueue(tempId, "CRIAR_PEDIDO", null, JsonConvert.SerializeObject(dados));
        InvalidarCacheKanban();
        AgendarAtualizacaoKanban();

        return Task.FromResult<int?>(tempId);
    }

    public int ResolverPedidoId(int id) =>
        _db?.ResolverPedidoDeliveryIdLocal(id) ?? id;

    public Task SincronizarPedidoEmBackgroundAsync(int pedidoId)
    {
        pedidoId = ResolverPedidoId(pedidoId);
        return SincronizarPedidoEmBackgroundCoreAsync(pedidoId);
    }

    private async Task SincronizarPedidoEmBackgroundCoreAsync(int pedidoId)
    {
        // Orders that are still open for editing are not pushed. Their changes stay in the queue
        // until the order is released.
        if (_db == null || _pedidosEmEdicao.Contains(pedidoId))
            return;

        try
        {
            if (await _api.VerificarConexaoAsync())
                await _sync.ProcessarFilaAsync(_db, pedidoId, PedidosEmEdicao);
            AgendarAtualizacaoKanban();
        }
        catch { /* sync segue na fila */ }
    }

    public async Task<bool> ImprimirAsync(int id, bool silencioso = false)
    {
        if (_db == null)
            return false;

        id = ResolverPedidoId(id);
        var resumo = _db.BuscarPedidoDeliveryResumoLocal(id);
        if (resumo == null)
        {
            if (!silencioso)
                Mensagem?.Invoke("Erro", "Pedido não encontrado.", true);
            return false;
        }

        // Orders must be approved before printing, and cancelled orders are never printed. The
        // state comparison ignores case.
        if (string.Equals(resumo.Estado, "novo", StringComparison.OrdinalIgnoreCase))
        {
            if (!silencioso)
                Mensagem?.Invoke("Aviso", "Aprove o pedido antes de imprimir.", false);
            return false;
        }

        if (string.Equals(resumo.Estado, "cancelado", StringComparison.OrdinalIgnoreCase))
        {
            if (!silencioso)
                Mensagem?.Invoke("Aviso", "Pedido cancelado não pode ser impresso.", false);
            return false;
        }

        var dados = _db.MontarImpressaoPedidoDeliveryLocal(id);
        // Local print data is preferred. The API is only called when local data is missing and the
        // connection check succeeds.
        if (dados == null && await _api.VerificarConexaoAsync())
                dados = await _api.BuscarDadosImpressaoPedidoDeliveryAsync(id);
        if (dados == null)
        {
            if (!silencioso)
                Mensagem?.Invoke("Erro", "Não foi possível obter dados para impressão.", true);
            return false;
        }

        try
        {
            await Task.Run(() => ImpressaoPedidoDelivery.Imprimir(dados));
            if (!silencioso)
                Mensagem?.Invoke("Sucesso", "Pedido enviado para impressão.", false);
            return true;
        }
        catch (Exception ex)
        {
            if (!silencioso)
                Mensagem?.Invoke("Erro", ex.Message, true);
            return false;
        }
    }

    public async Task AprovarAsync(int id)
    {
        if (_db == null)
            return;

        id = ResolverPedidoId(id);
        _db.AtualizarEstadoPedidoDeliveryLocal(id, "aprovado");
        _db.DeliveryFilaEnqueue(id, "ATUALIZAR_ESTADO", null, JsonConvert.SerializeObject(new { estado = "aprovado" }));
        AgendarAtualizacaoKanban();

        // Imprime em silêncio: se a impressora falhar, o pedido fica aprovado e
        // o usuário reimprime manualmente.
        if (!await ImprimirAsync(id, silencioso: true))
            Mensagem?.Invoke("Aviso", "Pedido aprovado. Verifique a impressora e use Imprimir para reenviar.", false);
    }

    public Task CancelarAsync(int id, string? motivo = null)
    {
        if (_db == null)
            return Task.CompletedTask;

        id = ResolverPedidoId(id);
        _db.AtualizarEstadoPedidoDeliveryLocal(id, "cancelado");
        // When no reason is given, a default reason is sent so the payload always carries one.
        _db.DeliveryFilaEnqueue(id, "ATUALIZAR_ESTADO", null, JsonConvert.SerializeObject(new
        {
            estado = "cancelado",
            motivo = motivo ?? "Cancelado pelo PDV"
        }));
        AgendarAtualizacaoKanban();
        Mensagem?.Invoke("Sucesso", "Pedido cancelado.", false);
        return Task.CompletedTask;
    }

    public PedidoDeliveryDetalheResponse? BuscarDetalheLocal(int id)
    {
        if (_db == null)
            return null;

        id = ResolverPedidoId(id);
        return _db.BuscarPedidoDeliveryDetalheLocal(id);
    }

    public Task<PedidoDeliveryDetalheResponse?> BuscarDetalheAsync(int id)
        => Task.FromResult(BuscarDetalheLocal(id));

    public (List<PedidoDeliveryItemDto> Itens, PedidoDeliveryResumoDto Pedido)? AdicionarItemLocal(
        int pedidoId, Produto produto, decimal qtd, string? obs, List<int>? adicionaisIds = null)
    {
        if (_db == null || produto == null || produto.Id <= 0)
            return default;

        pedidoId = ResolverPedidoId(pedidoId);

        var unit = ObterValorUnitarioItem(produto);
        var adicionaisSelecionados = (_db.ListarAdicionaisProduto(produto.Id) ?? new List<AdicionalProduto>())
            .Where(a => (adicionaisIds ?? new List<int>()).Contains(a.Id))
            .ToList();

        var valorAdicionais = adicionaisSelecionados.Sum(a => a.Valor);
        // Add-ons are priced per unit. For example, unit 10, add-ons 2 and 3, and quantity 2 give
        // a total of 30 and a vUnit of 15. When quantity is 0 or less, vUnit is 0 to avoid
        // dividing by zero.
        var total = (unit + valorAdicionais) * qtd;
        var vUnit = qtd > 0 ? total / qtd : 0;
        var nomesAdicionais = adicionaisSelecionados.Select(a => a.Nome).ToList();

        var tempId = _db.ProximoTempItemDeliveryId();
        var nomeItem = produto.Pizza == null
            ? MontarNomeItemComVariacao(produto)
            : produto.Nome ?? MontarNomeItemComVariacao(produto);

        var saboresIds = produto.Pizza?.SaboresIds;

        _db.AdicionarItemPedidoDeliveryLocal(
            pedidoId, tempId, produto.Id, produto.VariacaoId, nomeItem, qtd, vUnit, total, obs,
            nomesAdicionais, produto.Pizza?.TamanhoId, saboresIds);
        _db.DeliveryFilaEnqueue(pedidoId, "ADD_ITEM", tempId, JsonConvert.SerializeObject(new
        {
            tempId, produtoId = produto.Id, variacaoId = produto.VariacaoId,
            quantidade = qtd, valorUnitario = vUnit, valorTotal = total, observacoes = obs,
            adicionaisIds,
            tamanhoId = produto.Pizza?.TamanhoId,
            saboresProdutoIds = saboresIds
        }));

        // The order may have been renumbered between the first resolve and now, so the id is
        // resolved once more before giving up.
        var pedido = _db.BuscarPedidoDeliveryResumoLocal(pedidoId);
        if (pedido == null)
        {
            var resolvido = ResolverPedidoId(pedidoId);
            if (resolvido != pedidoId)
                pedido = _db.BuscarPedidoDeliveryResumoLocal(resolvido);
        }
        if (pedido == null)
            return default;

        pedidoId = pedido.Id;
        return (_db.ListarItensPedidoDeliveryLocal(pedidoId), pedido);
    }

    public (List<PedidoDeliveryItemDto> Itens, PedidoDeliveryResumoDto Pedido)? RemoverItemLocal(int pedidoId, int itemId)
    {
        if (_db == null)
            return default;

        pedidoId = ResolverPedidoId(pedidoId);
        _db.RemoverItemPedidoDeliveryLocal(pedidoId, itemId);
        // A positive itemId refers to an item the server already knows, so the removal is queued.
        // A temporary item never reached the server, so its pending ADD_ITEM entry is dropped from
        // the queue instead.
        if (itemId > 0)
            _db.DeliveryFilaEnqueue(pedidoId, "REMOVE_ITEM", null, JsonConvert.SerializeObject(new { itemId }));
        else
            _db.DeliveryFilaRemoverPorTempItem(itemId);

        var pedido = _db.BuscarPedidoDeliveryResumoLocal(pedidoId);
        if (pedido == null)
            return default;

        return (_db.ListarItensPedidoDeliveryLocal(pedidoId), pedido);
    }

    /// <summary>
    /// Persiste no SQLite o desconto (valor fixo e %) como foi gravado no pedido.
    /// </summary>
    public void PersistirDescontoLocal(int pedidoId, decimal descontoFixo, decimal descontoPercentual)
    {
        if (_db == null)
            return;

        pedidoId = ResolverPedidoId(pedidoId);
        _db.AtualizarDescontoPedidoDeliveryLocal(pedidoId, descontoFixo, descontoPercentual);
    }

    /// <summary>
    /// Enfileira a alteração de desconto para sincronizar com o backend.
    /// </summary>
    public void EnfileirarDescontoParaSync(int pedidoId, decimal descontoFixo, decimal descontoPercentual)
    {
        if (_db == null)
            return;

        pedidoId = ResolverPedidoId(pedidoId);
        var payload = JsonConvert.SerializeObject(new { descontoFixo, descontoPercentual });
        _db.DeliveryFilaEnqueue(pedidoId, "ATUALIZAR_DESCONTO", null, payload);
    }

    /// <summary>
    /// Persiste no SQLite a taxa de entrega sem enfileirar para sync.
    /// </summary>
    public void PersistirTaxaEntregaLocal(int pedidoId, decimal valorEntrega)
    {
        if (_db == null)
            return;

        pedidoId = ResolverPedidoId(pedidoId);
        _db.AtualizarTaxaEntregaPedidoDeliveryLocal(pedidoId, valorEntrega);
    }

    /// <summary>
    /// Enfileira a taxa de entrega para sincronizar com o backend.
    /// </summary>
    public void EnfileirarTaxaEntregaParaSync(int pedidoId, decimal valorEntrega)
    {
        if (_db == null)
            return;

        pedidoId = ResolverPedidoId(pedidoId);
        var payload = JsonConvert.SerializeObject(new { valorEntrega });
        _db.DeliveryFilaEnqueue(pedidoId, "ATUALIZAR_TAXA_ENTREGA", null, payload);
    }

    private decimal ObterValorUnitarioItem(Produto produto)
    {
        // A variation price only applies when the variation is found in the product's local list.
        // Otherwise the product's own price is used.
        if (produto.VariacaoId is > 0)
        {
            var variacao = _db.ListarVariacoesProduto(produto.Id)
                .FirstOrDefault(x => x.Id == produto.VariacaoId.Value);
            if (variacao != null)
                return variacao.Valor;
        }

        // Parsed with the invariant culture, so "12.50" means twelve and a half. Text that cannot
        // be parsed becomes 0.
        return decimal.TryParse(
            produto.ValorUnitario,
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0m;
    }

    private static string MontarNomeItemComVariacao(Produto produto)
    {
        var nome = produto.Nome ?? "Produto";
        // The grade is appended only when the name does not already contain it, ignoring case, so
        // names are not duplicated.
        if (!string.IsNullOrWhiteSpace(produto.StrGrade) &&
            !nome.Contains(produto.StrGrade, StringComparison.OrdinalIgnoreCase))
        {
            nome = $"{nome} - {produto.StrGrade}";
        }
        return nome;
    }

    public Task RemoverItemAsync(int pedidoId, int itemId)
    {
        RemoverItemLocal(pedidoId, itemId);
        return Task.CompletedTask;
    }

    public Task FinalizarSemPdvAsync(int id, string tipoPagamentoKey, int? motoboyId, decimal? trocoPara, decimal? valorComissao)
    {
        if (_db == null)
            return Task.CompletedTask;

        id = ResolverPedidoId(id);
        // The payment key is stored together with the state locally. Driver, change and commission
        // go only in the queued payload.
        _db.AtualizarEstadoPedidoDeliveryLocal(id, "finalizado", tipoPagamentoKey);
        _db.DeliveryFilaEnqueue(id, "FINALIZAR", null, JsonConvert.SerializeObject(new
        {
            tipoPagamento = tipoPagamentoKey,
            motoboyId,
            trocoPara,
            valorComissao
        }));
        AgendarAtualizacaoKanban();
        Mensagem?.Invoke("Sucesso", "Pedido finalizado (sem emissão fiscal no PDV).", false);
        return Task.CompletedTask;
    }

    public void PersistirPagamentoLocal(int pedidoId, string tipoPagamentoKey, decimal? trocoPara, int? motoboyId)
    {
        // An empty payment key makes this a no-op.
        if (_db == null || string.IsNullOrWhiteSpace(tipoPagamentoKey))
            return;

        pedidoId = ResolverPedidoId(pedidoId);
        _db.AtualizarPagamentoPedidoDeliveryLocal(pedidoId, tipoPagamentoKey, trocoPara, motoboyId);
    }

    public Task SalvarPagamentoAsync(int pedidoId, string tipoPagamentoKey, decimal? trocoPara, int? motoboyId)
    {
        PersistirPagamentoLocal(pedidoId, tipoPagamentoKey, trocoPara, motoboyId);
        return Task.CompletedTask;
    }

    public async Task<bool> FinalizarComPdvAsync(PedidoDeliveryDetalheResponse detalhe, int? motoboyId)
    {
        if (_fiscal == null || JanelaPai == null)
        {
            Mensagem?.Invoke("Erro", "Finalização fiscal indisponível nesta sessão.", true);
            return false;
        }

        var (ok, msg) = await _fiscal.FinalizarComPdvAsync(JanelaPai, detalhe, motoboyId);
        if (ok)
        {
            // Sincroniza imediatamente com a retaguarda para evitar que a fila pendente
            // seja saltada (estado local = finalizado mas status cloud ainda = aprovado).
            if (_db != null && await _api.VerificarConexaoAsync())
            {
                // When the detail has no order id, null is passed, the same value the periodic
                // sync uses. Edited orders are not excluded here.
                int pedidoId = detalhe.Pedido?.Id ?? 0;
                var (syncOk, syncMsg) = await _sync.ProcessarFilaAsync(
                    _db,
                    pedidoId > 0 ? (int?)pedidoId : null,
                    null);

                if (!syncOk && !string.IsNullOrWhiteSpace(syncMsg))
                    Mensagem?.Invoke("Aviso", $"Pedido finalizado no PDV, mas a retaguarda ainda não confirmou:\n{syncMsg}\n\nA sincronização automática tentará novamente.", false);
                else
                    Mensagem?.Invoke("Sucesso", "Pedido finalizado com cupom fiscal no PDV.", false);
            }
            else
                Mensagem?.Invoke("Sucesso", "Pedido finalizado no PDV. Será sincronizado quando houver internet.", false);

            // Refresca sem forçar HTTP adicional — o sync acima já atualizou o estado no servidor.
            await CarregarAsync(tentarSync: false);
            return true;
        }

        // Messages containing "cancelada" are not shown. This treats a cancellation during the
        // fiscal flow as silent.
        if (!string.IsNullOrWhiteSpace(msg) && !msg.Contains("cancelada", StringComparison.OrdinalIgnoreCase))
            Mensagem?.Invoke("Erro", msg, true);
        return false;
    }
}
