/*
 * Pulls catalog, company and configuration data from the back-office API into the local database,
 * and pushes locally queued sales, NF-e, table and delivery queues back up, reporting progress
 * through an optional status callback. SincronizarTudoAsync runs every step in a fixed sequence;
 * the steps defined here catch their own exceptions, so one failure is logged and the sequence
 * goes on. SincronizarDoZeroAsync first wipes the local base, then only downloads, and stops early
 * only when products or customers are missing. Session values in Sessao (company id, base URL,
 * token, user id) and the PedidoDeliverySyncGate flag decide whether the queue steps run. Issuer
 * data from the API is merged field by field over the local record before saving, and pending
 * coupons are sent only when they belong to the session user's open cash register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Application.DTOs.ListaPreco;
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Stateless helper: all state comes from Sessao, the ApiClient and the DatabaseHelper passed in,
/// so the methods can be called from any screen that holds those.
/// </summary>
public static class Sincronizacao
{
    /// <summary>
    /// Incremental sync with no up-front connection check; each step decides for itself. Downloads
    /// of products, issuer and natures of operation run before coupons and NF-e are sent, so the
    /// local fiscal data read while building outgoing sales is the freshly downloaded one.
    /// </summary>
    public static async Task SincronizarTudoAsync(
        ApiClient api,
        DatabaseHelper db,
        Action<string>? status = null,
        ICaixaService? caixaService = null)
    {
        // Any result of the endpoint diagnosis is ignored here; the sync continues whatever it
        // finds.
        status?.Invoke("Testando endpoints da API...");
        await api.DiagnosticarEndpointsSincronizacaoAsync();

        // The boolean result is ignored here, unlike in SincronizarDoZeroAsync, so a failed
        // product download does not stop the uploads that follow.
        await SincronizarProdutosAsync(api, db, status);
        await SincronizarEmitenteDaRetaguardaAsync(api, db, status);
        await SincronizarNaturezasOperacaoAsync(api, db, status);

        // When caixaService is null no open cash register can be found, so
        // EnviarCuponsPendentesAsync only reports the pending count and sends nothing.
        await EnviarCuponsPendentesAsync(api, db, status, caixaService);

        // NF-e autorizadas localmente -> gravar em notas_saida e vincular na venda da API
        await EnviarNfesPendentesAsync(api, db, status);

        // Orcamentos (criacao + mudanca de status) pendentes
        await NovoOrcamentoViewModel.SincronizarPendentesAsync(api, db);

        await SincronizarGarconsAsync(api, db, status);
        await SincronizarImpressorasAsync(api, db, status);
        await SincronizarAdicionaisAsync(api, db, status);
        await SincronizarPizzaAsync(api, db, status);
        // The table queue is pushed before the server's table list is fetched and saved by
        // SincronizarLayoutMesasAsync.
        await EnviarFilaMesasAsync(api, db, status);
        await SincronizarLayoutMesasAsync(api, db, status);
        // Skipped while a delivery order is being edited; EnviarFilaDeliveryAsync checks the same
        // gate again on its own, twice.
        if (!PedidoDeliverySyncGate.EmEdicao)
            await EnviarFilaDeliveryAsync(api, db, status);

        status?.Invoke("Enviando auditoria...");
        await AuditoriaService.EnviarPendentesAsync();

        status?.Invoke("Sincronizando enquetes...");
        await EnqueteService.SincronizarAsync(db);
    }

    /// <summary>
    /// Limpa os dados locais e baixa tudo de novo da retaguarda.
    /// Use quando a base local está corrompida ou fora de sincronia.
    /// </summary>
    public static async Task<(bool sucesso, string mensagem)> SincronizarDoZeroAsync(ApiClient api, DatabaseHelper db, Action<string>? status = null)
    {
        // Checked before anything destructive, so an open delivery edit never sees its data
        // cleared underneath it.
        if (PedidoDeliverySyncGate.EmEdicao)
            return (false, "Feche o pedido delivery em edição antes de sincronizar do zero.");

        // The connection is verified before LimparParaSincronizacaoDoZero, so the local base is
        // not cleared when the back office is unreachable at this point.
        if (!await api.VerificarConexaoAsync())
            return (false, "Sem conexão com a retaguarda. Verifique internet, URL e token.");

        status?.Invoke("Testando endpoints da API...");
        await api.DiagnosticarEndpointsSincronizacaoAsync();

        try
        {
            status?.Invoke("Limpando base local...");
            // From here on the local base starts empty; any early return or exception below leaves
            // it partly filled, which is why the product failure message asks for another full
            // sync.
            db.LimparParaSincronizacaoDoZero();

            status?.Invoke("Baixando produtos, clientes e cadastros...");
            // Only products and customers are mandatory: SincronizarProdutosAsync returns false on
            // no connection, on an exception, or when either list came back null.
            if (!await SincronizarProdutosAsync(api, db, status))
                return (false, "Produtos ou clientes não foram baixados da retaguarda. A base local está incompleta; sincronize do zero de novo.");

            status?.Invoke("Atualizando emitente e numeração NFC-e/NF-e...");
            var emitenteResult = await SincronizarEmitenteDaRetaguardaAsync(api, db, status);
            // An issuer failure is only reported; the method still ends with success.
            if (!emitenteResult.ok)
                status?.Invoke($"⚠ Emitente: {emitenteResult.mensagem}");

            await SincronizarNaturezasOperacaoAsync(api, db, status);

            // This path only downloads: pending coupons, NF-e, quotes, table and delivery queues,
            // audit and polls are not sent after the wipe.
            status?.Invoke("Sincronizando garçons, impressoras e adicionais...");
            await SincronizarGarconsAsync(api, db, status);
            await SincronizarImpressorasAsync(api, db, status);
            await SincronizarAdicionaisAsync(api, db, status);
            await SincronizarPizzaAsync(api, db, status);

            status?.Invoke("Sincronizando layout de mesas...");
            await SincronizarLayoutMesasAsync(api, db, status);

            status?.Invoke("✓ Base local recriada a partir da retaguarda");
            return (true, "Sincronização do zero concluída. Produtos, clientes e cadastros foram baixados da retaguarda.");
        }
        catch (Exception ex)
        {
            Logger.Error("Erro na sincronização do zero", ex, "Sincronizacao");
            // Most sync steps catch their own errors, so they do not reach this handler.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns silently when the company id, base URL or connection is missing, unlike
    /// SincronizarLayoutMesasAsync, which reports those cases. Errors are logged and reported,
    /// never rethrown.
    /// </summary>
    private static async Task EnviarFilaMesasAsync(ApiClient api, DatabaseHelper db, Action<string>? status = null)
    {
        try
        {
            var empId = Sessao.WebEmpId;
            if (empId <= 0 || string.IsNullOrWhiteSpace(Sessao.BaseURL))
                return;

            if (!await api.VerificarConexaoAsync())
                return;

            // A separate MesaApiService is built from Sessao values; the passed ApiClient is used
            // only for the connection check.
            var mesaApi = new MesaApiService(Sessao.BaseURL, empId, Sessao.Token);
            status?.Invoke("Enviando fila de mesas/comandas...");
            // The message is shown only on failure, and a blank failure message produces no status
            // line at all.
            var (ok, msg) = await mesaApi.ProcessarFilaMesasAsync(db);
            if (ok)
                status?.Invoke("✓ Fila de mesas enviada");
            else if (!string.IsNullOrWhiteSpace(msg))
                status?.Invoke("⚠ Mesas: " + msg);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao enviar fila de mesas", ex, "Sincronizacao");
            status?.Invoke("⚠ Mesas: " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads the table list and the service-fee setting; public so it can be run outside the
    /// full sync.
    /// </summary>
    public static async Task SincronizarLayoutMesasAsync(ApiClient api, DatabaseHelper db, Action<string>? status = null)
    {
        try
        {
            var empId = Sessao.WebEmpId;
            if (empId <= 0 || string.IsNullOrWhiteSpace(Sessao.BaseURL))
            {
                status?.Invoke("⚠ Mesas: empresa ou URL da API não configurada");
                return;
            }

            if (!await api.VerificarConexaoAsync())
            {
                status?.Invoke("⚠ Mesas: sem conexão");
                return;
            }

            var mesaApi = new MesaApiService(Sessao.BaseURL, empId, Sessao.Token);
            status?.Invoke("Sincronizando layout de mesas...");
            var mesas = await mesaApi.BuscarMesasAsync();
            // ConfigTaxaServidor is read only after BuscarMesasAsync returns, and it is saved
            // independently of the table list, so a fee setting is stored even when no tables come
            // back.
            if (mesaApi.ConfigTaxaServidor is { } taxa)
                db.SalvarConfigTaxa(taxa.Percentual, taxa.Ativa);
            // A null or empty list leaves the local tables untouched and shows no message.
            if (mesas != null && mesas.Count > 0)
            {
                db.SalvarMesas(mesas);
                status?.Invoke($"✓ {mesas.Count} mesa(s) atualizadas");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar layout de mesas", ex, "Sincronizacao");
            status?.Invoke("⚠ Mesas: " + ex.Message);
        }
    }

    /// <summary>
    /// Exceptions here are only shown through status, not logged.
    /// </summary>
    private static async Task EnviarFilaDeliveryAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            if (PedidoDeliverySyncGate.EmEdicao)
            {
                status?.Invoke("⚠ Pedidos delivery: sync adiada (pedido em edição)");
                return;
            }

            if (!await api.VerificarConexaoAsync())
                return;

            status?.Invoke("Enviando fila de pedidos delivery...");
            var sync = new PedidoDeliverySyncService(api);
            // Neighbourhoods are also synced inside SincronizarProdutosAsync, so a full sync
            // fetches them twice.
            await sync.SincronizarBairrosAsync(db);
            // The gate is read again because other code can run while the neighbourhood await is
            // pending; the queue is processed only if no order is in edit at this moment.
            if (PedidoDeliverySyncGate.EmEdicao)
            {
                status?.Invoke("⚠ Pedidos delivery: sync adiada (pedido em edição)");
                return;
            }

            var (ok, msg) = await sync.ProcessarFilaAsync(db);
            if (ok)
                status?.Invoke("✓ Fila de pedidos delivery enviada");
            else if (!string.IsNullOrWhiteSpace(msg))
                status?.Invoke("⚠ Delivery: " + msg);
        }
        catch (Exception ex)
        {
            status?.Invoke("⚠ Delivery: " + ex.Message);
        }
    }

    /// <summary>False when products or customers were not downloaded.</summary>
    private static async Task<bool> SincronizarProdutosAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            // No connection counts as failure, which makes SincronizarDoZeroAsync abort with its
            // incomplete-base message.
            if (!await api.VerificarConexaoAsync())
            {
                status?.Invoke("⚠ Sem conexão — produtos não atualizados");
                return false;
            }

            status?.Invoke("Sincronizando produtos...");

            // As 3 requisições não dependem entre si: dispara em paralelo
            var produtosTask = api.BuscarProdutosAsync();
            var clientesTask = api.BuscarClientesAsync();
            var tiposPagTask = api.GetTiposPagamentoAsync();
            // If any of the three requests throws, awaiting WhenAll throws too and the catch
            // returns false before anything has been saved; the awaits below only read already
            // finished tasks.
            await Task.WhenAll(produtosTask, clientesTask, tiposPagTask);

            var produtos = await produtosTask;
            // Null products skip the save, variations, grade and image steps; customers and the
            // rest still run, but the method returns false at the end.
            if (produtos != null)
            {
                await db.SalvarProdutosAsync(produtos, (atual, total) =>
                    status?.Invoke($"Salvando produtos... {atual}/{total}"));
                status?.Invoke($"✓ {produtos.Count} produto(s) atualizados");

                status?.Invoke("Sincronizando variações de produtos...");
                // Session company id first, local company id when the session has none; e.g.
                // WebEmpId 0 and local id 7 give 7.
                var empVar = Sessao.WebEmpId > 0 ? Sessao.WebEmpId : db.ObterEmpresaIdLocal();
                var variacoes = await api.BuscarVariacoesProdutosAsync(empVar);
                // A non-null but empty variations list is still saved and then falls through to
                // the legacy grade endpoint; a null list skips the save and also goes to the
                // grade.
                if (variacoes != null)
                    db.SincronizarProdutoVariacoes(variacoes);
                if (variacoes != null && variacoes.Count > 0)
                {
                    status?.Invoke($"✓ {variacoes.Count} variação(ões) atualizadas");
                }
                else
                {
                    var grade = await api.BuscarGradeProdutosAsync(empVar);
                    if (grade.Count > 0)
                    {
                        var vincLegado = db.AtualizarGradeProdutos(grade);
                        status?.Invoke($"✓ Grade/variação legado: {vincLegado} produto(s)");
                    }
                    else
                    {
                        status?.Invoke("⚠ Variações não retornadas pela API");
                    }
                }

                // Distinct, non-blank image URLs only; the pre-download task is discarded, so this
                // sync neither waits for it nor sees its errors.
                var urls = produtos.Where(p => !string.IsNullOrWhiteSpace(p.ImgApp))
                    .Select(p => p.ImgApp!).Distinct().ToList();
                if (urls.Count > 0)
                    _ = Task.Run(() => ImagemCache.PreBaixar(urls)); // baixa no fundo
            }

            status?.Invoke("Sincronizando clientes...");
            // clientesTask was started at the top, so the customer list saved below was fetched
            // before ClienteSyncService ran.
            var clienteSync = new ClienteSyncService(api);
            await clienteSync.EnviarPendentesAsync(db, status);

            status?.Invoke("Sincronizando bairros de entrega...");
            var pedidoDeliverySync = new PedidoDeliverySyncService(api);
            await pedidoDeliverySync.SincronizarBairrosAsync(db);
            // The count comes from the local cache after the sync, so it reflects what is stored,
            // not what the API returned.
            var bairrosDelivery = db.ListarBairrosDeliveryCache().Count;
            if (bairrosDelivery > 0)
                status?.Invoke($"✓ {bairrosDelivery} bairro(s) de entrega atualizados");

            var clientes = await clientesTask;
            if (clientes != null)
            {
                db.SalvarClientes(clientes);
                status?.Invoke($"✓ {clientes.Count} cliente(s) atualizados");
            }

            status?.Invoke("Sincronizando formas de pagamento...");
            var tiposPag = await tiposPagTask;
            if (tiposPag != null)
            {
                db.SalvarTiposPagamento(tiposPag);
                status?.Invoke($"✓ {tiposPag.Count} forma(s) de pagamento atualizadas");
            }

            // Price lists use only the local company id, not Sessao.WebEmpId as the variations
            // step does; a local id of zero or less skips them.
            var empLista = db.ObterEmpresaIdLocal();
            if (empLista > 0)
            {
                status?.Invoke("Sincronizando listas de preço...");
                var listas = await api.BuscarListasPrecoAsync(empLista);
                if (listas != null)
                {
                    db.SalvarListasPreco(empLista, listas);
                    status?.Invoke($"✓ {listas.Count} lista(s) de preço atualizadas");
                }
            }
            // Null payment types or price lists do not affect the result, but an exception in any
            // step, including those, makes it false through the catch.
            return produtos != null && clientes != null;
        }
        catch (Exception ex)
        {
            Logger.Error("Erro na sincronização de produtos", ex, "Sincronizacao");
            status?.Invoke("Erro ao atualizar produtos: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the ok flag, a message and the issuer as read back from the local database after
    /// merging, or the API copy when that read returns nothing. Cities are synced first so the
    /// local city lookups during persistence use the latest list.
    /// </summary>
    public static async Task<(bool ok, string mensagem, Emitente? emitente)> SincronizarEmitenteDaRetaguardaAsync(
        ApiClient api,
        DatabaseHelper db,
        Action<string>? status = null,
        int? empresaId = null)
    {
        try
        {
            status?.Invoke("Sincronizando emitente...");
            // City errors are caught inside SincronizarCidadesLocalAsync, so they never stop the
            // issuer update.
            await SincronizarCidadesLocalAsync(api, db, status);
            var emitente = await api.GetEmitenteAsync();
            if (emitente == null)
            {
                const string msgFalha = "Emitente não atualizado — a API não retornou dados (verifique token, cadastro da empresa e log).";
                status?.Invoke("⚠ " + msgFalha);
                return (false, msgFalha, null);
            }

            PersistirEmitenteLocal(db, emitente);
            db.HidratarCidadeEmitente(emitente);
            // Reloading the saved record makes the returned and displayed issuer include local
            // fields kept by the merge, not only the API payload.
            var emitenteSalvo = db.GetEmitente();
            if (emitenteSalvo != null)
                emitente = emitenteSalvo;

            var nome = emitente.NomeFantasia ?? emitente.Nome ?? "Empresa";
            status?.Invoke("✓ Emitente atualizado: " + nome);

            if (!string.IsNullOrWhiteSpace(emitente.Logo))
            {
                try
                {
                    status?.Invoke("Baixando logo da empresa...");
                    var logoBytes = await api.DownloadLogoAsync(emitente.Logo);
                    if (logoBytes != null && logoBytes.Length > 0)
                    {
                        // The file name keeps the logo's extension: a Logo ending in "marca.png"
                        // is written as logo.png in the data directory; with no extension it
                        // becomes logo.jpeg.
                        var ext = Path.GetExtension(emitente.Logo);
                        if (string.IsNullOrEmpty(ext)) ext = ".jpeg";
                        var logoPath = Path.Combine(ApplicationConstants.GetDataDirectory(), "logo" + ext);
                        await File.WriteAllBytesAsync(logoPath, logoBytes);
                    }
                }
                catch (Exception logoEx)
                {
                    // A logo failure is only a warning; the issuer still counts as synced.
                    Logger.Warning($"Erro ao baixar logo do emitente: {logoEx.Message}", "Sincronizacao");
                }
            }

            // Company id priority: the explicit argument, then Sessao.WebEmpId, then the issuer
            // id. E.g. empresaId null, WebEmpId 0, emitente.Id 12 gives 12; an explicit 0 is also
            // replaced by the issuer id.
            var empIdResolvido = empresaId ?? Sessao.WebEmpId;
            if (empIdResolvido <= 0 && emitente.Id > 0)
                empIdResolvido = emitente.Id;
            var configGeral = await api.GetConfigGeralAsync(empIdResolvido);
            // A null general config leaves the local one as it was.
            if (configGeral != null)
                db.SalvarConfigGeral(configGeral);

            return (true, "Empresa sincronizada: " + nome, emitente);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar emitente", ex, "Sincronizacao");
            var msgErro = "Erro ao atualizar emitente: " + ex.Message;
            status?.Invoke(msgErro);
            return (false, msgErro, null);
        }
    }

    /// <summary>
    /// Failures are logged and reported but never propagate, so the issuer sync always continues
    /// after this call.
    /// </summary>
    private static async Task SincronizarCidadesLocalAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando cidades...");
            var cidades = await api.GetCidadesAsync();
            if (cidades != null && cidades.Count > 0)
            {
                db.SalvarCidades(cidades);
                status?.Invoke($"✓ {cidades.Count} cidade(s) atualizadas");
            }
            else
            {
                status?.Invoke("⚠ Cidades não retornadas pela API");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"Erro ao sincronizar cidades: {ex.Message}", "Sincronizacao");
            status?.Invoke("⚠ Cidades: " + ex.Message);
        }
    }

    /// <summary>
    /// Order: align the city, resolve the id, load the local record, merge, save, remove other
    /// issuers by id, then refresh NFC-e and NF-e numbering. The caller's object is mutated by the
    /// first two steps only, since the merge produces a new instance.
    /// </summary>
    public static void PersistirEmitenteLocal(DatabaseHelper db, Emitente emitente)
    {
        NormalizarCidadeAntesDeSalvar(db, emitente);

        // An issuer without id takes the local company id when there is one.
        if (emitente.Id <= 0)
        {
            var empId = db.ObterEmpresaIdLocal();
            if (empId > 0)
                emitente.Id = empId;
        }

        // Looks up by id first and falls back to whatever GetEmitente returns, so a local record
        // stored under a different id can still be merged.
        Emitente? local = emitente.Id > 0
            ? db.GetEmitentePorId(emitente.Id) ?? db.GetEmitente()
            : db.GetEmitente();

        if (local != null)
            emitente = MesclarEmitente(local, emitente);

        // Last id fallback: a positive local id, else 1. E.g. no API id, no local company id and
        // no local record give id 1. This is set on the merged copy, not on the caller's object.
        if (emitente.Id <= 0)
            emitente.Id = local?.Id > 0 ? local.Id : 1;

        db.SalvarEmitente(emitente);
        db.RemoverEmitentesExceto(emitente.Id);
        // A failure in NFC-e numbering propagates to the caller, while an NF-e numbering failure
        // below is only logged.
        db.SincronizarControleNfceDoEmitente(emitente);
        try
        {
            db.SincronizarControleNfeDoEmitente(emitente);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar numeração NF-e do emitente", ex, "Sincronizacao");
        }
    }

    /// <summary>
    /// Dados fiscais da retaguarda (cidade, IE, tributação, etc.) têm prioridade;
    /// valores locais são preservados quando a API retorna null/zero ou omite o campo.
    /// </summary>
    private static Emitente MesclarEmitente(Emitente local, Emitente api)
    {
        // A nullable int counts only when positive: an API value of null, 0 or negative keeps the
        // local one, e.g. API 0 and local 42 give 42.
        static int? CoalescePosInt(int? apiVal, int? localVal)
        {
            if (apiVal is > 0)
                return apiVal;
            return localVal;
        }

        // Per field kind: strings use CoalesceTexto (blank API value keeps local, non-blank is
        // trimmed); fields merged with ?? take any non-null API value, so an API 0 replaces a
        // local 150 in a numbering counter; Status, Ambiente and LimiteCadastroEmpresas treat 0 as
        // missing; dates treat default as missing. The nested Cidade is taken whole from whichever
        // side is non-null.
        return new Emitente
        {
            Id = api.Id > 0 ? api.Id : local.Id,
            Nome = CoalesceTexto(api.Nome, local.Nome),
            NomeFantasia = CoalesceTexto(api.NomeFantasia, local.NomeFantasia),
            CpfCnpj = CoalesceTexto(api.CpfCnpj, local.CpfCnpj),
            AutXml = CoalesceTexto(api.AutXml, local.AutXml),
            Ie = CoalesceTexto(api.Ie, local.Ie),
            Email = CoalesceTexto(api.Email, local.Email),
            Celular = CoalesceTexto(api.Celular, local.Celular),
            Status = api.Status != 0 ? api.Status : local.Status,
            Cep = CoalesceTexto(api.Cep, local.Cep),
            Rua = CoalesceTexto(api.Rua, local.Rua),
            Numero = CoalesceTexto(api.Numero, local.Numero),
            Bairro = CoalesceTexto(api.Bairro, local.Bairro),
            Complemento = CoalesceTexto(api.Complemento, local.Complemento),
            CidadeId = CoalescePosInt(api.CidadeId, local.CidadeId),
            NumeroUltimaNfeProducao = api.NumeroUltimaNfeProducao ?? local.NumeroUltimaNfeProducao,
            NumeroUltimaNfeHomologacao = api.NumeroUltimaNfeHomologacao ?? local.NumeroUltimaNfeHomologacao,
            NumeroSerieNfe = api.NumeroSerieNfe ?? local.NumeroSerieNfe,
            NumeroUltimaNfceProducao = api.NumeroUltimaNfceProducao ?? local.NumeroUltimaNfceProducao,
            NumeroUltimaNfceHomologacao = api.NumeroUltimaNfceHomologacao ?? local.NumeroUltimaNfceHomologacao,
            NumeroSerieNfce = api.NumeroSerieNfce ?? local.NumeroSerieNfce,
            NumeroUltimaCteProducao = api.NumeroUltimaCteProducao ?? local.NumeroUltimaCteProducao,
            NumeroUltimaCteHomologacao = api.NumeroUltimaCteHomologacao ?? local.NumeroUltimaCteHomologacao,
            NumeroSerieCte = api.NumeroSerieCte ?? local.NumeroSerieCte,
            NumeroUltimaMdfeProducao = api.NumeroUltimaMdfeProducao ?? local.NumeroUltimaMdfeProducao,
            NumeroUltimaMdfeHomologacao = api.NumeroUltimaMdfeHomologacao ?? local.NumeroUltimaMdfeHomologacao,
            NumeroSerieMdfe = api.NumeroSerieMdfe ?? local.NumeroSerieMdfe,
            NumeroUltimaNfse = api.NumeroUltimaNfse ?? local.NumeroUltimaNfse,
            NumeroSerieNfse = api.NumeroSerieNfse ?? local.NumeroSerieNfse,
            Csc = CoalesceTexto(api.Csc, local.Csc),
            CscId = CoalesceTexto(api.CscId, local.CscId),
            Ambiente = api.Ambiente != 0 ? api.Ambiente : local.Ambiente,
            Tributacao = CoalesceTexto(api.Tributacao, local.Tributacao),
            TokenIbpt = CoalesceTexto(api.TokenIbpt, local.TokenIbpt),
            LimiteCadastroEmpresas = api.LimiteCadastroEmpresas != 0 ? api.LimiteCadastroEmpresas : local.LimiteCadastroEmpresas,
            PercApCred = CoalesceTexto(api.PercApCred, local.PercApCred),
            ExclusaoIcmsPisCofins = api.ExclusaoIcmsPisCofins ?? local.ExclusaoIcmsPisCofins,
            ObservacaoPadraoNfe = CoalesceTexto(api.ObservacaoPadraoNfe, local.ObservacaoPadraoNfe),
            ObservacaoPadraoNfce = CoalesceTexto(api.ObservacaoPadraoNfce, local.ObservacaoPadraoNfce),
            MensagemAproveitamentoCredito = CoalesceTexto(api.MensagemAproveitamentoCredito, local.MensagemAproveitamentoCredito),
            DiaVencimentoBoleto = api.DiaVencimentoBoleto ?? local.DiaVencimentoBoleto,
            ReceberComBoleto = api.ReceberComBoleto ?? local.ReceberComBoleto,
            AsaasId = CoalesceTexto(api.AsaasId, local.AsaasId),
            Cidade = api.Cidade ?? local.Cidade,
            CreatedAt = api.CreatedAt != default ? api.CreatedAt : local.CreatedAt,
            UpdatedAt = api.UpdatedAt != default ? api.UpdatedAt : local.UpdatedAt,
            Logo = CoalesceTexto(api.Logo, local.Logo)
        };
    }

    /// <summary>
    /// Makes Cidade and CidadeId agree by filling the missing side: Cidade.Id 0 with CidadeId 5
    /// gives Cidade.Id 5; Cidade.Id 5 with CidadeId null gives CidadeId 5. When both are positive
    /// but differ, neither changes.
    /// </summary>
    private static void NormalizarCidadeAntesDeSalvar(DatabaseHelper db, Emitente emitente)
    {
        if (emitente.Cidade != null)
        {
            if (emitente.Cidade.Id <= 0 && emitente.CidadeId.HasValue && emitente.CidadeId.Value > 0)
                emitente.Cidade.Id = emitente.CidadeId.Value;
            else if (emitente.Cidade.Id > 0 && (!emitente.CidadeId.HasValue || emitente.CidadeId.Value <= 0))
                emitente.CidadeId = emitente.Cidade.Id;

            // The embedded city is stored locally only when it has a positive id or a non-blank
            // code.
            if (emitente.Cidade.Id > 0 || !string.IsNullOrWhiteSpace(emitente.Cidade.Codigo))
                db.SalvarCidades(new List<Cidade> { emitente.Cidade });
        }
        else if (emitente.CidadeId.HasValue && emitente.CidadeId.Value > 0)
        {
            // Without an embedded city, the city is loaded from the local table by CidadeId, which
            // is why cities are synced before the issuer.
            emitente.Cidade = db.BuscarCidadePorId(emitente.CidadeId.Value);
        }
    }

    /// <summary>
    /// Forwards with the default empresaId and drops the returned tuple.
    /// </summary>
    private static async Task SincronizarEmitenteAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
        => await SincronizarEmitenteDaRetaguardaAsync(api, db, status);

    /// <summary>
    /// Sends unsent coupons as pending sales, limited to the session user's open cash register;
    /// coupons of other registers stay queued. Exceptions are logged but produce no status message.
    /// </summary>
    public static async Task EnviarCuponsPendentesAsync(ApiClient api, DatabaseHelper db, Action<string>? status, ICaixaService? caixaService)
    {
        try
        {
            var usuarioSessaoId = Sessao.UsuarioID;
            if (usuarioSessaoId <= 0)
            {
                status?.Invoke("⚠ Usuário não identificado — cupons pendentes não enviados");
                return;
            }

            // A null caixaService yields no open register, which ends the method after reporting
            // the pending count.
            var caixaAberto = caixaService?.BuscarCaixaAberto(usuarioSessaoId);
            if (caixaAberto == null)
            {
                var pendentesSemCaixa = db.BuscarCupomNaoEnviados().Count;
                if (pendentesSemCaixa > 0)
                    status?.Invoke($"⚠ Caixa fechado — {pendentesSemCaixa} cupom(ns) pendente(s). Abra o caixa da sessão correta para sincronizar.");
                return;
            }

            // A blank opening time falls back to today at 00:00:00, in the same yyyy-MM-dd
            // HH:mm:ss form.
            var dataAberturaCaixa = !string.IsNullOrWhiteSpace(caixaAberto.CreatedAt)
                ? caixaAberto.CreatedAt
                : DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00";

            // Coupons of other registers are only counted and warned about; nothing here sends or
            // discards them.
            var foraDoCaixa = db.ContarCupomNaoEnviadosForaDoCaixa(caixaAberto.Id, dataAberturaCaixa, usuarioSessaoId);
            if (foraDoCaixa > 0)
            {
                status?.Invoke($"⚠ {foraDoCaixa} cupom(ns) de caixa anterior ignorado(s) para evitar cruzamento");
                Logger.Warning($"{foraDoCaixa} cupom(ns) pendente(s) de outro caixa não serão enviados (caixa aberto ID {caixaAberto.Id})", "Sincronizacao");
            }

            var cupons = db.BuscarCupomNaoEnviadosDoCaixa(caixaAberto.Id, dataAberturaCaixa);

            if (cupons.Count == 0)
                return;

            // The result of registering the opening only changes the status message; sending
            // continues either way.
            if (caixaService != null)
            {
                status?.Invoke("Sincronizando caixa na retaguarda...");
                if (caixaService.SincronizarAberturaPendente(usuarioSessaoId))
                    status?.Invoke("✓ Caixa sincronizado — enviando vendas desta sessão");
                else
                    status?.Invoke("⚠ Caixa não sincronizado na API — vendas podem ser rejeitadas");
            }

            status?.Invoke($"Enviando {cupons.Count} cupom(ns) do caixa {caixaAberto.Id}...");
            foreach (var cupom in cupons)
            {
                // Second filter on top of the database query: a coupon is still skipped when its
                // CaixaId differs or, lacking one, when it is dated before the opening.
                if (!CupomPertenceAoCaixaAberto(cupom, caixaAberto, dataAberturaCaixa, out var motivoIgnorar))
                {
                    status?.Invoke($"Cupom {cupom.NumeroCupom} ignorado — {motivoIgnorar}");
                    continue;
                }

                // After this check usuarioId always equals caixaAberto.UsuarioId, because any
                // other value is skipped just below.
                var usuarioId = ResolverUsuarioIdCupom(cupom, caixaAberto.UsuarioId);
                if (usuarioId <= 0)
                {
                    status?.Invoke($"Cupom {cupom.NumeroCupom} ignorado — operador não identificado");
                    continue;
                }

                if (usuarioId != caixaAberto.UsuarioId)
                {
                    status?.Invoke($"Cupom {cupom.NumeroCupom} ignorado — operador diferente do caixa aberto");
                    continue;
                }

                // Only one of the two can be non-zero: subtotal 100 and total 90 give desconto 10,
                // acrescimo 0; subtotal 100 and total 105 give desconto 0, acrescimo 5.
                var subtotal = cupom.Subtotal;
                var total = cupom.Total;
                var desconto = subtotal > total ? subtotal - total : 0;
                var acrescimo = total > subtotal ? total - subtotal : 0;

                var venda = MontarVendaPendente(cupom, usuarioId, desconto, acrescimo);
                db.EnriquecerVendaComDadosFiscaisNfce(venda, cupom.Id);

                var ok = await api.PostVendaPendenteAsync(venda, cupom.Id);
                // On failure the sale is retried once, and only when re-registering the cash
                // register opening succeeds.
                if (!ok && caixaService != null && caixaService.SincronizarAberturaPendente(usuarioId))
                    ok = await api.PostVendaPendenteAsync(venda, cupom.Id);
                status?.Invoke(ok
                    ? $"Cupom {cupom.NumeroCupom} enviado com sucesso!"
                    : $"Falha ao enviar cupom {cupom.NumeroCupom} — verifique o caixa aberto na retaguarda");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao enviar cupons pendentes", ex, "Sincronizacao");
        }
    }

    /// <summary>
    /// A coupon with CaixaId is decided by that id alone, whatever its date. Without it, the coupon
    /// passes only when the opening time parses and DataVenda is at or after it; an unparseable
    /// opening time rejects it. E.g. opening 08:00, sale at 09:30 with no CaixaId passes.
    /// </summary>
    internal static bool CupomPertenceAoCaixaAberto(Cupom cupom, Caixa? caixaAberto, string dataAberturaCaixa, out string motivo)
    {
        motivo = string.Empty;
        if (caixaAberto == null || caixaAberto.Id <= 0)
        {
            motivo = "caixa aberto não identificado";
            return false;
        }

        if (cupom.CaixaId.HasValue)
        {
            if (cupom.CaixaId.Value != caixaAberto.Id)
            {
                motivo = $"pertence ao caixa {cupom.CaixaId.Value}, caixa aberto é {caixaAberto.Id}";
                return false;
            }

            return true;
        }

        if (DateTime.TryParse(dataAberturaCaixa, out var aberturaCaixa)
            && cupom.DataVenda >= aberturaCaixa)
            return true;

        motivo = "sem caixa vinculado e anterior à abertura do caixa atual";
        return false;
    }

    /// <summary>
    /// Priority: the coupon's positive user id, then the register's user, then the session user,
    /// else 0 meaning unidentified.
    /// </summary>
    private static int ResolverUsuarioIdCupom(Cupom cupom, int usuarioCaixaAberto)
    {
        if (cupom.UsuarioId.HasValue && cupom.UsuarioId.Value > 0)
            return cupom.UsuarioId.Value;
        if (usuarioCaixaAberto > 0)
            return usuarioCaixaAberto;
        if (Sessao.UsuarioID <= 0)
            return 0;
        return Sessao.UsuarioID;
    }

    /// <summary>
    /// Builds the API sale from a coupon; total_produtos is summed from item subtotals, not taken
    /// from cupom.Subtotal. The customer name stays "Consumidor Final" unless the coupon has a
    /// positive ClienteId and the local lookup succeeds.
    /// </summary>
    internal static Venda MontarVendaPendente(Cupom cupom, int usuarioId, decimal desconto, decimal acrescimo)
    {
        var venda = new Venda
        {
            total = cupom.Total,
            desconto = desconto,
            acrescimo = acrescimo,
            observacao = "Venda recuperada",
            usuario_id = usuarioId,
            cliente_nome = "Consumidor Final",
            total_produtos = cupom.Itens.Sum(i => i.Subtotal),
            itens = cupom.Itens.Select(item =>
            {
                // An item without flavours gets null instead of an empty list.
                var saboresIds = PizzaCupom.SaboresIds(item);
                return new ItemVendaAPI
                {
                    produto_id = item.ProdutoId,
                    quantidade = item.Quantidade,
                    valor_unitario = item.ValorUnitario,
                    sub_total = item.Subtotal,
                    descricao = item.Descricao,
                    tamanho_id = item.TamanhoId,
                    sabores = saboresIds.Count > 0 ? saboresIds : null
                };
            }).ToList(),
            fatura = MontarFaturasCupom(cupom)
        };

        if (cupom.ClienteId.HasValue && cupom.ClienteId.Value > 0)
        {
            venda.cliente_id = cupom.ClienteId;
            try
            {
                // Opens its own DatabaseHelper on the default database path; any error while
                // reading the customer keeps the default name.
                var db = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
                var c = db.ObterClientePorId(cupom.ClienteId.Value);
                // RazaoSocial wins over NomeFantasia; ?? skips only null, so a non-null
                // RazaoSocial is used even when blank.
                venda.cliente_nome = c != null
                    ? (c.RazaoSocial ?? c.NomeFantasia ?? "Consumidor Final").Trim()
                    : "Consumidor Final";
            }
            catch
            {
                // segue com nome padrão
            }
        }

        return venda;
    }

    /// <summary>
    /// One fatura per payment. When any "05" (credit) payment has a due date, credit payments
    /// without one are left out. E.g. two credit payments, one dated and one not, give one fatura;
    /// a single undated credit payment is due at DataVenda plus 30 days; other undated types are
    /// due on DataVenda itself.
    /// </summary>
    internal static List<Fatura> MontarFaturasCupom(Cupom cupom)
    {
        var faturas = new List<Fatura>();
        var temCreditoComVencimento = cupom.Pagamentos.Any(p => p.TipoPagamentoId == "05" && p.Vencimento != null);

        foreach (var pagamento in cupom.Pagamentos)
        {
            var isCredito = pagamento.TipoPagamentoId == "05";

            if (isCredito && pagamento.Vencimento == null && temCreditoComVencimento)
                continue;

            var venc = pagamento.Vencimento?.ToString("yyyy-MM-dd")
                ?? (isCredito
                    ? cupom.DataVenda.AddDays(30).ToString("yyyy-MM-dd")
                    : cupom.DataVenda.ToString("yyyy-MM-dd"));

            faturas.Add(new Fatura
            {
                tipo_pagamento = pagamento.TipoPagamentoId.PadLeft(2, '0'),
                vencimento = venc,
                valor = pagamento.ValorTotal
            });
        }

        return faturas;
    }

    /// <summary>
    /// An empty or null list leaves the local waiters untouched; errors are only logged.
    /// </summary>
    private static async Task SincronizarGarconsAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando garçons...");
            var garcons = await api.BuscarGarconsAsync();
            if (garcons != null && garcons.Count > 0)
            {
                db.SincronizarGarcons(garcons);
                status?.Invoke($"✓ {garcons.Count} garçom(ns) atualizados");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar garçons", ex, "Sincronizacao");
        }
    }

    private static async Task SincronizarNaturezasOperacaoAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando naturezas de operação (NF-e)...");
            // Unlike the other catalog steps, a non-null empty list is saved here; a null list
            // without the permission flag is ignored silently and keeps the local data.
            var (naturezas, semPermissao) = await api.BuscarNaturezasOperacaoAsync();
            if (naturezas != null)
            {
                db.SalvarNaturezasOperacao(naturezas);
                status?.Invoke($"✓ {naturezas.Count} natureza(s) de operação atualizadas");
            }
            else if (semPermissao)
            {
                Logger.Warning("Token da API sem a permissão natureza_operacao.read; naturezas locais mantidas.", "Sincronizacao");
                status?.Invoke("⚠ Naturezas de operação: libere \"Natureza de operação - Ler\" no token da API");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar naturezas de operação", ex, "Sincronizacao");
        }
    }

    /// <summary>
    /// Errors are logged and reported, so the remaining steps of the full sync still run.
    /// </summary>
    private static async Task EnviarNfesPendentesAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            var envioWeb = new NfeEnvioWeb(api, db);
            await envioWeb.EnviarPendentesAsync(status);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao enviar NF-e para a retaguarda", ex, "Sincronizacao");
            status?.Invoke("⚠ NF-e: " + ex.Message);
        }
    }

    /// <summary>
    /// An empty or null list leaves the local printers untouched; errors are only logged.
    /// </summary>
    private static async Task SincronizarImpressorasAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando impressoras de produção...");
            var impressoras = await api.BuscarImpressorasProducaoAsync();
            if (impressoras != null && impressoras.Count > 0)
            {
                db.SincronizarImpressorasProducao(impressoras);
                status?.Invoke($"✓ {impressoras.Count} impressora(s) atualizadas");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar impressoras de produção", ex, "Sincronizacao");
        }
    }

    private static async Task SincronizarAdicionaisAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando adicionais...");
            // Product and category links are saved only together with a non-empty list of add-ons,
            // never on their own.
            var (adicionais, produtoAdicionais, categoriaAdicionais) = await api.BuscarAdicionaisAsync();
            if (adicionais != null && adicionais.Count > 0)
            {
                db.SincronizarAdicionais(adicionais, produtoAdicionais, categoriaAdicionais);
                status?.Invoke($"✓ {adicionais.Count} adicional(is) atualizados");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar adicionais", ex, "Sincronizacao");
        }
    }

    private static async Task SincronizarPizzaAsync(ApiClient api, DatabaseHelper db, Action<string>? status)
    {
        try
        {
            status?.Invoke("Sincronizando tamanhos e sabores de pizza...");
            // Any non-null config is saved, even without flavours; the status line appears only
            // when there is at least one flavour.
            var config = await api.BuscarPizzaConfigAsync();
            if (config == null)
                return;

            db.SincronizarPizza(config);
            if (config.Sabores.Count > 0)
                status?.Invoke($"✓ Pizza: {config.Tamanhos.Count} tamanho(s), {config.Sabores.Count} sabor(es)");
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao sincronizar pizza", ex, "Sincronizacao");
        }
    }

    /// <summary>
    /// A blank API value keeps the local one, returned untrimmed and possibly null; otherwise the
    /// API value is trimmed, e.g. "  Loja  " becomes "Loja", while "   " with local "X" gives "X".
    /// </summary>
    internal static string? CoalesceTexto(string? apiVal, string? localVal)
        => string.IsNullOrWhiteSpace(apiVal) ? localVal : apiVal.Trim();
}
