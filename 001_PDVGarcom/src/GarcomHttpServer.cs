/*
 * Serves the waiter app over HTTP with HttpListener. RunAsync accepts connections in a loop and
 * hands each one to Processar on the thread pool. Processar adds CORS headers, answers preflight
 * and checks the API key and session token for /api/ paths. It then routes the request to
 * RoteadorApi or serves a file from wwwroot. RoteadorApi dispatches on method and path segments,
 * reads JSON bodies through the Obter helpers and passes the work to GarcomDb and GarcomImpressao.
 * The _inFlight counter is shared between the request tasks and StopAsync, which waits for it to
 * drain before closing the listener.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDV.Garcom;

/// <summary>HTTP server for the APP Garçom using HttpListener.</summary>
internal sealed class GarcomHttpServer
{
    /// <summary>
    /// Serialization settings: PascalCase properties are written camelCase (MesaNome becomes
    /// mesaNome), null properties are left out, and output is compact.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private readonly GarcomConfig _config;
    private readonly GarcomDb _db;
    private readonly string _wwwroot;
    /// <summary>
    /// Created only in RunAsync, so StopAsync has to tolerate it still being null.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Number of requests being processed. It is incremented on the accept loop, decremented by
    /// each worker and read by StopAsync with Volatile so updates from other threads are seen.
    /// </summary>
    private int _inFlight;

    public GarcomHttpServer(GarcomConfig config, string dbPath)
    {
        _config = config;
        // The database is opened and its tables are ensured before any request can arrive, so
        // routes can assume the schema exists.
        _db = new GarcomDb(dbPath);
        _db.GarantirTabelas();
        // Static files are resolved under wwwroot beside the executable, not under the current
        // directory.
        _wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The + wildcard makes HttpListener accept any host name on the port. On Windows this
        // needs a URL reservation unless the process runs elevated, which is why the error below
        // gives that hint.
        var url = $"http://+:{_config.Port}/";
        _listener = new HttpListener();
        _listener.Prefixes.Add(url);

        try
        {
            _listener.Start();
        }
        catch (HttpListenerException ex)
        {
            GarcomLog.Error($"Não foi possível escutar em {url}. Execute a instalação como Admin para registrar URL ACL.", ex);
            // Rethrown after logging so the caller sees the startup failure instead of an idle
            // server.
            throw;
        }

        GarcomLog.Info($"Servidor ativo em http://localhost:{_config.Port}/");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try
                {
                    // WaitAsync lets the token end the wait, since GetContextAsync takes no token
                    // itself. The three catches treat cancellation, a disposed listener and a
                    // stopped listener alike as the signal to leave the loop.
                    ctx = await _listener.GetContextAsync().WaitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    break;
                }

                // Incremented before the task is queued, so StopAsync counts a request even if its
                // worker has not started yet.
                Interlocked.Increment(ref _inFlight);
                // Fire-and-forget: each request runs on the thread pool so a slow print or
                // database call does not hold up the next accept. Processar catches its own
                // exceptions, and finally keeps the counter balanced.
                _ = Task.Run(() =>
                {
                    try { Processar(ctx); }
                    finally { Interlocked.Decrement(ref _inFlight); }
                });
            }
        }
        finally
        {
            // Runs on every exit from the loop, cancellation included, so the listener is stopped
            // and closed.
            await StopAsync();
        }
    }

    /// <summary>
    /// Stops accepting, then polls every 50 ms for up to 5 seconds while requests are still in
    /// flight, then closes the listener. Errors from Stop and Close are swallowed, so a second
    /// call, such as the one from RunAsync's finally, does not throw.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            _listener?.Stop();
        }
        catch
        { }

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Volatile.Read(ref _inFlight) > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(50);

        try
        {
            _listener?.Close();
        }
        catch
        { }
    }

    private void Processar(HttpListenerContext ctx)
    {
        // Created outside the try so the catch blocks can check whether a response was already
        // sent.
        var resp = new GarcomHttpResponse(ctx);
        try
        {
            var req = ctx.Request;

            // Set before any branch so preflight answers, 401s and 500s all carry them, letting a
            // browser page from another origin read the error body.
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
            ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization, X-Garcom-Key";

            // Preflight is answered with 204 before the key and token checks, since a browser
            // sends OPTIONS without the custom headers.
            if (req.HttpMethod == "OPTIONS")
            {
                resp.Empty(204);
                return;
            }

            var path = req.Url!.AbsolutePath;

            if (path.StartsWith("/api/"))
            {
                // Every /api/ route, login included, needs the X-Garcom-Key header. Login is
                // exempt only from the token check, because login is where the token comes from.
                if (!GarcomAuth.ValidarApiKey(req.Headers["X-Garcom-Key"]))
                {
                    resp.Json(new { erro = "Chave de API inválida" }, 401);
                    return;
                }

                if (path != "/api/login")
                {
                    if (!GarcomAuth.ValidarToken(req.Headers["Authorization"], out _))
                    {
                        resp.Json(new { erro = "Sessão expirada ou inválida. Faça login novamente." }, 401);
                        return;
                    }
                }

                RoteadorApi(ctx, path, resp);
            }
            else
            {
                // Anything outside /api/ is treated as a static file and needs neither key nor
                // token.
                ServirEstatico(ctx, path, resp);
            }
        }
        catch (Exception ex) when (GarcomHttpHelper.IsClientOrShutdownError(ex))
        { }
        catch (Exception ex)
        {
            // Client disconnects and shutdown errors are dropped by the filter above. Anything
            // else is logged and, if nothing was sent yet, answered with 500 and the exception
            // message.
            GarcomLog.Error("Erro ao processar requisição", ex);
            if (!resp.Sent)
                resp.Json(new { erro = ex.Message }, 500);
        }
    }

    /// <summary>
    /// Routes first by HTTP method, then by exact path or segment pattern. The first match writes a
    /// response and returns, and a request that falls out of the switch gets 404. Order matters:
    /// exact paths such as /api/comandas are tested before the segment patterns.
    /// </summary>
    private void RoteadorApi(HttpListenerContext ctx, string path, GarcomHttpResponse resp)
    {
        var req = ctx.Request;
        // Segments keep the api prefix, so /api/comandas/12/itens becomes [api, comandas, 12,
        // itens], with the id at index 2 and the action at index 3.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        try
        {
            switch (req.HttpMethod)
            {
                case "POST":
                    // POST /api/login
                    if (path == "/api/login")
                    {
                        var body = LerJson(ctx);
                        // A missing or non-string pin becomes an empty string and is passed to
                        // LoginGarcom like any other PIN.
                        var pin = ObterString(body, "pin") ?? "";
                        var garcom = _db.LoginGarcom(pin);
                        if (garcom == null)
                        {
                            resp.Json(new { erro = "PIN inválido" }, 401);
                            return;
                        }
                        // The token returned here is what later requests send in the Authorization
                        // header.
                        var sessao = GarcomAuth.CriarSessao(garcom.Id, garcom.Nome);
                        resp.Json(new
                        {
                            id = garcom.Id,
                            nome = garcom.Nome,
                            podeFinalizarMesa = garcom.PodeFinalizarMesa,
                            token = sessao
                        });
                        return;
                    }

                    // POST /api/logout — encerra a sessão do token
                    if (path == "/api/logout")
                    {
                        // Only the session named in the request's own Authorization header is
                        // revoked.
                        GarcomAuth.Revogar(req.Headers["Authorization"]);
                        resp.Json(new { ok = true });
                        return;
                    }

                    // POST /api/comandas/{id}/finalizar
                    if (segments.Length == 4 && segments[1] == "comandas" && segments[3] == "finalizar")
                    {
                        // Checks run in this order: session, then the waiter's permission (403),
                        // then whether the till is open (409). The id is parsed only after them,
                        // so a non-numeric id from a waiter without permission still gets 403.
                        if (!GarcomAuth.ValidarToken(req.Headers["Authorization"], out var sessao))
                        {
                            resp.Json(new { erro = "Sessão expirada. Faça login novamente." }, 401);
                            return;
                        }
                        if (!_db.PodeFinalizarMesa(sessao.Id))
                        {
                            resp.Json(new { erro = "Você não tem permissão para finalizar mesas. Peça ao gerente para liberar na retaguarda." }, 403);
                            return;
                        }
                        if (!_db.CaixaAberto())
                        {
                            resp.Json(new { erro = "Caixa fechado no PDV. Abra o caixa para finalizar a mesa." }, 409);
                            return;
                        }

                        var cid = int.Parse(segments[2]);
                        var body = LerJson(ctx);
                        var pagamentos = new List<PagamentoFinalizacaoDto>();
                        // Payments are optional. A missing forma becomes an empty string and a
                        // non-numeric valor becomes 0, so malformed entries are passed on to
                        // FinalizarMesa rather than rejected here.
                        if (body.RootElement.TryGetProperty("pagamentos", out var arrPag) &&
                            arrPag.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var pEl in arrPag.EnumerateArray())
                            {
                                var forma = pEl.TryGetProperty("forma", out var f) && f.ValueKind == JsonValueKind.String
                                    ? f.GetString() ?? ""
                                    : "";
                                var valor = pEl.TryGetProperty("valor", out var v) && v.ValueKind == JsonValueKind.Number
                                    ? v.GetDecimal()
                                    : 0m;
                                pagamentos.Add(new PagamentoFinalizacaoDto { Forma = forma, Valor = valor });
                            }
                        }

                        // The service charge defaults to on. Only a literal JSON false turns it
                        // off, so an absent field, null or the string "false" all give true.
                        var cobrarTaxa = !(body.RootElement.TryGetProperty("cobrarTaxa", out var tx) && tx.ValueKind == JsonValueKind.False);
                        var res = _db.FinalizarMesa(cid, sessao.Id, sessao.Nome, pagamentos, cobrarTaxa);
                        GarcomLog.Info($"Mesa {res.Comanda.MesaNome} (comanda {res.Comanda.ComandaNumero}) finalizada por {sessao.Nome}: total {res.TotalConta:N2}, troco {res.Troco:N2}.");
                        // Printing runs after FinalizarMesa has returned, so a printing failure
                        // only changes the message, not the success of the response.
                        var emp = GarcomImpressao.ImprimirComprovantePagamento(
                            res,
                            sessao.Nome,
                            GarcomConfig.LerImpressoraConta(_config.ImpressoraConta));
                        // A comanda with no table name is reported as a comanda rather than a
                        // mesa.
                        var tipo = string.IsNullOrWhiteSpace(res.Comanda.MesaNome) ? "Comanda finalizada" : "Mesa finalizada";
                        resp.Json(new
                        {
                            ok = true,
                            comprovanteImpresso = emp.Impresso,
                            troco = res.Troco,
                            mensagem = emp.Impresso
                                ? $"✅ {tipo} e comprovante impresso."
                                : $"✅ {tipo}. {emp.Mensagem}"
                        });
                        return;
                    }

                    // POST /api/comandas (body: mesaId, comandaNumero, clienteNome, clienteFone; garçom da sessão)
                    if (path == "/api/comandas")
                    {
                        var body = LerJson(ctx);
                        var mid = ObterInt(body, "mesaId");
                        var numero = ObterString(body, "comandaNumero");
                        var clienteNome = ObterString(body, "clienteNome");
                        var clienteFone = ObterString(body, "clienteFone");
                        // Processar has already validated the token for this path; this call only
                        // fetches the session, whose name is stored as the waiter on the new
                        // comanda.
                        GarcomAuth.ValidarToken(req.Headers["Authorization"], out var sessao);
                        var garcomNome = sessao.Nome;
                        // mesaId and the text fields are null when absent or of the wrong JSON
                        // type, and are passed on as they are.
                        var com = _db.AbrirComanda(mid, numero, clienteNome, clienteFone, garcomNome);
                        resp.Json(com);
                        return;
                    }

                    // POST /api/comandas/{id}/pedir-conta — imprime a conta do cliente
                    if (segments.Length == 4 && segments[1] == "comandas" && segments[3] == "pedir-conta")
                    {
                        var cid = int.Parse(segments[2]);
                        GarcomAuth.ValidarToken(req.Headers["Authorization"], out var sessao);
                        var garcomNome = sessao.Nome;

                        // The empty check comes first so a comanda without items gets its own
                        // message. Both failure cases answer 200 with ok false rather than an
                        // error status.
                        var comCheck = _db.BuscarComanda(cid);
                        if (comCheck == null || comCheck.Itens.Count == 0)
                        {
                            resp.Json(new
                            {
                                ok = false,
                                comprovanteImpresso = false,
                                mensagem = "Não há itens nesta comanda."
                            });
                            return;
                        }

                        if (!_db.PedirConta(cid))
                        {
                            resp.Json(new
                            {
                                ok = false,
                                comprovanteImpresso = false,
                                mensagem = "Comanda não encontrada."
                            });
                            return;
                        }
                        // As with finalizing, the account is already requested when printing runs,
                        // and a print failure only changes the message.
                        var contaImp = GarcomImpressao.ImprimirContaCliente(
                            _db,
                            cid,
                            garcomNome,
                            GarcomConfig.LerImpressoraConta(_config.ImpressoraConta));
                        resp.Json(new
                        {
                            ok = true,
                            comprovanteImpresso = contaImp.Impresso,
                            mensagem = contaImp.Impresso
                                ? "🔔 Conta solicitada e impressa."
                                : $"🔔 Conta solicitada. {contaImp.Mensagem}"
                        });
                        return;
                    }

                    // POST /api/comandas/{id}/confirmar — confirma e imprime a comanda
                    if (segments.Length == 4 && segments[1] == "comandas" && segments[3] == "confirmar")
                    {
                        var cid = int.Parse(segments[2]);
                        GarcomAuth.ValidarToken(req.Headers["Authorization"], out var sessao);
                        var garcomNome = sessao.Nome;
                        // The result of ConfirmarEImprimir is serialized as-is, with no status
                        // chosen here.
                        var res = GarcomImpressao.ConfirmarEImprimir(_db, cid, garcomNome);
                        resp.Json(res);
                        return;
                    }

                    // POST /api/comandas/{id}/itens
                    if (segments.Length == 4 && segments[1] == "comandas" && segments[3] == "itens")
                    {
                        var cid = int.Parse(segments[2]);
                        var body = LerJson(ctx);
                        // produtoId is required and must be an integer, while quantidade defaults
                        // to 1. Absent list fields stay null, which is different from an empty
                        // list (see ObterListaInt).
                        var pid = ObterInt(body, "produtoId") ?? throw new Exception("produtoId obrigatório");
                        var qtd = ObterDecimal(body, "quantidade") ?? 1m;
                        var obs = ObterString(body, "observacao");
                        var adicionais = ObterListaInt(body, "adicionais");
                        var tamId = ObterInt(body, "tamanhoId");
                        var sabores = ObterListaInt(body, "sabores");
                        var pontoCarne = ObterString(body, "pontoCarne");
                        var com = _db.AdicionarItem(cid, pid, qtd, obs, adicionais, tamId, sabores, pontoCarne);
                        resp.Json(com);
                        return;
                    }
                    // Unmatched POST paths leave the switch and reach the 404 below.
                    break;

                case "GET":
                    // GET /api/mesas
                    if (path == "/api/mesas")
                    {
                        resp.Json(_db.ListarMesas());
                        return;
                    }

                    // GET /api/comandas — comandas sem mesa
                    if (path == "/api/comandas")
                    {
                        // The same path as the POST that opens a comanda; the method alone tells
                        // them apart.
                        resp.Json(_db.ListarComandasSemMesa());
                        return;
                    }

                    // GET /api/categorias
                    if (path == "/api/categorias")
                    {
                        resp.Json(_db.ListarCategorias());
                        return;
                    }

                    // GET /api/me — sessão atual + permissão de finalizar mesa
                    if (path == "/api/me")
                    {
                        // Reads permission and till state fresh on each call, so the app sees
                        // changes made elsewhere without logging in again.
                        GarcomAuth.ValidarToken(req.Headers["Authorization"], out var sessao);
                        resp.Json(new
                        {
                            id = sessao.Id,
                            nome = sessao.Nome,
                            podeFinalizarMesa = _db.PodeFinalizarMesa(sessao.Id),
                            caixaAberto = _db.CaixaAberto()
                        });
                        return;
                    }

                    // GET /api/adicionais?produto_id=X
                    if (path == "/api/adicionais")
                    {
                        // Unlike pizza/eh below, a non-numeric produto_id throws here and ends as
                        // 400, while a missing one is looked up as 0.
                        var produtoId = int.Parse(req.QueryString["produto_id"] ?? "0");
                        resp.Json(_db.ListarAdicionaisProduto(produtoId));
                        return;
                    }

                    // GET /api/produtos?categoria=X
                    if (segments.Length >= 2 && segments[1] == "produtos")
                    {
                        // This route matches /api/produtos and any deeper path under it. categoria
                        // is null when the query string lacks it.
                        var cat = req.QueryString["categoria"];
                        resp.Json(_db.BuscarProdutosPorCategoria(cat));
                        return;
                    }

                    // GET /api/comandas/{id}
                    if (segments.Length == 3 && segments[1] == "comandas")
                    {
                        // Exactly three segments, so /api/comandas/12 lands here while
                        // /api/comandas/12/itens does not.
                        var id = int.Parse(segments[2]);
                        var com = _db.BuscarComanda(id);
                        if (com == null)
                        {
                            resp.Json(new { erro = "Comanda não encontrada" }, 404);
                            return;
                        }
                        resp.Json(com);
                        return;
                    }

                    // GET /api/pizza/cardapio — configurações para montar pizza
                    if (segments.Length == 3 && segments[1] == "pizza" && segments[2] == "cardapio")
                    {
                        resp.Json(_db.ObterCardapioPizza());
                        return;
                    }

                    // GET /api/pizza/eh?produto_id=X
                    if (segments.Length == 3 && segments[1] == "pizza" && segments[2] == "eh")
                    {
                        // A missing or non-numeric produto_id becomes 0 instead of an error.
                        var pid = ObterIntQuery(ctx, "produto_id") ?? 0;
                        resp.Json(new { ehPizza = _db.ProdutoEhPizza(pid) });
                        return;
                    }
                    break;

                case "PUT":
                    // PUT /api/comandas/{id}/cliente
                    if (segments.Length == 4 && segments[1] == "comandas" && segments[3] == "cliente")
                    {
                        var cid = int.Parse(segments[2]);
                        var body = LerJson(ctx);
                        var clienteNome = ObterString(body, "clienteNome");
                        // A null result, for an unknown or already closed comanda, is answered
                        // with 404.
                        var com = _db.AlterarClienteNome(cid, clienteNome);
                        if (com == null)
                        {
                            resp.Json(new { erro = "Comanda não encontrada ou já fechada." }, 404);
                            return;
                        }
                        resp.Json(com);
                        return;
                    }

                    // PUT /api/comandas/{id}/itens/{itemId}
                    if (segments.Length == 5 && segments[1] == "comandas" && segments[3] == "itens")
                    {
                        var cid = int.Parse(segments[2]);
                        var iid = int.Parse(segments[4]);
                        var body = LerJson(ctx);
                        // quantidade defaults to 1 when it is absent or not a JSON number.
                        var qtd = ObterDecimal(body, "quantidade") ?? 1m;
                        var com = _db.AtualizarItem(cid, iid, qtd);
                        resp.Json(com);
                        return;
                    }
                    break;

                case "DELETE":
                    // DELETE /api/comandas/{id}/itens/{itemId}
                    if (segments.Length == 5 && segments[1] == "comandas" && segments[3] == "itens")
                    {
                        var cid = int.Parse(segments[2]);
                        var iid = int.Parse(segments[4]);
                        // Whatever RemoverItem returns is serialized directly.
                        var res = _db.RemoverItem(cid, iid);
                        resp.Json(res);
                        return;
                    }
                    break;
            }

            // Reached when no route under the request's method matched, or the method is not one
            // of the four handled.
            resp.Json(new { erro = "Rota não encontrada" }, 404);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is answered with 409 and its message. The Sent check
            // avoids writing a second response.
            if (!resp.Sent)
                resp.Json(new { erro = ex.Message }, 409);
        }
        catch (Exception ex) when (GarcomHttpHelper.IsClientOrShutdownError(ex))
        { }
        catch (Exception ex)
        {
            // Any other failure becomes 400, such as a FormatException from int.Parse on a
            // non-numeric id or a JsonException from a malformed body.
            if (!resp.Sent)
                resp.Json(new { erro = ex.Message }, 400);
        }
    }

    /// <summary>
    /// Reads the whole body as UTF-8. An empty or whitespace-only body parses as {}, so the Obter
    /// helpers simply find no properties.
    /// </summary>
    private static JsonDocument LerJson(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        return string.IsNullOrWhiteSpace(body) ? JsonDocument.Parse("{}") : JsonDocument.Parse(body);
    }

    /// <summary>
    /// Returns null for a missing, blank or non-integer value instead of throwing.
    /// </summary>
    private static int? ObterIntQuery(HttpListenerContext ctx, string name)
    {
        var raw = ctx.Request.QueryString[name];
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return int.TryParse(raw, out var v) ? v : null;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON number. A number that is not a
    /// whole Int32, such as 2.5, makes GetInt32 throw, and the request ends as 400.
    /// </summary>
    private static int? ObterInt(JsonDocument doc, string prop) =>
        doc.RootElement.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null;

    private static decimal? ObterDecimal(JsonDocument doc, string prop) =>
        doc.RootElement.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;

    /// <summary>
    /// A property of any other JSON type, such as a number, counts as absent.
    /// </summary>
    private static string? ObterString(JsonDocument doc, string prop) =>
        doc.RootElement.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Tells a missing property (null) apart from an empty array (empty list). Non-numeric entries
    /// are skipped, so [3, "x", 5] gives [3, 5].
    /// </summary>
    private static List<int>? ObterListaInt(JsonDocument doc, string prop)
    {
        if (doc.RootElement.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Array)
        {
            var lista = new List<int>();
            foreach (var item in p.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Number) lista.Add(item.GetInt32());
            return lista;
        }
        return null;
    }

    private void ServirEstatico(HttpListenerContext ctx, string path, GarcomHttpResponse resp)
    {
        var rel = path.TrimStart('/');
        // The root path serves index.html.
        if (string.IsNullOrEmpty(rel)) rel = "index.html";

        // GetFullPath resolves the combined path. A result outside wwwroot, or a file that does
        // not exist, falls back to index.html so client-side routes still load the app; only a
        // missing index.html gives 404.
        var full = Path.GetFullPath(Path.Combine(_wwwroot, rel));
        if (!full.StartsWith(_wwwroot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            // SPA fallback
            full = Path.Combine(_wwwroot, "index.html");
            if (!File.Exists(full))
            {
                resp.Empty(404);
                return;
            }
        }

        // The whole file is read into memory for each request.
        resp.Bytes(File.ReadAllBytes(full), ContentType(full));
    }

    /// <summary>
    /// The type is chosen from the lowercased extension, so .PNG and .png match. Unknown extensions
    /// are sent as application/octet-stream.
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "application/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };
}
