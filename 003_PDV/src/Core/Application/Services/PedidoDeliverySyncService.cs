/*
 * Keeps delivery orders in step between the local database and the remote API, in both directions.
 * SincronizarDeliveryCompletoAsync first pulls today's web orders and optionally reconciles local
 * orders against the API, then drains the local sync queue through ProcessarFilaAsync. The queue
 * loop picks one row at a time by type priority and dispatches it to a per-type handler. Each
 * handler either removes its row and returns true, or records an error on the row and returns
 * false. Negative order ids are temporary local ids: CRIAR_PEDIDO rows run first and swap them for
 * API ids, so later rows for the same order can proceed. The static
 * PedidoDeliverySyncGate.AbortarRede flag is checked between network steps so a run can be stopped
 * mid-way.
 */
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Infrastructure.Data;

namespace PDV.Core.Application.Services;

/// <summary>
/// Fila de sincronização dos pedidos delivery (PDV → API) e download (API → PDV) ao carregar a tela.
/// O ID do pedido na API é o único identificador usado.
/// </summary>
public sealed class PedidoDeliverySyncService
{
    /// <summary>
    /// Every network call in this class goes through this client, which is supplied by the
    /// constructor.
    /// </summary>
    private readonly ApiClient _api;

    public PedidoDeliverySyncService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// The cache is overwritten only when the API returns at least one neighborhood, so an empty
    /// result leaves the previously cached list in place.
    /// </summary>
    public async Task SincronizarBairrosAsync(DatabaseHelper db)
    {
        var bairros = await _api.BuscarBairrosDeliveryAsync();
        if (bairros.Count > 0)
            db.SalvarBairrosDeliveryCache(bairros);
    }

    /// <summary>Download da API + fila pendente (ao entrar na tela de delivery).</summary>
    public async Task<(bool Ok, string? Erro)> SincronizarDeliveryCompletoAsync(
        DatabaseHelper db,
        IReadOnlySet<int>? ignorarPedidoIds = null,
        bool importar = true,
        bool reconciliar = false,
        bool limparDuplicatasOrfas = false)
    {
        // An abort is reported as success with no error, so callers do not show a failure when
        // sync was stopped on purpose.
        if (PedidoDeliverySyncGate.AbortarRede)
            return (true, null);

        // Import and reconciliation need the connection check to pass, but the queue is still
        // processed when it fails; rows then fail one by one and keep their errors.
        if (await _api.VerificarConexaoAsync())
        {
            // The gate is re-read before each step because it can be raised while a previous await
            // is in progress.
            if (importar && !PedidoDeliverySyncGate.AbortarRede)
                await ImportarPedidosWebDoDiaAsync(db);
            if (reconciliar && !PedidoDeliverySyncGate.AbortarRede)
            {
                Logger.Info("Delivery enter: reconciliando pedidos do dia com a API...", "PedidoDeliverySync");
                await ReconciliarPedidosComApiAsync(db, limparDuplicatasOrfas: limparDuplicatasOrfas);
            }
        }

        // Checked again after the network steps so an abort raised during import or reconciliation
        // also skips the queue.
        if (PedidoDeliverySyncGate.AbortarRede)
            return (true, null);

        return await ProcessarFilaAsync(db, ignorarPedidoIds: ignorarPedidoIds);
    }

    /// <summary>
    /// Re-reads the queue from the database on every iteration, because handlers remove rows and
    /// CRIAR_PEDIDO can replace order ids. The result is (true, null) when the queue empties and
    /// the last processed row succeeded; apenasPedidoId limits the listing to one order.
    /// </summary>
    public async Task<(bool Ok, string? Erro)> ProcessarFilaAsync(
        DatabaseHelper db,
        int? apenasPedidoId = null,
        IReadOnlySet<int>? ignorarPedidoIds = null)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return (true, null);

        // ultimoErro keeps the most recent failure message and is cleared by a later success, so
        // the final result only reflects whether the run ended on a failure.
        string? ultimoErro = null;
        // Counts failures in a row; a success resets it to zero.
        var falhasSeguidas = 0;

        while (true)
        {
            if (PedidoDeliverySyncGate.AbortarRede)
                return (ultimoErro == null, ultimoErro);

            var batch = db.DeliveryFilaListar(apenasPedidoId);
            // Filtering uses both the raw id and its resolved local id, so a row still queued
            // under a temporary id is skipped when the caller passes the order's new id.
            if (ignorarPedidoIds is { Count: > 0 })
                batch = batch.Where(r => !PedidoDeveSerIgnorado(r.PedidoId, ignorarPedidoIds, db)).ToList();

            // An empty batch is the normal way out of the loop.
            if (batch.Count == 0)
                return (ultimoErro == null, ultimoErro);

            var row = SelecionarProximaLinhaFila(db, batch);
            // Null means every remaining row is blocked by PodeProcessarLinha; breaking here stops
            // the loop from spinning on rows that cannot run yet.
            if (row == null)
                break;

            try
            {
                var ok = await ProcessarLinhaAsync(db, row);
                if (!ok)
                {
                    // Reads back the message the handler stored on the row, falling back to a
                    // generic text when it stored none.
                    var erro = db.DeliveryFilaObterUltimoErro(row.Id);
                    ultimoErro = string.IsNullOrWhiteSpace(erro)
                        ? $"{row.Tipo} (pedido {row.PedidoId}) falhou — verifique conexão ou fila pendente"
                        : $"{row.Tipo} (pedido {row.PedidoId}): {erro}";
                    falhasSeguidas++;
                    // A failed row is not removed, so it can be selected again on the next pass;
                    // five failures with no success between them end the run with false.
                    if (falhasSeguidas >= 5)
                        return (false, ultimoErro);
                    continue;
                }

                falhasSeguidas = 0;
                ultimoErro = null;
            }
            catch (Exception ex)
            {
                // An exception stops the whole run at once, unlike a false result, after saving
                // the message on the row so it shows in the queue.
                db.DeliveryFilaRegistrarErro(row.Id, ex.Message);
                Logger.Warning($"Delivery sync: {row.Tipo} pedido {row.PedidoId}: {ex.Message}", "PedidoDeliverySync");
                return (false, ex.Message);
            }
        }

        return (ultimoErro == null, ultimoErro);
    }

    /// <summary>
    /// Orders the batch by type priority, then by row Id, and returns the first row that may run.
    /// Blocked rows that come with a reason get it saved as their error. Example: ADD_ITEM (Id 3,
    /// order -5) and CRIAR_PEDIDO (Id 7, order -5) sort as CRIAR_PEDIDO first because it has
    /// priority 0, so Id 7 is returned.
    /// </summary>
    private static DatabaseHelper.DeliveryFilaSyncRow? SelecionarProximaLinhaFila(
        DatabaseHelper db,
        List<DatabaseHelper.DeliveryFilaSyncRow> batch)
    {
        foreach (var candidato in batch.OrderBy(r => PrioridadeTipo(r.Tipo)).ThenBy(r => r.Id))
        {
            if (!PodeProcessarLinha(batch, candidato, out var motivoEspera))
            {
                if (motivoEspera != null)
                    db.DeliveryFilaRegistrarErro(candidato.Id, motivoEspera);
                continue;
            }
            return candidato;
        }
        return null;
    }

    /// <summary>
    /// Lower numbers run first: creation, then item changes, then state, discount and fee updates,
    /// then finalization. Unknown types get 9, so they sort last and are then dropped by
    /// RemoverInvalido.
    /// </summary>
    private static int PrioridadeTipo(string tipo) => tipo switch
    {
        "CRIAR_PEDIDO" => 0,
        "ADD_ITEM" => 1,
        "REMOVE_ITEM" => 1,
        "ATUALIZAR_ESTADO" => 2,
        "ATUALIZAR_DESCONTO" => 2,
        "ATUALIZAR_TAXA_ENTREGA" => 2,
        "FINALIZAR" => 3,
        "FINALIZAR_PDV" => 3,
        _ => 9,
    };

    /// <summary>
    /// Bloqueia atualizações enquanto o pedido ainda está pendente de ir para a API
    /// (endereço incompleto ou CRIAR ainda não concluído).
    /// </summary>
    private static bool PodeProcessarLinha(
        List<DatabaseHelper.DeliveryFilaSyncRow> batch,
        DatabaseHelper.DeliveryFilaSyncRow row,
        out string? motivoEspera)
    {
        // Creation rows are never blocked, because they are what unblocks the other rows of a
        // temporary order.
        motivoEspera = null;
        if (row.Tipo == "CRIAR_PEDIDO")
            return true;

        if (row.PedidoId < 0)
        {
            // When a creation row for the same temporary order is in the batch, this row waits
            // without recording an error; the creation row sorts ahead and will replace the id.
            if (batch.Any(x => x.PedidoId == row.PedidoId && x.Tipo == "CRIAR_PEDIDO"))
                return false;

            // A temporary order with no creation row cannot be sent, so the row is blocked and the
            // reason is saved on it.
            motivoEspera = "Pedido temporário sem registro de criação na fila";
            return false;
        }

        // Negative ids already returned above, so only an order id of zero reaches this branch.
        if (row.PedidoId <= 0)
        {
            motivoEspera = "Pedido ainda não sincronizado na API";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Dispatches on the row type; an unrecognised type falls to RemoverInvalido, which drops the
    /// row and counts it as done.
    /// </summary>
    private async Task<bool> ProcessarLinhaAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        if (row.Tipo == "CRIAR_PEDIDO")
            return await ProcessarCriarPedidoAsync(db, row);

        return row.Tipo switch
        {
            "ADD_ITEM" => await ProcessarAddItemAsync(db, row),
            "REMOVE_ITEM" => await ProcessarRemoveItemAsync(db, row),
            "ATUALIZAR_ESTADO" => await ProcessarEstadoAsync(db, row),
            "ATUALIZAR_DESCONTO" => await ProcessarDescontoAsync(db, row),
            "ATUALIZAR_TAXA_ENTREGA" => await ProcessarTaxaEntregaAsync(db, row),
            "FINALIZAR" => await ProcessarFinalizarAsync(db, row),
            "FINALIZAR_PDV" => await ProcessarFinalizarPdvAsync(db, row),
            _ => RemoverInvalido(db, row),
        };
    }

    private async Task<bool> ProcessarCriarPedidoAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        // A payload that cannot be deserialised is dropped as done, since retrying it would never
        // succeed.
        var dados = JsonConvert.DeserializeObject<PedidoDeliveryAberturaDados>(row.Payload);
        if (dados == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // If the temporary id already resolves to a different local id, the order was created in
        // an earlier run, and sending it again would make a duplicate on the API.
        var pedidoLocalId = db.ResolverPedidoDeliveryIdLocal(row.PedidoId);
        if (pedidoLocalId > 0 && pedidoLocalId != row.PedidoId)
        {
            Logger.Info(
                $"Delivery sync: CRIAR_PEDIDO ignorado — pedido temp {row.PedidoId} já mapeado para {pedidoLocalId}",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        if (db.PedidoDeliveryEstaSincronizado(pedidoLocalId))
        {
            Logger.Info($"Delivery sync: CRIAR_PEDIDO ignorado — pedido {pedidoLocalId} já sincronizado na API", "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Orders with an incomplete address are removed for good instead of being retried.
        if (!DadosCriacaoPedidoValidos(dados))
        {
            Logger.Warning(
                $"Delivery sync: CRIAR_PEDIDO pedido {row.PedidoId} inválido (endereço incompleto) — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // May clear ClienteId and EnderecoId on dados when the customer does not exist on the API,
        // so the order is created without them.
        await ValidarClienteIdApiAsync(dados);

        var (ok, pedidoApi, erro) = await _api.CriarPedidoDeliveryAsync(dados);
        if (!ok || pedidoApi == null)
        {
            // Address-related validation messages will not change on retry, so the row is dropped;
            // any other error is kept and the row stays queued.
            if (ErroCriacaoPedidoEhPermanente(erro))
            {
                Logger.Warning(
                    $"Delivery sync: CRIAR_PEDIDO pedido {row.PedidoId} — erro permanente, removido da fila: {erro}",
                    "PedidoDeliverySync");
                db.DeliveryFilaRemover(row.Id);
                return true;
            }

            db.DeliveryFilaRegistrarErro(row.Id, erro ?? "Erro ao criar pedido");
            return false;
        }

        // A temporary id is replaced locally by the API id and sequence number; an order that
        // already had a positive id is only marked as synced.
        if (row.PedidoId < 0)
            db.AtualizarIdPedidoDeliveryLocal(row.PedidoId, pedidoApi.Id, pedidoApi.NumeroSequencial);
        else
            db.MarcarPedidoDeliverySincronizado(pedidoApi.Id, pedidoApi.NumeroSequencial);

        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarAddItemAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaAddItemPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // A temporary item that no longer exists locally, for example one removed before sync, is
        // dropped without calling the API.
        if (p.TempItemId < 0 && !db.ItemPedidoDeliveryExiste(row.PedidoId, p.TempItemId))
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        var (ok, pedidoApi, erro) = await _api.AdicionarItemPedidoDeliveryAsync(
            row.PedidoId,
            p.ProdutoId,
            p.Quantidade,
            p.ValorUnitario,
            p.SubTotal,
            p.Observacao,
            p.AdicionaisIds,
            p.VariacaoId,
            p.TamanhoId,
            p.Sabores);

        if (!ok)
        {
            db.DeliveryFilaRegistrarErro(row.Id, erro ?? "Erro ao adicionar item");
            return false;
        }

        if (p.TempItemId < 0 && pedidoApi?.Itens != null)
        {
            // The API item with this product and the highest Id is taken as the one just added,
            // and its Id replaces the temporary item id locally; if none matches, the temporary id
            // stays.
            var itemApi = pedidoApi.Itens
                .Where(i => i.ProdutoId == p.ProdutoId)
                .OrderByDescending(i => i.Id)
                .FirstOrDefault();
            if (itemApi != null)
                db.AtualizarIdItemPedidoDeliveryLocal(row.PedidoId, p.TempItemId, itemApi.Id);
        }

        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarRemoveItemAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaRemoveItemPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        var itemIdApi = p.ItemId;
        // A negative item id means the item never reached the API, so there is nothing to delete
        // remotely.
        if (itemIdApi < 0)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        var (ok, _, erro) = await _api.RemoverItemPedidoDeliveryAsync(row.PedidoId, itemIdApi);
        if (ok)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // A failure is still treated as done when the error text means "not found" or "cannot
        // remove", or when the item or its order is no longer on the API.
        var tratarComoSincronizado = ErroRemoveItemEhPermanente(erro);
        if (!tratarComoSincronizado)
            tratarComoSincronizado = await ItemAusenteNaApiAsync(row.PedidoId, itemIdApi);

        if (tratarComoSincronizado)
        {
            Logger.Info(
                $"Delivery sync: REMOVE_ITEM pedido {row.PedidoId} item {itemIdApi} — ignorado ({erro ?? "item ausente na API"})",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // When the order itself has gone from the API, the removal can never apply, so the row is
        // dropped.
        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: REMOVE_ITEM pedido {row.PedidoId} — pedido ausente na API, removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Otherwise the error is kept and the row stays queued for the next pass.
        db.DeliveryFilaRegistrarErro(row.Id, erro ?? "Erro ao remover item");
        return false;
    }

    private async Task<bool> ProcessarEstadoAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaEstadoPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Updates for an order that no longer exists on the API are dropped instead of retried.
        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: ATUALIZAR_ESTADO pedido {row.PedidoId} ausente na API — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // GarantirEstadoApiAsync treats an order already finalized or cancelled as aligned when
        // approval is requested, so such rows finish without a call.
        var alinhado = await GarantirEstadoApiAsync(row.PedidoId, p.Estado);
        if (!alinhado)
        {
            db.DeliveryFilaRegistrarErro(row.Id, $"API recusou estado '{p.Estado}'");
            return false;
        }

        db.MarcarPedidoDeliverySincronizado(row.PedidoId);
        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarDescontoAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaDescontoPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Same absent-order check as the other update handlers, before sending the discount.
        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: ATUALIZAR_DESCONTO pedido {row.PedidoId} ausente na API — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        var (ok, erro) = await _api.AtualizarDescontoPedidoDeliveryAsync(
            row.PedidoId,
            p.Desconto,
            p.DescontoPercentual);

        if (!ok)
        {
            db.DeliveryFilaRegistrarErro(row.Id, erro ?? "Erro ao atualizar desconto");
            return false;
        }

        db.MarcarPedidoDeliverySincronizado(row.PedidoId);
        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarTaxaEntregaAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaTaxaEntregaPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Same absent-order check, before sending the delivery fee.
        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: ATUALIZAR_TAXA_ENTREGA pedido {row.PedidoId} ausente na API — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        var (ok, erro) = await _api.AtualizarTaxaEntregaPedidoDeliveryAsync(row.PedidoId, p.ValorEntrega);
        if (!ok)
        {
            db.DeliveryFilaRegistrarErro(row.Id, erro ?? "Erro ao atualizar taxa de entrega");
            return false;
        }

        db.MarcarPedidoDeliverySincronizado(row.PedidoId);
        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarFinalizarAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaFinalizarPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: FINALIZAR pedido {row.PedidoId} ausente na API — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Moves a "novo" order to "aprovado" first, so the finalize call is not made on an order
        // the API still shows as new.
        if (!await GarantirEstadosAntesDeFinalizarAsync(row.PedidoId))
        {
            db.DeliveryFilaRegistrarErro(row.Id, "Não foi possível alinhar estados na API antes de finalizar");
            return false;
        }

        // Finalizes through the general endpoint only; see TentarFinalizarPedidoNaApi for the
        // fallbacks.
        if (!await TentarFinalizarPedidoNaApi(row.PedidoId, p.TipoPagamento, p.MotoboyId, p.TrocoPara, pdv: false))
        {
            db.DeliveryFilaRegistrarErro(row.Id, "API não confirmou finalização do pedido");
            return false;
        }

        db.MarcarPedidoDeliverySincronizado(row.PedidoId);
        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    private async Task<bool> ProcessarFinalizarPdvAsync(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        var p = JsonConvert.DeserializeObject<DeliveryFilaFinalizarPdvPayload>(row.Payload);
        if (p == null)
        {
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        if (await PedidoAusenteNaApiAsync(row.PedidoId))
        {
            Logger.Info(
                $"Delivery sync: FINALIZAR_PDV pedido {row.PedidoId} ausente na API — removido da fila",
                "PedidoDeliverySync");
            db.DeliveryFilaRemover(row.Id);
            return true;
        }

        // Same preparation as ProcessarFinalizarAsync, but the PDV endpoint is tried first below.
        if (!await GarantirEstadosAntesDeFinalizarAsync(row.PedidoId))
        {
            db.DeliveryFilaRegistrarErro(row.Id, "Não foi possível alinhar estados na API antes de finalizar no PDV");
            return false;
        }

        if (!await TentarFinalizarPedidoNaApi(row.PedidoId, p.TipoPagamento, p.MotoboyId, p.TrocoPara, pdv: true))
        {
            db.DeliveryFilaRegistrarErro(row.Id, "API não confirmou finalização do pedido no PDV");
            return false;
        }

        db.MarcarPedidoDeliverySincronizado(row.PedidoId);
        db.DeliveryFilaRemover(row.Id);
        // Once finalized, any queued state updates for this order are outdated, so they are
        // removed too.
        db.DeliveryFilaRemoverPorTipoPedido(row.PedidoId, "ATUALIZAR_ESTADO");
        return true;
    }

    /// <summary>
    /// Fetches the API list and keeps only today's orders. Orders unknown locally are fetched in
    /// full and saved as "web". Known orders are refreshed only when they did not come from the PDV
    /// and their state or total differs. A local match with a different id is counted as a
    /// duplicate and left alone.
    /// </summary>
    public async Task ImportarPedidosWebDoDiaAsync(DatabaseHelper db)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return;

        var (lista, erroLista) = await _api.BuscarPedidosDeliveryComErroAsync();
        // A null or empty list ends the import; any error text returned with it is logged.
        if (lista?.Pedidos == null || lista.Pedidos.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(erroLista))
                Logger.Warning("Delivery import: " + erroLista, "PedidoDeliverySync");
            return;
        }

        var hoje = DateTime.Today;
        var importados = 0;
        var ignoradosDuplicata = 0;
        foreach (var resumo in lista.Pedidos.Where(p => DatabaseHelper.PedidoDeliveryEhDoDia(p, hoje)))
        {
            if (PedidoDeliverySyncGate.AbortarRede)
                return;
            // Non-positive ids cannot be fetched or stored as API orders, so they are skipped.
            if (resumo.Id <= 0)
                continue;

            var localPorHandle = db.BuscarPedidoDeliveryCorrespondenteLocal(resumo);
            if (localPorHandle != null)
            {
                // The API has another order matching this local one, so the API copy is not
                // imported.
                if (localPorHandle.Id != resumo.Id)
                    ignoradosDuplicata++;
                else if (db.ObterOrigemPedidoDelivery(resumo.Id) != "pdv" &&
                         (!string.Equals(localPorHandle.Estado, resumo.Estado, StringComparison.OrdinalIgnoreCase) ||
                          Math.Abs(localPorHandle.ValorTotal - resumo.ValorTotal) >= 0.02m))
                {
                    try
                    {
                        var det = await _api.BuscarPedidoDeliveryAsync(resumo.Id);
                        if (det?.Pedido != null)
                            db.SalvarOuAtualizarPedidoDeliveryFromApi(det.Pedido, "web");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Delivery import: pedido {resumo.Id}: {ex.Message}", ex, "PedidoDeliverySync");
                    }
                }

                continue;
            }

            // The full order is needed because the list only carries summaries; a missing detail
            // skips the order.
            var detalhe = await _api.BuscarPedidoDeliveryAsync(resumo.Id);
            if (detalhe?.Pedido == null)
                continue;

            try
            {
                db.SalvarOuAtualizarPedidoDeliveryFromApi(detalhe.Pedido, "web");
                importados++;
            }
            catch (Exception ex)
            {
                Logger.Error($"Delivery import: pedido {resumo.Id}: {ex.Message}", ex, "PedidoDeliverySync");
            }
        }

        if (importados > 0)
            Logger.Info($"Delivery import: {importados} pedido(s) do web importados", "PedidoDeliverySync");
        if (ignoradosDuplicata > 0)
            Logger.Info(
                $"Delivery import: {ignoradosDuplicata} duplicata(s) da API ignoradas (já existem localmente)",
                "PedidoDeliverySync");
    }

    /// <summary>
    /// Confirma IDs e estados com o servidor, sem apagar pedidos locais por diferenças de número/data/estado.
    /// Duplicatas na lista da API são ignoradas em <see cref="ImportarPedidosWebDoDiaAsync"/>.
    /// </summary>
    public async Task ReconciliarPedidosComApiAsync(
        DatabaseHelper db,
        int? apenasPedidoId = null,
        bool limparDuplicatasOrfas = false)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return;

        var pedidos = db.ListarPedidosDeliveryLocal()
            .Where(p => p.Id > 0 && (!apenasPedidoId.HasValue || p.Id == apenasPedidoId.Value))
            .ToList();

        foreach (var local in pedidos)
        {
            if (PedidoDeliverySyncGate.AbortarRede)
                return;

            var detalhe = await _api.BuscarPedidoDeliveryAsync(local.Id);
            if (detalhe?.Pedido == null)
            {
                Logger.Warning(
                    $"Delivery reconcile: pedido local ID {local.Id} (#{local.NumeroExibicao}) ausente na API",
                    "PedidoDeliverySync");
                db.MarcarPedidoDeliveryNaoSincronizado(local.Id);
                continue;
            }

            var estadoApi = NormalizarEstado(detalhe.Pedido.Estado);
            var estadoLocal = NormalizarEstado(local.Estado);
            if (estadoApi == estadoLocal)
            {
                db.MarcarPedidoDeliverySincronizado(
                    local.Id,
                    detalhe.Pedido.NumeroSequencial);
                continue;
            }

            Logger.Warning(
                $"Delivery reconcile: pedido ID {local.Id} (#{local.NumeroExibicao}) local={estadoLocal} api={estadoApi} — re-enfileirando",
                "PedidoDeliverySync");
            db.MarcarPedidoDeliveryNaoSincronizado(local.Id);
            // Local state wins: EnfileirarCorrecaoEstado queues an update that pushes the local
            // state to the API.
            EnfileirarCorrecaoEstado(db, local, estadoApi);
        }

        if (limparDuplicatasOrfas && !PedidoDeliverySyncGate.AbortarRede)
            await CancelarDuplicatasOrfasNaApiAsync(pedidos);
    }

    private async Task CancelarDuplicatasOrfasNaApiAsync(
        List<PedidoDeliveryResumoDto> pedidosLocais)
    {
        await Task.CompletedTask;
    }

    private static bool CorrespondemMesmoPedido(PedidoDeliveryResumoDto local, PedidoDeliveryResumoDto api) =>
        DatabaseHelper.PedidoDeliveryCorrespondem(local, api);

    /// <summary>
    /// Pickup orders and orders with a saved address id are valid. Otherwise a positive
    /// neighborhood id and a non-blank street and number are required; for example BairroId 3 with
    /// Rua "X" and Numero "" gives false.
    /// </summary>
    private static bool DadosCriacaoPedidoValidos(PedidoDeliveryAberturaDados dados)
    {
        if (dados.Retirada)
            return true;
        if (dados.EnderecoId is > 0)
            return true;
        return dados.BairroId is > 0
               && !string.IsNullOrWhiteSpace(dados.Rua)
               && !string.IsNullOrWhiteSpace(dados.Numero);
    }

    /// <summary>
    /// Matches case-insensitive fragments of the API's address validation messages; null or blank
    /// errors count as temporary, so the row is retried.
    /// </summary>
    private static bool ErroCriacaoPedidoEhPermanente(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro))
            return false;
        return erro.Contains("Informe bairro", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe a CEP", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe a cidade", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe a uf", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe rua", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe o número", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Informe o numero", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches "not found" texts, the "cannot remove in this state" message and HTML page
    /// responses; any of these means retrying the removal cannot succeed.
    /// </summary>
    private static bool ErroRemoveItemEhPermanente(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro))
            return false;
        return erro.Contains("No query results for model", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("não encontrado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Não é possível remover itens neste estado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Nao e possivel remover itens neste estado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Página não encontrada", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("Pagina nao encontrada", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the order is gone or when it has no item with this id. When the detail or
    /// its item list is missing, the absence cannot be confirmed, so it returns false.
    /// </summary>
    private async Task<bool> ItemAusenteNaApiAsync(int pedidoId, int itemId)
    {
        if (await PedidoAusenteNaApiAsync(pedidoId))
            return true;

        var detalhe = await _api.BuscarPedidoDeliveryAsync(pedidoId);
        if (detalhe?.Pedido?.Itens == null)
            return false;

        return detalhe.Pedido.Itens.All(i => i.Id != itemId);
    }

    /// <summary>
    /// Only an explicit false from the API counts as absent. Written as == false so that, with a
    /// nullable result, an unknown answer is not treated as absent and the row is not dropped.
    /// </summary>
    private async Task<bool> PedidoAusenteNaApiAsync(int pedidoId)
    {
        var existe = await _api.PedidoDeliveryExisteNaApiAsync(pedidoId);
        return existe == false;
    }

    /// <summary>
    /// Queues at most one correction, each only when no row of the same kind is already queued.
    /// Local cancelled vs API not cancelled queues a cancel; local approved vs API new queues an
    /// approval; local finalized vs API not finalized queues FINALIZAR_PDV. Any other mismatch
    /// queues nothing.
    /// </summary>
    private static void EnfileirarCorrecaoEstado(
        DatabaseHelper db,
        PedidoDeliveryResumoDto local,
        string estadoApi)
    {
        var estadoLocal = NormalizarEstado(local.Estado);

        if (estadoLocal == "cancelado" && estadoApi != "cancelado" &&
            !db.DeliveryFilaPossuiTipo(local.Id, "ATUALIZAR_ESTADO"))
        {
            // Newtonsoft matches property names case-insensitively, so these camelCase keys bind
            // to the PascalCase payload classes below.
            db.DeliveryFilaEnqueue(
                local.Id,
                "ATUALIZAR_ESTADO",
                null,
                JsonConvert.SerializeObject(new { estado = "cancelado", motivo = "Sincronização PDV" }));
            return;
        }

        if (estadoLocal == "aprovado" && estadoApi == "novo" &&
            !db.DeliveryFilaPossuiTipo(local.Id, "ATUALIZAR_ESTADO"))
        {
            db.DeliveryFilaEnqueue(
                local.Id,
                "ATUALIZAR_ESTADO",
                null,
                JsonConvert.SerializeObject(new { estado = "aprovado" }));
            return;
        }

        if (estadoLocal == "finalizado" && estadoApi != "finalizado" &&
            !db.DeliveryFilaPossuiTipo(local.Id, "FINALIZAR_PDV") &&
            !db.DeliveryFilaPossuiTipo(local.Id, "FINALIZAR"))
        {
            db.DeliveryFilaEnqueue(
                local.Id,
                "FINALIZAR_PDV",
                null,
                JsonConvert.SerializeObject(new
                {
                    tipoPagamento = string.IsNullOrWhiteSpace(local.TipoPagamento)
                        ? "01"
                        : local.TipoPagamento,
                    motoboyId = local.MotoboyId,
                    trocoPara = local.TrocoPara,
                }));
        }
    }

    /// <summary>
    /// Tries up to three ways to finalize. With pdv set, the PDV endpoint goes first; then the
    /// general finalize endpoint; then a plain state update to "finalizado". A call's success is
    /// trusted only when a fresh fetch shows the order finalized, so an ok response with the API
    /// still at "aprovado" moves on to the next method.
    /// </summary>
    private async Task<bool> TentarFinalizarPedidoNaApi(
        int pedidoId,
        string? tipoPagamento,
        int? motoboyId,
        decimal? trocoPara,
        bool pdv)
    {
        if (pdv)
        {
            var (okPdv, erroPdv) = await _api.FinalizarPedidoDeliveryPdvAsync(
                pedidoId,
                tipoPagamento,
                motoboyId,
                trocoPara);
            if (okPdv && await EstadoApiEhFinalizado(pedidoId))
                return true;
            if (!okPdv)
                Logger.Warning($"Delivery sync: finalizar-pdv pedido {pedidoId}: {erroPdv}", "PedidoDeliverySync");
        }

        // Re-run because a failed PDV attempt may leave the order still at "novo".
        await GarantirEstadosAntesDeFinalizarAsync(pedidoId);

        var (ok, erro) = await _api.FinalizarPedidoDeliveryAsync(pedidoId, tipoPagamento, motoboyId, trocoPara);
        if (ok && await EstadoApiEhFinalizado(pedidoId))
            return true;
        if (!ok)
            Logger.Warning($"Delivery sync: finalizar pedido {pedidoId}: {erro}", "PedidoDeliverySync");

        var (okEstado, erroEstado) = await _api.AtualizarEstadoPedidoDeliveryAsync(pedidoId, "finalizado");
        if (okEstado && await EstadoApiEhFinalizado(pedidoId))
            return true;
        if (!okEstado)
            Logger.Warning($"Delivery sync: PUT finalizado pedido {pedidoId}: {erroEstado}", "PedidoDeliverySync");

        return false;
    }

    /// <summary>
    /// A missing order normalises to an empty string and so counts as not finalized.
    /// </summary>
    private async Task<bool> EstadoApiEhFinalizado(int pedidoId)
    {
        var detalhe = await _api.BuscarPedidoDeliveryAsync(pedidoId);
        return NormalizarEstado(detalhe?.Pedido?.Estado) == "finalizado";
    }

    /// <summary>
    /// Null becomes empty, then it is trimmed and lower-cased, so " Finalizado " compares equal to
    /// "finalizado".
    /// </summary>
    private static string NormalizarEstado(string? estado) =>
        (estado ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Fails only when the order cannot be fetched. Finalized or cancelled orders need nothing;
    /// "novo" is approved first; any other state is left as it is.
    /// </summary>
    private async Task<bool> GarantirEstadosAntesDeFinalizarAsync(int pedidoId)
    {
        var detalhe = await _api.BuscarPedidoDeliveryAsync(pedidoId);
        if (detalhe?.Pedido == null)
        {
            Logger.Warning($"Delivery sync: pedido {pedidoId} não encontrado na API", "PedidoDeliverySync");
            return false;
        }

        var estado = (detalhe.Pedido.Estado ?? "").Trim().ToLowerInvariant();
        if (estado is "finalizado" or "cancelado")
            return true;

        if (estado == "novo")
            return await GarantirEstadoApiAsync(pedidoId, "aprovado");

        return true;
    }

    /// <summary>
    /// Returns true when the API already has the desired state. An approval request on a finalized
    /// or cancelled order also returns true, so the state is never moved back. Otherwise it sends
    /// the desired state and returns whether the API accepted it.
    /// </summary>
    private async Task<bool> GarantirEstadoApiAsync(int pedidoId, string estadoDesejado)
    {
        var detalhe = await _api.BuscarPedidoDeliveryAsync(pedidoId);
        if (detalhe?.Pedido == null)
            return false;

        var estadoApi = (detalhe.Pedido.Estado ?? "").Trim().ToLowerInvariant();
        var desejado = estadoDesejado.Trim().ToLowerInvariant();

        if (estadoApi == desejado)
            return true;

        if (desejado == "aprovado"
            && estadoApi is "finalizado" or "cancelado")
        {
            return true;
        }

        if (desejado == "aprovado" && estadoApi == "novo")
        {
            var (ok, erro) = await _api.AtualizarEstadoPedidoDeliveryAsync(pedidoId, "aprovado");
            if (!ok)
            {
                Logger.Warning($"Delivery sync: aprovar pedido {pedidoId} na API: {erro}", "PedidoDeliverySync");
                return false;
            }
            return true;
        }

        var (okEstado, erroEstado) = await _api.AtualizarEstadoPedidoDeliveryAsync(pedidoId, estadoDesejado);
        if (!okEstado)
        {
            Logger.Warning($"Delivery sync: estado {estadoDesejado} pedido {pedidoId}: {erroEstado}", "PedidoDeliverySync");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unknown row types are removed and reported as success, so they never count toward the
    /// failure limit.
    /// </summary>
    private static bool RemoverInvalido(DatabaseHelper db, DatabaseHelper.DeliveryFilaSyncRow row)
    {
        db.DeliveryFilaRemover(row.Id);
        return true;
    }

    /// <summary>
    /// Only positive customer ids are checked; an unknown customer clears both the customer and the
    /// address id, since the address belongs to that customer.
    /// </summary>
    private async Task ValidarClienteIdApiAsync(PedidoDeliveryAberturaDados dados)
    {
        if (dados.ClienteId is not > 0)
            return;
        var clienteApi = await _api.GetClienteByIdAsync(dados.ClienteId.Value);
        if (clienteApi == null)
        {
            dados.ClienteId = null;
            dados.EnderecoId = null;
        }
    }

    /// <summary>
    /// True when the id itself is in the set, or when it resolves to a different local id that is
    /// in the set.
    /// </summary>
    private static bool PedidoDeveSerIgnorado(
        int pedidoId,
        IReadOnlySet<int> ignorarPedidoIds,
        DatabaseHelper db)
    {
        if (ignorarPedidoIds.Contains(pedidoId))
            return true;
        var resolvido = db.ResolverPedidoDeliveryIdLocal(pedidoId);
        return resolvido != pedidoId && ignorarPedidoIds.Contains(resolvido);
    }

    /// <summary>
    /// Payload of ADD_ITEM rows; a negative TempItemId marks an item that exists only locally until
    /// the API assigns its id.
    /// </summary>
    private sealed class DeliveryFilaAddItemPayload
    {
        public int TempItemId { get; set; }
        public int ProdutoId { get; set; }
        public int? VariacaoId { get; set; }
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal SubTotal { get; set; }
        public string? Observacao { get; set; }
        public List<int>? AdicionaisIds { get; set; }
        public int? TamanhoId { get; set; }
        public List<int>? Sabores { get; set; }
    }

    /// <summary>
    /// A negative ItemId means the item never reached the API.
    /// </summary>
    private sealed class DeliveryFilaRemoveItemPayload
    {
        public int ItemId { get; set; }
    }

    /// <summary>
    /// Payload of ATUALIZAR_ESTADO rows; only Estado is passed to the API.
    /// </summary>
    private sealed class DeliveryFilaEstadoPayload
    {
        public string Estado { get; set; } = "";
        public string? Motivo { get; set; }
    }

    private sealed class DeliveryFilaDescontoPayload
    {
        public decimal Desconto { get; set; }
        public decimal DescontoPercentual { get; set; }
    }

    private sealed class DeliveryFilaTaxaEntregaPayload
    {
        /// <summary>
        /// Maps the snake_case key in the queued JSON to this property.
        /// </summary>
        [JsonProperty("valor_entrega")]
        public decimal ValorEntrega { get; set; }
    }

    private sealed class DeliveryFilaFinalizarPayload
    {
        public string TipoPagamento { get; set; } = "";
        public int? MotoboyId { get; set; }
        public decimal? TrocoPara { get; set; }
        public decimal? ValorComissao { get; set; }
    }

    /// <summary>
    /// Same fields as the FINALIZAR payload, used with the PDV finalize endpoint.
    /// </summary>
    private sealed class DeliveryFilaFinalizarPdvPayload
    {
        public string TipoPagamento { get; set; } = "";
        public int? MotoboyId { get; set; }
        public decimal? TrocoPara { get; set; }
    }
}
