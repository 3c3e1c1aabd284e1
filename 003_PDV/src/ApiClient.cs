/*
 * Reads the API base URL and token from the decrypted app settings once, when the object is built,
 * and sends every request through one HttpClient that carries that token as its Authorization
 * header. Each public method builds a relative endpoint, usually scoped by Sessao.WebEmpId, makes
 * one request, and turns the JSON reply into domain entities, DTOs or tuples. Most methods log
 * through Logger and return null, an empty list or a (false, message) tuple instead of throwing;
 * BaixarPdfA4Async is the exception. Some replies are parsed tolerantly: products page through
 * DeserializarProdutosApiPaginado, grade data tries two GETs and then a POST, and the emitente is
 * mapped field by field from lists of alias keys. The delivery calls check PedidoDeliverySyncGate
 * before going to the network.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV;
using PDV.Core.Application.DTOs.Clientes;
using PDV.Core.Application.DTOs.ContasReceber;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.DTOs.Vendas;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared;
using PDV.Core.Shared.Constants;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using PDV.Core.DTOs;

/// <summary>
/// The state shared by every call is the base URL, the effective token and the HttpClient built
/// from them in the constructor. UltimoStatusFaturas is the only state a method call changes
/// afterwards.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Set once in the constructor. It becomes the HttpClient BaseAddress and is also joined
    /// directly into the absolute URLs returned by UrlCupom80 and UrlImprimirA4 and into several
    /// log messages.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// The effective token after ResolverTokenSyncPorUrl, not the raw settings value.
    /// BuscarPedidosDeliveryComErroAsync refuses to call the API when it is blank, and the 401 log
    /// paths print it through FormatTokenLog.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// One client per ApiClient instance. Its default headers are set only in the constructor, so
    /// changing the token requires a new ApiClient.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Logger context labels: CONTEXTO_API is used for the constructor's startup line, and
    /// CONTEXTO_SYNC_DIAG is used only by DiagnosticarEndpointsSincronizacaoAsync.
    /// </summary>
    private const string CONTEXTO_API = "API";
    private const string CONTEXTO_SYNC_DIAG = "SyncDiagnostico";

    public string BaseUrl => _baseUrl;
    public string Token => _token;

    /// <summary>
    /// The order matters: the URL must be resolved before the token, because the token resolver is
    /// given the URL. Both must exist before the HttpClient is set up.
    /// </summary>
    public ApiClient()
    {
        string json;
        try
        {
            // A missing settings file is treated as empty configuration. Any other exception from
            // reading or decrypting escapes the constructor, so no ApiClient is created.
            json = AppSettingsManager.GetDecryptedJsonContent();
        }
        catch (System.IO.FileNotFoundException)
        {
            // With "{}" the configuration has no keys, so "API:Token" reads as null and becomes
            // the empty string below. The base URL then depends entirely on what
            // ResolverBaseUrlApi does with an empty configuration.
            json = "{}";
        }

        // AddJsonStream needs a stream, so the decrypted text is wrapped in a UTF-8 MemoryStream.
        // Build() reads it immediately, so disposing the stream at the end of the constructor is
        // fine.
        using var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        var configuration = new ConfigurationBuilder()
            .AddJsonStream(stream)
            .Build();

        // Lê a URL dinamicamente do appSettings
        _baseUrl = ApiEnvironmentSettings.ResolverBaseUrlApi(configuration);

        // Lê o token lendo a chave "API:Token" da seção "API"
        var tokenAppSettings = configuration["API:Token"] ?? "";
        // The settings token is passed in as the fallback candidate. Whatever
        // ResolverTokenSyncPorUrl returns for this URL is what every request sends.
        _token = ApiEnvironmentSettings.ResolverTokenSyncPorUrl(_baseUrl, tokenAppSettings);

        _httpClient = new HttpClient();
        // The Uri constructor throws on an empty or relative string, so an unresolvable base URL
        // makes construction fail rather than the later requests.
        _httpClient.BaseAddress = new Uri(_baseUrl);
        // TryAddWithoutValidation stores the token text exactly as given, with no scheme added, so
        // any prefix the server expects has to be part of the resolved token string.
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", _token);
        // Logs both the settings token and the effective token through FormatTokenLog, so a
        // mismatch between them shows up in the startup log.
        Logger.Info(
            $"[AUTH] ApiClient iniciado | BaseURL={_baseUrl} | Token appsettings={FormatTokenLog(tokenAppSettings)} | Token sync efetivo={FormatTokenLog(_token)} | AdminToken=gerenciar-planos (separado)",
            CONTEXTO_API);
    }

    /// <summary>
    /// Wraps Logger.ApiConsumoErro for the read endpoints. Only a 401 status gets the extra token
    /// and base URL context appended; every other status, and a null status for exceptions, passes
    /// the message through unchanged.
    /// </summary>
    private void LogApiConsumoErro(
        string endpoint,
        string metodo,
        int? statusCode,
        string mensagemErro,
        Exception? ex,
        long? tempoRespostaMs)
    {
        if (statusCode == 401)
            mensagemErro = $"{mensagemErro} | Token enviado: {FormatTokenLog(_token)} | BaseURL: {_baseUrl}";

        Logger.ApiConsumoErro(endpoint, metodo, statusCode, mensagemErro, ex, tempoRespostaMs);
    }

    /// <summary>Testa endpoints de sincronização (emitente, garçons, impressoras, adicionais) com logs detalhados.</summary>
    public async Task DiagnosticarEndpointsSincronizacaoAsync()
    {
        Logger.Info(
            $"[SYNC] Diagnóstico iniciado | URL completa base={_baseUrl} | empresa_id={Sessao.WebEmpId} | token={FormatTokenLog(_token)} | token_vazio={string.IsNullOrWhiteSpace(_token)}",
            CONTEXTO_SYNC_DIAG);

        // These are the same routes that GetEmitenteAsync, BuscarGarconsAsync,
        // BuscarImpressorasProducaoAsync and BuscarAdicionaisAsync call, so a result here predicts
        // how those methods will behave.
        var endpoints = new[]
        {
            ("emitente", "/api/v1/emitente"),
            ("garcons", $"/api/v1/garcons?empresa_id={Sessao.WebEmpId}"),
            ("impressoras-producao", $"/api/v1/impressoras-producao?empresa_id={Sessao.WebEmpId}"),
            ("adicionais", $"/api/v1/comandas-mesas/adicionais?empresa_id={Sessao.WebEmpId}")
        };

        foreach (var (nome, path) in endpoints)
        {
            // Used only in log text. TrimEnd('/') keeps a base ending in a slash from producing a
            // double slash before the path, which always starts with '/'.
            var urlCompleta = _baseUrl.TrimEnd('/') + path;
            var sw = Stopwatch.StartNew();
            try
            {
                var response = await _httpClient.GetAsync(path);
                sw.Stop();
                var body = await response.Content.ReadAsStringAsync();
                // Caps the logged body at 400 characters plus "..." so a large JSON list does not
                // flood the log.
                var preview = TruncarParaLog(body, 400);

                if (response.IsSuccessStatusCode)
                {
                    Logger.Info(
                        $"[SYNC] OK {nome} | GET {urlCompleta} | status={(int)response.StatusCode} | tempo={sw.ElapsedMilliseconds}ms | bytes={body?.Length ?? 0} | preview={preview}",
                        CONTEXTO_SYNC_DIAG);
                }
                else
                {
                    // The masked token is appended only when the status is 401, matching the rule
                    // in LogApiConsumoErro.
                    Logger.Error(
                        $"[SYNC] FALHA {nome} | GET {urlCompleta} | status={(int)response.StatusCode} | tempo={sw.ElapsedMilliseconds}ms | resposta={preview}" +
                        ((int)response.StatusCode == 401 ? $" | token={FormatTokenLog(_token)}" : ""),
                        CONTEXTO_SYNC_DIAG);
                }
            }
            catch (Exception ex)
            {
                // The stopwatch is stopped here as well, because the exception may have come
                // before the Stop in the try block.
                sw.Stop();
                Logger.Error(
                    $"[SYNC] EXCEÇÃO {nome} | GET {urlCompleta} | tempo={sw.ElapsedMilliseconds}ms | {ex.Message}",
                    ex,
                    CONTEXTO_SYNC_DIAG);
            }
        }

        Logger.Info("[SYNC] Diagnóstico concluído", CONTEXTO_SYNC_DIAG);
    }

    private static string FormatTokenLog(string token) => Logger.MascararSegredo(token);

    /// <summary>
    /// Null or empty input returns "". Text up to maxChars is returned unchanged. Longer text is
    /// cut: with maxChars 400, a 500-character body becomes its first 400 characters plus "...",
    /// 403 characters in all.
    /// </summary>
    private static string TruncarParaLog(string? texto, int maxChars)
    {
        if (string.IsNullOrEmpty(texto))
            return "";
        if (texto.Length <= maxChars)
            return texto;
        return texto.Substring(0, maxChars) + "...";
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters, so the logged sizes match what went over the wire. For
    /// example, "ção" is 3 characters but 5 bytes. Null or empty gives 0.
    /// </summary>
    private long GetStringSizeBytes(string str)
    {
        if (string.IsNullOrEmpty(str))
            return 0;
        return Encoding.UTF8.GetByteCount(str);
    }

    /// <summary>
    /// Fetches the full catalog in pages of 2000 and stops on the last reported page, on an empty
    /// page, or after the first page if the reply has the legacy shape. Duplicates are removed by
    /// Id at the end. If a later page fails, the pages already read are returned instead of null.
    /// </summary>
    public async Task<List<Produto>?> BuscarProdutosAsync()
    {
        var todos = new List<Produto>();
        var stopwatch = Stopwatch.StartNew();
        // page is 1-based. It is incremented after each successful page, so after the loop page -
        // 1 is the number of pages read.
        int page = 1;
        // Starting at 1 means the loop always makes one request and continues only when a reply
        // reports a higher last_page.
        int lastPage = 1;

        try
        {
            long totalBytes = 0;
            do
            {
                var endpoint = $"/api/v1/produtos?page={page}&per_page=2000";
                var response = await _httpClient.GetAsync(endpoint);

                if (!response.IsSuccessStatusCode)
                {
                    stopwatch.Stop();
                    LogApiConsumoErro(
                        endpoint,
                        "GET",
                        (int)response.StatusCode,
                        $"Status HTTP: {response.StatusCode}",
                        null,
                        stopwatch.ElapsedMilliseconds
                    );
                    Console.WriteLine($"Erro ao buscar produtos (página {page}): {response.StatusCode}");
                    // A failure on page one gives null, but a failure on a later page returns what
                    // was collected, so callers can receive a partial catalog without any signal
                    // apart from the log.
                    return todos.Count > 0 ? todos : null;
                }

                var jsonResponse = await response.Content.ReadAsStringAsync();
                // Bytes are summed across all pages for the single consumption log line written at
                // the end.
                totalBytes += GetStringSizeBytes(jsonResponse);

                var (produtosPagina, paginaAtual, respostaLegada) = DeserializarProdutosApiPaginado(jsonResponse);

                // An empty page ends the loop even if last_page said more pages remain, which
                // guards against an inconsistent last_page.
                if (produtosPagina == null || produtosPagina.Count == 0)
                    break;

                todos.AddRange(produtosPagina);

                // A legacy reply is treated as the whole catalog in one body. The method returns
                // at once, skipping the Id de-duplication applied to paged results.
                if (respostaLegada)
                {
                    Logger.ApiConsumo(
                        endpoint,
                        "GET",
                        (int)response.StatusCode,
                        stopwatch.ElapsedMilliseconds,
                        todos.Count,
                        totalBytes,
                        $"Produtos recuperados (resposta legada): {todos.Count}"
                    );
                    return todos;
                }

                // LastPage is the last page the server reported. When it is absent, lastPage
                // equals the current page and the loop ends. For example, last_page 3 gives
                // requests for pages 1, 2 and 3; then page becomes 4, the condition fails, and the
                // log reports 3 pages.
                lastPage = paginaAtual ?? page;
                page++;
            }
            while (page <= lastPage);

            stopwatch.Stop();
            // Keeps the first product seen for each Id, so an item returned on two pages appears
            // once, with the data from the earlier page.
            var unicos = todos
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToList();

            // The status is hard-coded as 200 because each page was already checked for success
            // before reaching this point.
            Logger.ApiConsumo(
                "/api/v1/produtos",
                "GET",
                200,
                stopwatch.ElapsedMilliseconds,
                unicos.Count,
                totalBytes,
                $"Produtos recuperados (paginado): {unicos.Count} em {page - 1} página(s)"
            );
            return unicos;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(
                "/api/v1/produtos",
                "GET",
                null,
                "Exceção ao buscar produtos",
                ex,
                stopwatch.ElapsedMilliseconds
            );
            Console.WriteLine("Ocorreu um erro na requisição de produtos: " + ex.Message);
            // The same partial-result rule applies to exceptions, including one thrown from the
            // parser after several good pages.
            return todos.Count > 0 ? todos : null;
        }
    }

    /// <summary>
    /// The explicit empresaId wins over the session value. An id of 0 or below returns null without
    /// any request. The reply must be a JSON object with a "variacoes" array.
    /// </summary>
    public async Task<List<ProdutoVariacao>?> BuscarVariacoesProdutosAsync(int? empresaId = null)
    {
        var empId = empresaId ?? Sessao.WebEmpId;
        if (empId <= 0) return null;

        var endpoint = $"/api/v1/produtos/variacoes?empresa_id={empId}";
        var sw = Stopwatch.StartNew();

        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                    $"Variações produtos — HTTP {(int)response.StatusCode}", null, sw.ElapsedMilliseconds);
                return null;
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            // A missing or non-array "variacoes" gives null here. A top-level JSON array makes
            // DeserializeObject<JObject> throw, which ends in the exception branch below.
            var variacoes    = JsonConvert.DeserializeObject<JObject>(jsonResponse)?["variacoes"] as JArray;
            if (variacoes == null)
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                    "Variações produtos — resposta sem a lista 'variacoes'", null, sw.ElapsedMilliseconds);
                return null;
            }

            // An empty "variacoes" array is a success and yields an empty list, unlike the null
            // returned when the key is absent.
            var lista = variacoes.ToObject<List<ProdutoVariacao>>() ?? new List<ProdutoVariacao>();
            Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, sw.ElapsedMilliseconds,
                lista.Count, GetStringSizeBytes(jsonResponse), $"Variações: {lista.Count} item(ns)");
            return lista;
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar variações de produtos", ex, sw.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Tries the sources in order and returns the first non-empty result: two GET routes, then a
    /// POST to /api/pdv/produtos. A successful reply that yields no grade rows counts as a miss and
    /// moves on to the next source. The result is never null, only possibly empty.
    /// </summary>
    public async Task<List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>> BuscarGradeProdutosAsync(int? empresaId = null)
    {
        var empId = empresaId ?? Sessao.WebEmpId;
        if (empId <= 0) return new List<(int, int, string, string)>();

        var endpoints = new[]
        {
            $"/api/v1/produtos/grades?empresa_id={empId}",
            $"/api/pdv/produtos?empresa_id={empId}"
        };

        foreach (var endpoint in endpoints)
        {
            var lista = await TentarBuscarGradeProdutosGetAsync(endpoint);
            if (lista.Count > 0)
                return lista;
        }

        return await TentarBuscarGradeProdutosPostAsync(empId);
    }

    /// <summary>
    /// Never throws. HTTP errors and exceptions are logged and return an empty list, which tells
    /// BuscarGradeProdutosAsync to try the next source.
    /// </summary>
    private async Task<List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>> TentarBuscarGradeProdutosGetAsync(string endpoint)
    {
        var lista = new List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>();
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            sw.Stop();
            if (!response.IsSuccessStatusCode)
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                    $"Grade produtos — HTTP {(int)response.StatusCode}", null, sw.ElapsedMilliseconds);
                return lista;
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            lista = ExtrairGradeProdutos(jsonResponse);
            if (lista.Count > 0)
            {
                // Consumption is logged only when rows were found, so an empty success leaves no
                // consumption entry for this endpoint.
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, sw.ElapsedMilliseconds,
                    lista.Count, GetStringSizeBytes(jsonResponse), $"Grade/variação: {lista.Count} produto(s)");
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar grade de produtos", ex, sw.ElapsedMilliseconds);
        }

        return lista;
    }

    /// <summary>
    /// Last fallback. It sends the company in a JSON body ({"empresa_id": n}) instead of the query
    /// string, to the same path the second GET used.
    /// </summary>
    private async Task<List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>> TentarBuscarGradeProdutosPostAsync(int empId)
    {
        const string endpoint = "/api/pdv/produtos";
        var lista = new List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>();
        var sw = Stopwatch.StartNew();
        try
        {
            var bodyJson = JsonConvert.SerializeObject(new { empresa_id = empId });
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content);
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                LogApiConsumoErro(endpoint, "POST", (int)response.StatusCode,
                    $"Grade produtos — HTTP {(int)response.StatusCode}", null, sw.ElapsedMilliseconds);
                return lista;
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            lista = ExtrairGradeProdutos(jsonResponse);
            if (lista.Count > 0)
            {
                Logger.ApiConsumo(endpoint, "POST", (int)response.StatusCode, sw.ElapsedMilliseconds,
                    lista.Count, GetStringSizeBytes(jsonResponse), $"Grade/variação: {lista.Count} produto(s)");
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "POST", null, "Exceção ao buscar grade de produtos", ex, sw.ElapsedMilliseconds);
        }

        return lista;
    }

    /// <summary>
    /// Accepts four reply shapes: a root array, {"data":[...]}, {"produtos":[...]}, or
    /// {"data":{"produtos":[...]}}, checked in that order. Blank or invalid JSON gives an empty
    /// list. Each item must have a positive "id" and at least one non-empty grade value. For
    /// example, {"id":5,"grade":true} becomes (5, 1, null, null), while
    /// {"id":6,"grade":0,"str_grade":" "} is skipped.
    /// </summary>
    public static List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)> ExtrairGradeProdutos(string json)
    {
        var lista = new List<(int ProdutoId, int Grade, string StrGrade, string ReferenciaGrade)>();
        if (string.IsNullOrWhiteSpace(json))
            return lista;

        JArray? produtos = null;
        try
        {
            // Parsing happens in its own try so malformed JSON returns an empty list. The per-item
            // reads below are outside that try.
            var root = JToken.Parse(json);
            if (root.Type == JTokenType.Array)
                produtos = (JArray)root;
            else if (root["data"] is JArray da)
                produtos = da;
            else if (root["produtos"] is JArray pa)
                produtos = pa;
            else if (root["data"]?["produtos"] is JArray nested)
                produtos = nested;
        }
        catch
        {
            return lista;
        }

        if (produtos == null)
            return lista;

        // OfType<JObject>() skips array entries that are not objects, such as numbers or nested
        // arrays.
        foreach (var item in produtos.OfType<JObject>())
        {
            var id = item["id"]?.Value<int>() ?? 0;
            if (id <= 0) continue;

            // The snake_case key is checked first. A JSON null under "grade" is a token, not a C#
            // null, so it does not fall back to "Grade"; it reaches ParseGradeToken and becomes 0.
            var grade = ParseGradeToken(item["grade"] ?? item["Grade"]);
            var strGrade = (item["str_grade"]?.ToString() ?? item["strGrade"]?.ToString());
            // Whitespace-only text becomes null and other text is trimmed, so "  " counts as no
            // grade text in the filter below.
            strGrade = NullIfEmpty(strGrade);
            var refGrade = (item["referencia_grade"]?.ToString() ?? item["referenciaGrade"]?.ToString());
            refGrade = NullIfEmpty(refGrade);

            // Keeps the item if any of the three grade fields carries information. An item with
            // grade 0 and both texts empty adds nothing.
            if (grade != 0 || !string.IsNullOrEmpty(strGrade) || !string.IsNullOrEmpty(refGrade))
                lista.Add((id, grade, strGrade, refGrade));
        }

        return lista;
    }

    /// <summary>
    /// Same shape detection as the paged parser, but it drops the page information and replaces a
    /// null list with an empty one.
    /// </summary>
    private static List<Produto>? DeserializarProdutosApi(string jsonResponse)
    {
        var (produtos, _, _) = DeserializarProdutosApiPaginado(jsonResponse);
        return produtos ?? new List<Produto>();
    }

    /// <summary>
    /// Classifies the reply. A root array is legacy. An object with a "data" or "produtos" array
    /// and "last_page" is paged. Such an array with neither "last_page" nor "total" is legacy. With
    /// "total" but no "last_page", both outputs stay unset and the caller stops after this page.
    /// Grade fields are re-read from the raw item so their aliases apply.
    /// </summary>
    private static (List<Produto>? Produtos, int? LastPage, bool RespostaLegada) DeserializarProdutosApiPaginado(string jsonResponse)
    {
        try
        {
            var root = JToken.Parse(jsonResponse);
            int? lastPage = null;
            bool respostaLegada = false;
            JArray? produtosArray;

            if (root.Type == JTokenType.Array)
            {
                produtosArray = (JArray)root;
                respostaLegada = true;
            }
            else
            {
                // "data" is checked before "produtos". A non-array "data" falls through to
                // "produtos".
                produtosArray = root["data"] as JArray ?? root["produtos"] as JArray;
                if (produtosArray != null && root["last_page"] != null)
                    lastPage = root["last_page"]!.Value<int>();
                else if (produtosArray != null && root["total"] == null)
                    respostaLegada = true; // lista simples sem wrapper
            }

            // With no array found, the whole document is tried as a product list and marked
            // legacy. If that also fails, the catch below tries the same thing again, and a second
            // failure escapes to the caller.
            if (produtosArray == null)
                return (JsonConvert.DeserializeObject<List<Produto>>(jsonResponse), null, true);

            var produtos = new List<Produto>();
            foreach (var item in produtosArray.OfType<JObject>())
            {
                // ToObject fills the ordinary properties. The three grade properties are then
                // overwritten below so the alias keys and the bool or string forms are handled the
                // same way as in ExtrairGradeProdutos.
                var produto = item.ToObject<Produto>();
                if (produto == null)
                    continue;

                produto.Grade = ParseGradeToken(item["grade"] ?? item["Grade"]);
                produto.StrGrade = NullIfEmpty(item["str_grade"]?.ToString() ?? item["strGrade"]?.ToString());
                produto.ReferenciaGrade = NullIfEmpty(item["referencia_grade"]?.ToString() ?? item["referenciaGrade"]?.ToString());
                produtos.Add(produto);
            }

            return (produtos, lastPage, respostaLegada);
        }
        catch
        {
            return (JsonConvert.DeserializeObject<List<Produto>>(jsonResponse), null, true);
        }
    }

    /// <summary>
    /// Converts grade tokens to int. Null or a JSON null gives 0, true gives 1, false gives 0, an
    /// integer or a numeric string such as "3" gives that number, and anything int.TryParse
    /// rejects, such as "abc", gives 0.
    /// </summary>
    private static int ParseGradeToken(JToken? t)
    {
        if (t == null || t.Type == JTokenType.Null)
            return 0;
        if (t.Type == JTokenType.Boolean)
            return t.Value<bool>() ? 1 : 0;
        if (int.TryParse(t.ToString(), out var i))
            return i;
        return 0;
    }

    /// <summary>
    /// The shared normalizer for optional text from the API: null, empty or whitespace-only becomes
    /// null, and anything else is returned trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Fetches the whole client list in one request, with no paging and no empresa_id. Each DTO is
    /// copied field by field into a Cliente. It returns null on an HTTP error, on an exception, or
    /// when the body is the JSON literal null.
    /// </summary>
    public async Task<List<Cliente>?> BuscarClientesAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var endpoint = "/api/v1/clientes";
            var response = await _httpClient.GetAsync(endpoint);
            // With HttpClient's default completion option, GetAsync has already buffered the body,
            // so the elapsed time includes the download and not just the headers.
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var responseSize = GetStringSizeBytes(jsonResponse);
                var clientesApi = JsonConvert.DeserializeObject<List<ClienteApiResponse>>(jsonResponse);
                
                List<Cliente>? clientes = null;
                if (clientesApi != null)
                {
                    clientes = clientesApi.Select(ca =>
                    {
                        var cliente = new Cliente
                        {
                            Id = ca.Id,
                            RazaoSocial = ca.RazaoSocial,
                            NomeFantasia = ca.NomeFantasia,
                            CpfCnpj = ca.CpfCnpj,
                            Ie = ca.Ie,
                            Contribuinte = ca.Contribuinte,
                            ConsumidorFinal = ca.ConsumidorFinal,
                            Email = ca.Email,
                            Telefone = ca.Telefone,
                            CidadeId = ca.CidadeId,
                            Rua = ca.Rua,
                            Cep = ca.Cep,
                            Numero = ca.Numero,
                            Bairro = ca.Bairro,
                            Complemento = ca.Complemento,
                            Status = ca.Status,
                            ValorCredito = ca.ValorCredito,
                            Endereco = ca.Endereco,
                            Info = ca.Info,
                            Cidade = ca.Cidade,
                        };
                        // Only this list path derives the computed fields. GetClienteByIdAsync,
                        // PostClienteStoreAsync and DeserializarClienteApiResponse copy the same
                        // fields but never call AplicarCamposDerivados.
                        ClienteFormatacao.AplicarCamposDerivados(cliente, ca.Cidade);
                        return cliente;
                    }).ToList();
                }
                
                Logger.ApiConsumo(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    clientes?.Count,
                    responseSize,
                    $"Clientes recuperados: {clientes?.Count ?? 0}"
                );
                return clientes;
            }
            else
            {
                LogApiConsumoErro(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds
                );
                Console.WriteLine($"Erro ao buscar clientes: {response.StatusCode}");
                return null;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(
                "/api/v1/clientes",
                "GET",
                null,
                "Exceção ao buscar clientes",
                ex,
                stopwatch.ElapsedMilliseconds
            );
            Console.WriteLine("Ocorreu um erro na requisição de clientes: " + ex.Message);
            return null;
        }
    }

    /// <summary>Busca cliente por ID na API (API v1/clientes/{id}?empresa_id=).</summary>
    public async Task<Cliente?> GetClienteByIdAsync(int id)
    {
        var endpoint = $"/api/v1/clientes/{id}?empresa_id={Sessao.WebEmpId}";
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            sw.Stop();

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var dto = JsonConvert.DeserializeObject<ClienteApiResponse>(json);
                if (dto == null) return null;
                return new Cliente
                {
                    Id = dto.Id,
                    RazaoSocial = dto.RazaoSocial,
                    NomeFantasia = dto.NomeFantasia,
                    CpfCnpj = dto.CpfCnpj,
                    Ie = dto.Ie,
                    Contribuinte = dto.Contribuinte,
                    ConsumidorFinal = dto.ConsumidorFinal,
                    Email = dto.Email,
                    Telefone = dto.Telefone,
                    CidadeId = dto.CidadeId,
                    Rua = dto.Rua,
                    Cep = dto.Cep,
                    Numero = dto.Numero,
                    Bairro = dto.Bairro,
                    Complemento = dto.Complemento,
                    Status = dto.Status,
                    ValorCredito = dto.ValorCredito,
                    Endereco = dto.Endereco,
                    Info = dto.Info,
                    Cidade = dto.Cidade
                };
            }
            // Reached only on a non-success status, because the success branch always returns.
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, $"Status HTTP: {response.StatusCode}", null, sw.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar cliente por ID", ex, sw.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>CPF/CNPJ apenas números, mín. 11 dígitos.</summary>
    public async Task<Cliente?> BuscarClientePorDocumentoAsync(string? cpfCnpj)
    {
        var digitos = ClienteFormatacao.SomenteDigitos(cpfCnpj);
        if (digitos.Length < 11)
            return null;

        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return null;

        var endpoint =
            $"/api/v1/integracao-orcamento/cliente-por-documento?empresa_id={empId}&cpf_cnpj={Uri.EscapeDataString(digitos)}";
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                // The raw error body is used as the logged message, so the server's own
                // explanation appears in the log.
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, await response.Content.ReadAsStringAsync(), null, sw.ElapsedMilliseconds);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            // A blank body or the literal null means no client has this document. It is a normal
            // not-found, not an error, and is not logged.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
                return null;

            var resumo = JsonConvert.DeserializeObject<ClienteDocumentoResumoApi>(json);
            // "is not > 0" is true both when resumo is null and when its Id is zero or negative,
            // so a single check covers both.
            if (resumo?.Id is not > 0)
                return null;

            return await GetClienteByIdAsync(resumo.Id);
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar cliente por documento", ex, sw.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>Telefone apenas números, mín. 10 dígitos (fixo).</summary>
    public async Task<Cliente?> BuscarClientePorTelefoneAsync(string? telefone)
    {
        var digitos = ClienteFormatacao.SomenteDigitos(telefone);
        if (digitos.Length < 10)
            return null;

        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return null;

        var endpoint =
            $"/api/v1/integracao-orcamento/cliente-por-telefone?empresa_id={empId}&telefone={Uri.EscapeDataString(digitos)}";
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, await response.Content.ReadAsStringAsync(), null, sw.ElapsedMilliseconds);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
                return null;

            var resumo = JsonConvert.DeserializeObject<ClienteTelefoneResumoApi>(json);
            if (resumo?.Id is not > 0)
                return null;

            return await GetClienteByIdAsync(resumo.Id);
        }
        catch (Exception ex)
        {
            sw.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar cliente por telefone", ex, sw.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>Cadastra cliente na API (POST /api/v1/clientes/store). Retorna (true, mensagem) em sucesso ou (false, erro).</summary>
    public async Task<(bool success, string message, Cliente? cliente)> PostClienteStoreAsync(ClienteStoreUpdateRequest request)
    {
        var endpoint = "/api/v1/clientes/store";
        var sw = Stopwatch.StartNew();
        try
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(request, settings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content);
            sw.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                Cliente? cliente = null;
                try
                {
                    var dto = JsonConvert.DeserializeObject<ClienteApiResponse>(body);
                    if (dto != null && dto.Id > 0)
                        cliente = new Cliente
                        {
                            Id = dto.Id,
                            RazaoSocial = dto.RazaoSocial,
                            NomeFantasia = dto.NomeFantasia,
                            CpfCnpj = dto.CpfCnpj,
                            Ie = dto.Ie,
                            Contribuinte = dto.Contribuinte,
                            ConsumidorFinal = dto.ConsumidorFinal,
                            Email = dto.Email,
                            Telefone = dto.Telefone,
                            CidadeId = dto.CidadeId,
                            Rua = dto.Rua,
                            Cep = dto.Cep,
                            Numero = dto.Numero,
                            Bairro = dto.Bairro,
                            Complemento = dto.Complemento,
                            Status = dto.Status,
                            ValorCredito = dto.ValorCredito,
                            Endereco = dto.Endereco,
                            Info = dto.Info,
                            Cidade = dto.Cidade
                        };
                }
                catch { }
                Logger.ApiEnvio(endpoint, "POST", (int)response.StatusCode, sw.ElapsedMilliseconds, GetStringSizeBytes(json), GetStringSizeBytes(body), null, "Cliente cadastrado");
                return (true, "Cliente cadastrado com sucesso.", cliente);
            }
            // On failure the raw response body is both logged and returned as the user-facing
            // message.
            Logger.ApiEnvioErro(endpoint, "POST", (int)response.StatusCode, body, null, sw.ElapsedMilliseconds, null, body);
            return (false, body ?? $"Erro {response.StatusCode}", null);
        }
        catch (Exception ex)
        {
            sw.Stop();
            Logger.ApiEnvioErro(endpoint, "POST", null, "Exceção ao cadastrar cliente", ex, sw.ElapsedMilliseconds);
            return (false, ex.Message, null);
        }
    }

    /// <summary>Atualiza cliente na API (PUT /api/v1/clientes/update). Retorna (true, mensagem) em sucesso ou (false, erro).</summary>
    public async Task<(bool success, string message, Cliente? cliente)> PutClienteUpdateAsync(ClienteStoreUpdateRequest request)
    {
        if (request?.Id == null || request.Id.Value <= 0)
            return (false, "ID do cliente é obrigatório para atualização.", null);
        var endpoint = "/api/v1/clientes/update";
        var sw = Stopwatch.StartNew();
        try
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(request, settings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PutAsync(endpoint, content);
            sw.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Parsing is delegated to DeserializarClienteApiResponse, so an unparseable
                // success body still returns true with a null Cliente.
                var cliente = DeserializarClienteApiResponse(body);
                Logger.ApiEnvio(endpoint, "PUT", (int)response.StatusCode, sw.ElapsedMilliseconds, GetStringSizeBytes(json), GetStringSizeBytes(body), $"ClienteId: {request.Id}", "Cliente atualizado");
                return (true, "Cliente atualizado com sucesso.", cliente);
            }
            Logger.ApiEnvioErro(endpoint, "PUT", (int)response.StatusCode, body, null, sw.ElapsedMilliseconds, $"ClienteId: {request.Id}", body);
            return (false, body ?? $"Erro {response.StatusCode}", null);
        }
        catch (Exception ex)
        {
            sw.Stop();
            Logger.ApiEnvioErro(endpoint, "PUT", null, "Exceção ao atualizar cliente", ex, sw.ElapsedMilliseconds, $"ClienteId: {request.Id}");
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Returns null for a blank body, a body that fails to deserialize, or a DTO whose Id is zero
    /// or below. It never throws.
    /// </summary>
    private static Cliente? DeserializarClienteApiResponse(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;
        try
        {
            var dto = JsonConvert.DeserializeObject<ClienteApiResponse>(responseBody);
            if (dto == null || dto.Id <= 0) return null;
            return new Cliente
            {
                Id = dto.Id,
                RazaoSocial = dto.RazaoSocial,
                NomeFantasia = dto.NomeFantasia,
                CpfCnpj = dto.CpfCnpj,
                Ie = dto.Ie,
                Contribuinte = dto.Contribuinte,
                ConsumidorFinal = dto.ConsumidorFinal,
                Email = dto.Email,
                Telefone = dto.Telefone,
                CidadeId = dto.CidadeId,
                Rua = dto.Rua,
                Cep = dto.Cep,
                Numero = dto.Numero,
                Bairro = dto.Bairro,
                Complemento = dto.Complemento,
                Status = dto.Status,
                ValorCredito = dto.ValorCredito,
                Endereco = dto.Endereco,
                Info = dto.Info,
                Cidade = dto.Cidade
            };
        }
        catch { return null; }
    }

    /// <summary>Exclui cliente na API (DELETE /api/v1/clientes/delete). Body: id. Retorna (true, mensagem) ou (false, erro).</summary>
    public async Task<(bool success, string message)> DeleteClienteAsync(int id)
    {
        var endpoint = "/api/v1/clientes/delete";
        var sw = Stopwatch.StartNew();
        try
        {
            var json = JsonConvert.SerializeObject(new { id });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Delete, endpoint) { Content = content };
            var response = await _httpClient.SendAsync(request);
            sw.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                Logger.ApiEnvio(endpoint, "DELETE", (int)response.StatusCode, sw.ElapsedMilliseconds, GetStringSizeBytes(json), GetStringSizeBytes(body), $"ClienteId: {id}", "Cliente removido");
                return (true, "Cliente removido com sucesso.");
            }
            Logger.ApiEnvioErro(endpoint, "DELETE", (int)response.StatusCode, body, null, sw.ElapsedMilliseconds, $"ClienteId: {id}", body);
            return (false, body ?? $"Erro {response.StatusCode}");
        }
        catch (Exception ex)
        {
            sw.Stop();
            Logger.ApiEnvioErro(endpoint, "DELETE", null, "Exceção ao remover cliente", ex, sw.ElapsedMilliseconds, $"ClienteId: {id}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Reads the body before checking the status so that both the success and error paths can log
    /// it. After parsing, it logs warnings for Id 0 and for a missing city, but still returns the
    /// emitente in those cases.
    /// </summary>
    public async Task<Emitente?> GetEmitenteAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var endpoint = "/api/v1/emitente";
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            // Lê a resposta bruta primeiro para exibir no log
            var jsonResponse = await response.Content.ReadAsStringAsync();
            var responseSize = GetStringSizeBytes(jsonResponse);

            Logger.Info($"GET {endpoint} → Status: {(int)response.StatusCode} | Tamanho: {responseSize} bytes",
                        "APIHandler.GetEmitenteAsync");
            // The Math.Min bound keeps Substring in range for short bodies. A 120-character body
            // is logged whole, and a 2000-character body is logged as its first 500 characters.
            Logger.Info($"JSON recebido: {jsonResponse?.Substring(0, Math.Min(jsonResponse?.Length ?? 0, 500))}",
                        "APIHandler.GetEmitenteAsync");

            if (response.IsSuccessStatusCode)
            {
                var emitente = ParseEmitenteResponse(jsonResponse);

                if (emitente == null)
                {
                    Logger.Warning("Desserialização retornou null — JSON pode ter estrutura diferente da esperada",
                                   "APIHandler.GetEmitenteAsync");
                    return null;
                }

                if (emitente.Id == 0)
                    Logger.Warning($"Emitente desserializado mas Id=0. JSON: {jsonResponse?.Substring(0, Math.Min(jsonResponse?.Length ?? 0, 300))}",
                                   "APIHandler.GetEmitenteAsync");

                // Copies the nested city id into CidadeId when only the city object carried it, so
                // code that reads only CidadeId still finds the city.
                if (!emitente.CidadeId.HasValue && emitente.Cidade?.Id > 0)
                    emitente.CidadeId = emitente.Cidade.Id;

                if (!emitente.CidadeId.HasValue)
                    Logger.Warning(
                        "Emitente sem cidade (cidade_id nulo no Web). Informe cidade no cadastro da empresa no ERP para NFC-e e endereço completo.",
                        "APIHandler.GetEmitenteAsync");

                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                                  null, responseSize,
                                  $"Emitente recuperado: Id={emitente.Id} | Nome={emitente.Nome} | CNPJ={emitente.CpfCnpj}");
                return emitente;
            }
            else
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                                  $"Status HTTP: {response.StatusCode} | Resposta: {jsonResponse}",
                                  null, stopwatch.ElapsedMilliseconds);
                Console.WriteLine($"Erro ao buscar emitente: {response.StatusCode} - {jsonResponse}");
                return null;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro("/api/v1/emitente", "GET", null,
                              "Exceção ao buscar emitente", ex, stopwatch.ElapsedMilliseconds);
            Console.WriteLine("Ocorreu um erro na requisição de emitente: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A blank body or the literal null gives null. Otherwise it finds the object that holds the
    /// emitente fields, maps it through the alias lists, and logs data-quality warnings. Only
    /// JsonException is handled here, which includes malformed JSON from JToken.Parse; any other
    /// exception propagates to GetEmitenteAsync's catch.
    /// </summary>
    private static Emitente? ParseEmitenteResponse(string? jsonResponse)
    {
        if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.Trim() == "null")
            return null;

        try
        {
            var root = JToken.Parse(jsonResponse);
            var token = ResolverTokenEmitente(root);
            if (token == null)
                return null;

            var e = MapEmitenteFromJson(token);

            if (e.Id == 0)
            {
                Logger.Warning(
                    "Emitente parseado sem id. Chaves no JSON: " + string.Join(", ", ((JObject)token).Properties().Select(p => p.Name)),
                    "APIHandler.GetEmitenteAsync");
            }

            // Aqui apenas registra qualidade do dado recebido.
            if (string.IsNullOrWhiteSpace(e.Nome) && string.IsNullOrWhiteSpace(e.CpfCnpj))
            {
                Logger.Warning(
                    "Emitente parseado sem nome/CNPJ — verifique aliases no JSON da API (nome, razao_social, cpf_cnpj).",
                    "APIHandler.GetEmitenteAsync");
            }

            return e;
        }
        catch (JsonException jex)
        {
            // Cadastro incompleto no Web: API retorna 200 com strings vazias onde a entidade espera inteiros.
            var path = (jex as JsonSerializationException)?.Path;
            Logger.Warning(
                $"Falha ao desserializar emitente (cadastro Web incompleto ou JSON alterado): {jex.Message}" +
                (string.IsNullOrEmpty(path) ? "" : $" | JSON Path: {path}"),
                "APIHandler.GetEmitenteAsync");
            Console.WriteLine($"Erro ao interpretar JSON do emitente: {jex.Message}");
            return null;
        }
    }

    /// <summary>
    /// API v1 pode responder { "emitente": {...} }, { "data": { "id", "nome", ... } } ou o objeto na raiz.
    /// </summary>
    private static JToken? ResolverTokenEmitente(JToken root)
    {
        if (root.Type != JTokenType.Object)
            return root;

        if (TokenPareceEmitente(root))
            return root;

        foreach (var key in new[] { "data", "emitente", "empresa" })
        {
            if (root[key] is JObject inner && TokenPareceEmitente(inner))
                return inner;
        }

        return root;
    }

    /// <summary>
    /// Checks only that the key exists. A key present with a JSON null value still counts, because
    /// the indexer returns a null-valued token rather than a C# null.
    /// </summary>
    private static bool TokenPareceEmitente(JToken token) =>
        token["id"] != null
        || token["nome"] != null
        || token["razao_social"] != null
        || token["cpf_cnpj"] != null
        || token["cnpj"] != null;

    /// <summary>
    /// Each field lists its alias keys in priority order, and the first usable value wins. Required
    /// ints fall back to 0, and the timestamps fall back to default(DateTime). Optional counters
    /// and series stay null when absent, so missing and zero can be told apart.
    /// </summary>
    private static Emitente MapEmitenteFromJson(JToken t)
    {
        var e = new Emitente
        {
            Id = IntToken(t, "id") ?? 0,
            Nome = StrToken(t, "nome", "razao_social", "razao"),
            NomeFantasia = StrToken(t, "nome_fantasia", "fantasia"),
            CpfCnpj = StrToken(t, "cpf_cnpj", "cnpj", "cpf"),
            AutXml = StrToken(t, "aut_xml"),
            Ie = StrToken(t, "ie", "inscricao_estadual"),
            Email = StrToken(t, "email"),
            Celular = StrToken(t, "celular", "telefone", "fone", "whatsapp"),
            Status = IntToken(t, "status") ?? 0,
            Cep = StrToken(t, "cep"),
            Rua = StrToken(t, "rua", "logradouro", "endereco"),
            Numero = StrToken(t, "numero", "numero_endereco"),
            Bairro = StrToken(t, "bairro"),
            Complemento = StrToken(t, "complemento"),
            CidadeId = IntToken(t, "cidade_id"),
            NumeroUltimaNfeProducao = IntToken(t, "numero_ultima_nfe_producao"),
            NumeroUltimaNfeHomologacao = IntToken(t, "numero_ultima_nfe_homologacao"),
            NumeroSerieNfe = IntToken(t, "numero_serie_nfe"),
            NumeroUltimaNfceProducao = IntToken(t, "numero_ultima_nfce_producao"),
            NumeroUltimaNfceHomologacao = IntToken(t, "numero_ultima_nfce_homologacao"),
            NumeroSerieNfce = IntToken(t, "numero_serie_nfce"),
            NumeroUltimaCteProducao = IntToken(t, "numero_ultima_cte_producao"),
            NumeroUltimaCteHomologacao = IntToken(t, "numero_ultima_cte_homologacao"),
            NumeroSerieCte = IntToken(t, "numero_serie_cte"),
            NumeroUltimaMdfeProducao = IntToken(t, "numero_ultima_mdfe_producao"),
            NumeroUltimaMdfeHomologacao = IntToken(t, "numero_ultima_mdfe_homologacao"),
            NumeroSerieMdfe = IntToken(t, "numero_serie_mdfe"),
            NumeroUltimaNfse = IntToken(t, "numero_ultima_nfse"),
            NumeroSerieNfse = IntToken(t, "numero_serie_nfse"),
            Csc = StrToken(t, "csc"),
            CscId = StrToken(t, "csc_id"),
            Ambiente = IntToken(t, "ambiente") ?? 0,
            Tributacao = StrToken(t, "tributacao"),
            TokenIbpt = StrToken(t, "token_ibpt"),
            LimiteCadastroEmpresas = IntToken(t, "limite_cadastro_empresas") ?? 0,
            PercApCred = StrToken(t, "perc_ap_cred"),
            ExclusaoIcmsPisCofins = IntToken(t, "exclusao_icms_pis_cofins"),
            ObservacaoPadraoNfe = StrToken(t, "observacao_padrao_nfe"),
            ObservacaoPadraoNfce = StrToken(t, "observacao_padrao_nfce"),
            MensagemAproveitamentoCredito = StrToken(t, "mensagem_aproveitamento_credito"),
            DiaVencimentoBoleto = IntToken(t, "dia_vencimento_boleto"),
            ReceberComBoleto = IntToken(t, "receber_com_boleto"),
            AsaasId = StrToken(t, "asaas_id"),
            Logo = StrToken(t, "logo"),
            CreatedAt = DateToken(t, "created_at") ?? default,
            UpdatedAt = DateToken(t, "updated_at") ?? default,
        };

        // Only an object under "cidade" is mapped. A plain string such as "cidade":"Name" is
        // ignored and Cidade stays null.
        if (t["cidade"] is JObject cidadeObj)
            e.Cidade = MapCidadeFromJson(cidadeObj);

        // Evita CidadeId=null com objeto cidade preenchido (API relação vs texto).
        if (!e.CidadeId.HasValue && e.Cidade?.Id > 0)
            e.CidadeId = e.Cidade.Id;
        // The reverse backfill. For example, "cidade_id":7 with a city object that has no id sets
        // the object's Id to 7, so both sides agree.
        if (e.Cidade != null && e.Cidade.Id <= 0 && e.CidadeId.HasValue)
            e.Cidade.Id = e.CidadeId.Value;

        return e;
    }

    /// <summary>
    /// The city keys also accept aliases, for example "codigo_ibge" or "ibge" for the code and
    /// "estado" for the UF. Unlike the emitente, missing dates stay null here.
    /// </summary>
    private static Cidade MapCidadeFromJson(JToken t)
    {
        return new Cidade
        {
            Id = IntToken(t, "id") ?? 0,
            Codigo = StrToken(t, "codigo", "codigo_ibge", "ibge"),
            Nome = StrToken(t, "nome", "cidade"),
            Uf = StrToken(t, "uf", "estado"),
            Info = StrToken(t, "info"),
            CreatedAt = DateToken(t, "created_at"),
            UpdatedAt = DateToken(t, "updated_at"),
        };
    }

    /// <summary>
    /// Returns the first key whose value is neither null nor blank, trimmed. Non-string tokens such
    /// as numbers are converted with ToString. For example, {"nome":"  ","razao_social":"Loja A"}
    /// gives "Loja A", because the blank "nome" is skipped. If no key has a usable value, the
    /// result is null.
    /// </summary>
    private static string? StrToken(JToken t, params string[] keys)
    {
        foreach (var key in keys)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) continue;
            var s = v.Type == JTokenType.String ? v.Value<string>() : v.ToString();
            if (!string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }
        return null;
    }

    /// <summary>
    /// An Integer token is read directly. Any other token is tried with int.TryParse on its text,
    /// and a failure moves on to the next alias instead of stopping. For example, "status":"" is
    /// skipped, the result is null, and the caller's "?? 0" makes it 0.
    /// </summary>
    private static int? IntToken(JToken t, params string[] keys)
    {
        foreach (var key in keys)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) continue;
            if (v.Type == JTokenType.Integer)
                return v.Value<int>();
            if (int.TryParse(v.ToString(), out var i))
                return i;
        }
        return null;
    }

    /// <summary>
    /// JToken.Parse turns ISO-like strings into Date tokens by default, so those are read directly.
    /// Any other text goes through DateTime.TryParse with the current culture, and unparseable or
    /// missing values give null.
    /// </summary>
    private static DateTime? DateToken(JToken t, string key)
    {
        var v = t[key];
        if (v == null || v.Type == JTokenType.Null) return null;
        if (v.Type == JTokenType.Date)
            return v.Value<DateTime>();
        if (DateTime.TryParse(v.ToString(), out var dt))
            return dt;
        return null;
    }

    /// <summary>
    /// Returns the file bytes, or null for a blank name, a non-success status, or any exception.
    /// Unlike the API calls, no failure here is logged.
    /// </summary>
    public async Task<byte[]?> DownloadLogoAsync(string logoFileName)
    {
        if (string.IsNullOrWhiteSpace(logoFileName))
            return null;

        try
        {
            // Remove barra inicial se existir para evitar caminhos duplos
            var cleanFileName = logoFileName.TrimStart('/');
            // The path has no leading slash, so it is resolved against BaseAddress by the standard
            // relative-URI rules instead of from the host root like the "/api/..." routes.
            var endpoint = $"uploads/logos/{cleanFileName}";
            var response = await _httpClient.GetAsync(endpoint);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsByteArrayAsync();
            }
        }
        catch (Exception)
        {
            // Ignora silenciosamente - usuário pode não ter internet
        }

        return null;
    }

    /// <summary>
    /// Loads the full city list from a route without the v1 prefix, with no company filter. It
    /// returns null on any failure and whatever the list deserializes to on success.
    /// </summary>
    public async Task<List<Cidade>?> GetCidadesAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var endpoint = "/api/buscaCidades";
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var cidades = JsonConvert.DeserializeObject<List<Cidade>>(jsonResponse);
                var responseSize = GetStringSizeBytes(jsonResponse);
                Logger.ApiConsumo(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    cidades?.Count,
                    responseSize,
                    $"Cidades recuperadas: {cidades?.Count ?? 0}"
                );
                return cidades;
            }
            else
            {
                LogApiConsumoErro(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds
                );
                Console.WriteLine($"Erro ao buscar cidades: {response.StatusCode}");
                return null;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(
                "/api/buscaCidades",
                "GET",
                null,
                "Exceção ao buscar cidades",
                ex,
                stopwatch.ElapsedMilliseconds
            );
            Console.WriteLine("Ocorreu um erro na requisição de cidades: " + ex.Message);
            return null;
        }
    }

    /// <summary>Naturezas de operação ativas do tenant (GET /api/v1/natureza-operacao).</summary>
    public async Task<(List<NaturezaOperacao>? Lista, bool TokenInsuficiente)> BuscarNaturezasOperacaoAsync()
    {
        var endpoint = "/api/v1/natureza-operacao";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var token = JToken.Parse(jsonResponse);
                // The cast to JToken lets both branches of the conditional share one type. A root
                // that is neither an array nor an object with a "data" array gives null.
                var data = token is JArray arr
                    ? (JToken)arr
                    : (token as JObject)?["data"] as JArray;
                if (data == null)
                {
                    LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                        "Resposta sem lista de naturezas de operação", null, stopwatch.ElapsedMilliseconds);
                    return (null, false);
                }

                var lista = data.ToObject<List<NaturezaOperacao>>() ?? new List<NaturezaOperacao>();
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    lista.Count, GetStringSizeBytes(jsonResponse), $"Naturezas de operação recuperadas: {lista.Count}");
                return (lista, false);
            }

            var insuficiente = (int)response.StatusCode == 403;
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                insuficiente
                    ? "Token sem a permissão natureza_operacao.read"
                    : $"Status HTTP: {response.StatusCode}",
                null, stopwatch.ElapsedMilliseconds);
            return (null, insuficiente);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null,
                "Exceção ao buscar naturezas de operação", ex, stopwatch.ElapsedMilliseconds);
            return (null, false);
        }
    }

    /// <summary>
    /// Deserializes the body directly as a list, so the reply must be a root JSON array. An object
    /// body throws and is handled in the catch.
    /// </summary>
    public async Task<List<TipoPagamento>?> GetTiposPagamentoAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var endpoint = "/api/pdv/tipos-pagamento";
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var tipos = JsonConvert.DeserializeObject<List<TipoPagamento>>(jsonResponse);
                var responseSize = GetStringSizeBytes(jsonResponse);
                Logger.ApiConsumo(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    tipos?.Count,
                    responseSize,
                    $"Tipos de pagamento recuperados: {tipos?.Count ?? 0}"
                );
                return tipos;
            }
            else
            {
                LogApiConsumoErro(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds
                );
                Console.WriteLine($"Erro ao buscar tipos de pagamento: {response.StatusCode}");
                return null;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(
                "/api/pdv/tipos-pagamento",
                "GET",
                null,
                "Exceção ao buscar tipos de pagamento",
                ex,
                stopwatch.ElapsedMilliseconds
            );
            Console.WriteLine("Ocorreu um erro na requisição de tipos de pagamento: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Needs an explicit company id, unlike most methods here, which read Sessao. An id of 0 or
    /// below returns null without a request.
    /// </summary>
    public async Task<List<PDV.Core.Application.DTOs.ListaPreco.ListaPrecoApiResponse>?> BuscarListasPrecoAsync(int empresaId)
    {
        if (empresaId <= 0)
            return null;

        var endpoint = $"/api/pdv/lista-preco?empresa_id={empresaId}";
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var listas = JsonConvert.DeserializeObject<List<PDV.Core.Application.DTOs.ListaPreco.ListaPrecoApiResponse>>(json);
                var responseSize = GetStringSizeBytes(json);
                Logger.ApiConsumo(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    listas?.Count,
                    responseSize,
                    $"Listas de preço: {listas?.Count ?? 0}");
                return listas;
            }

            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode}", null, stopwatch.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null,
                "Exceção ao buscar listas de preço", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Serializes the whole Venda with default settings, so null properties are sent as JSON nulls.
    /// The result is only true or false; details go to the log and the console.
    /// </summary>
    public async Task<bool> PostVendaAsync(Venda venda)
    {
        var endpoint = "/api/v1/vendas-pdv/store";

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var jsonContent = JsonConvert.SerializeObject(venda);
            var tamanhoPayload = GetStringSizeBytes(jsonContent);

            var content = new StringContent(
                jsonContent,
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(endpoint, content);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var tamanhoResposta = GetStringSizeBytes(responseContent);
                Logger.ApiEnvio(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    tamanhoPayload,
                    tamanhoResposta,
                    null,
                    $"Venda enviada com sucesso | UsuarioID: {venda.usuario_id} | Total: R$ {venda.total:F2}"
                );
                return true;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Logger.ApiEnvioErro(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds,
                    $"UsuarioID: {venda?.usuario_id}",
                    errorContent
                );
                Console.WriteLine($"Erro ao enviar venda: {response.StatusCode} - {errorContent}");
                return false;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                null,
                "Exceção ao enviar venda",
                ex,
                stopwatch.ElapsedMilliseconds,
                $"UsuarioID: {venda?.usuario_id}"
            );
            Console.WriteLine("Ocorreu um erro ao enviar a venda: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same route and payload as PostVendaAsync. The only difference is that a success also marks
    /// the local cupom with status "S". A rejected request or an exception leaves the local status
    /// untouched.
    /// </summary>
    public async Task<bool> PostVendaPendenteAsync(Venda venda, int cupomId)
    {
        var endpoint = "/api/v1/vendas-pdv/store";

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var jsonContent = JsonConvert.SerializeObject(venda);
            var tamanhoPayload = GetStringSizeBytes(jsonContent);

            var content = new StringContent(
                jsonContent,
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(endpoint, content);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                // Atualiza o cupom para S (sincronizado)
                var responseContent = await response.Content.ReadAsStringAsync();
                var tamanhoResposta = GetStringSizeBytes(responseContent);
                
                // The server has accepted the sale, so a failed local mark is only logged and the
                // send still counts as done; it is not posted again in this run.
                try
                {
                    // A new DatabaseHelper is opened on the configured database path for this one
                    // update.
                    var databaseHelper = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
                    databaseHelper.AtualizarStatusEnvioCupom(cupomId, "S");
                }
                catch (Exception exMarca)
                {
                    Logger.Error($"Venda pendente aceita pelo servidor, mas o cupom {cupomId} não foi marcado como enviado", exMarca, "ApiClient");
                }
                
                Logger.ApiEnvio(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    tamanhoPayload,
                    tamanhoResposta,
                    $"CupomID: {cupomId}",
                    "Venda pendente enviada com sucesso"
                );
                
                return true;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Logger.ApiEnvioErro(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds,
                    $"CupomID: {cupomId}",
                    errorContent
                );
                Console.WriteLine($"Erro ao enviar venda pendente: {response.StatusCode} - {errorContent}");
                return false;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                null,
                "Exceção ao enviar venda pendente",
                ex,
                stopwatch.ElapsedMilliseconds,
                $"CupomID: {cupomId}"
            );
            Console.WriteLine("Ocorreu um erro ao enviar a venda pendente: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Registra venda no crediário na API. POST /api/v1/vendas-pdv/store (formato alinhado ao doc PDV).
    /// Retorna (true, VendaCrediarioResponse, null) em sucesso; (false, null, mensagem) em falha.
    /// </summary>
    public async Task<(bool Sucesso, VendaCrediarioResponse? Resposta, string? MensagemErro)> PostVendaCrediarioAsync(VendaCrediarioRequest request)
    {
        var endpoint = "/api/v1/vendas-pdv/store";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include
            };
            var jsonContent = JsonConvert.SerializeObject(request, settings);
            var tamanhoPayload = GetStringSizeBytes(jsonContent);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(endpoint, content);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var tamanhoResposta = GetStringSizeBytes(responseContent);
                var resposta = JsonConvert.DeserializeObject<VendaCrediarioResponse>(responseContent);
                Logger.ApiEnvio(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    tamanhoPayload,
                    tamanhoResposta,
                    $"ClienteID: {request.ClienteId}",
                    $"Venda crediário ID: {resposta?.Id}"
                );
                return (true, resposta, null);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Logger.ApiEnvioErro(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    $"Status HTTP: {response.StatusCode}",
                    null,
                    stopwatch.ElapsedMilliseconds,
                    $"ClienteID: {request.ClienteId}",
                    errorContent
                );
                // The error text combines the status name and the raw body, for example "Erro
                // BadRequest: {...}".
                return (false, null, $"Erro {response.StatusCode}: {errorContent}");
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                null,
                "Exceção ao enviar venda crediário",
                ex,
                stopwatch.ElapsedMilliseconds,
                $"ClienteID: {request.ClienteId}"
            );
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Only a 2xx from the health route counts as connected. The 5-second token cancels the
    /// request, and the resulting cancellation, like any other exception, gives false.
    /// </summary>
    public async Task<bool> VerificarConexaoAsync()
    {
        try
        {
            // Timeout curto para não travar
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            var endpoint = "/api/v1/health";
            var response = await _httpClient.GetAsync(endpoint, cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Último HTTP Status code da chamada GetFaturasClienteAsync (null = nunca chamou). Útil pra popups de diagnóstico.</summary>
    public int? UltimoStatusFaturas { get; private set; }

    /// <summary>
    /// Busca faturas pendentes de um cliente. GET consultar-faturas-cliente.
    /// </summary>
    public async Task<FaturasClienteResponse?> GetFaturasClienteAsync(int clienteId)
    {
        var endpoint = $"/api/v1/contas-receber/faturas-cliente?empresa_id={Sessao.WebEmpId}&cliente_id={clienteId}";
        var stopwatch = Stopwatch.StartNew();
        UltimoStatusFaturas = null;
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();
            UltimoStatusFaturas = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var tam = GetStringSizeBytes(content);
                var result = JsonConvert.DeserializeObject<FaturasClienteResponse>(content);
                Logger.ApiConsumo(
                    endpoint,
                    "GET",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    result?.Contas?.Count ?? 0,
                    tam,
                    $"Faturas cliente {clienteId}: {result?.Contas?.Count ?? 0} contas"
                );
                return result;
            }
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, $"Status HTTP: {response.StatusCode}", null, stopwatch.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar faturas cliente", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Recebe parcela em aberto. POST receber-parcela-aberta.
    /// </summary>
    public async Task<(bool Sucesso, string Mensagem)> PostContasReceberReceiveAsync(ContasReceberReceiveRequest request)
    {
        var endpoint = "/api/v1/contas-receber/receive";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            request.EmpresaId = Sessao.WebEmpId;
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var jsonContent = JsonConvert.SerializeObject(request, settings);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content);
            stopwatch.Stop();
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // An empty or non-object body keeps the default message, since the server already
                // returned success.
                var msg = "Recebimento registrado com sucesso.";
                try
                {
                    if (JToken.Parse(responseContent) is JObject jo)
                        msg = jo["message"]?.ToString() ?? msg;
                }
                catch (JsonException) { }
                Logger.ApiEnvio(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    GetStringSizeBytes(jsonContent),
                    GetStringSizeBytes(responseContent),
                    $"UsuarioId: {request.UsuarioId}",
                    msg
                );
                return (true, msg);
            }
            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                (int)response.StatusCode,
                responseContent,
                null,
                stopwatch.ElapsedMilliseconds,
                null,
                responseContent
            );
            // On failure the raw response body is both the logged error and the message returned.
            return (false, responseContent ?? $"Erro {response.StatusCode}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                null,
                "Exceção ao registrar recebimento",
                ex,
                stopwatch.ElapsedMilliseconds
            );
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Every null return means the caller should keep its local configuration: no company id, a
    /// blank or null body, an empty object or array, a result without EmpresaId, an HTTP error, or
    /// an exception. Only a parsed object with a non-zero EmpresaId is returned.
    /// </summary>
    public async Task<ConfigGeral?> GetConfigGeralAsync(int? empresaId = null)
    {
        // Empresa do PDV (Sessao/login), nunca em appSettings - evita buscar config da empresa errada no Web.
        var empId = empresaId ?? Sessao.WebEmpId;
        if (empId <= 0)
        {
            Logger.Warning("ConfigGeral ignorada — empresa_id não informado (sessão ou parâmetro)", "APIHandler.GetConfigGeralAsync");
            return null;
        }

        // O Web espera empresa_id/formato_cupom; não enviar empresa_id=0.
        var endpoint = $"/api/config-geral?empresa_id={empId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Tenta o endpoint padrão (sem prefixo v1)
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();
            var jsonResponse = await response.Content.ReadAsStringAsync();
            var responseSize = GetStringSizeBytes(jsonResponse);

            Logger.Info($"GET {endpoint} → Status: {(int)response.StatusCode} | Tamanho: {responseSize} bytes", "APIHandler.GetConfigGeralAsync");

            if (response.IsSuccessStatusCode)
            {
                // API pode retornar null ou corpo vazio quando não há config para a empresa
                if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.Trim() == "null")
                {
                    Logger.Info("ConfigGeral não cadastrada na API para esta empresa.", "APIHandler.GetConfigGeralAsync");
                    return null;
                }

                var trimmed = jsonResponse.Trim();
                // JSON vazio: não usar — sobrescreveria tpp_cupom e outras preferências locais do PDV.
                if (trimmed == "{}" || trimmed == "[]")
                {
                    Logger.Info("ConfigGeral vazia na API ({}). Usando config local.", "APIHandler.GetConfigGeralAsync");
                    return null;
                }

                // "[]" was already excluded above. Any other JSON array makes this call throw,
                // which ends in the catch.
                var configGeral = JsonConvert.DeserializeObject<ConfigGeral>(jsonResponse);
                if (configGeral == null || configGeral.EmpresaId == 0)
                {
                    // Desserialização retornou null ou sem empresa — mantém config local, não zera o cache.
                    Logger.Info("ConfigGeral sem dados úteis na API — mantendo config local.", "APIHandler.GetConfigGeralAsync");
                    return null;
                }
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    null, responseSize,
                    "ConfigGeral OK | SenhaManipula: " + (string.IsNullOrWhiteSpace(configGeral.SenhaManipulaValor) ? "NÃO configurada" : "CONFIGURADA"));
                return configGeral;
            }
            else
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, $"Erro HTTP: {response.StatusCode}", null, stopwatch.ElapsedMilliseconds);
                return null;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar ConfigGeral", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Each filter is added only when supplied. Dates use the pattern yyyy-MM-dd, with the time of
    /// day dropped. The result is never null: failures and a null body both give an empty list.
    /// </summary>
    public async Task<List<Orcamento>> BuscarOrcamentosAsync(DateTime? dataInicio = null, DateTime? dataFim = null, int? clienteId = null)
    {
        var endpoint = $"/api/v1/orcamentos-pdv?empresa_id={Sessao.WebEmpId}";
        if (dataInicio.HasValue)
            endpoint += $"&start_date={dataInicio.Value:yyyy-MM-dd}";
        if (dataFim.HasValue)
            endpoint += $"&end_date={dataFim.Value:yyyy-MM-dd}";
        if (clienteId.HasValue)
            endpoint += $"&cliente_id={clienteId.Value}";

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<List<Orcamento>>(content);
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    result?.Count, GetStringSizeBytes(content), $"Orçamentos recuperados: {result?.Count ?? 0}");
                return result ?? new List<Orcamento>();
            }
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, $"Status HTTP: {response.StatusCode}", null, stopwatch.ElapsedMilliseconds);
            return new List<Orcamento>();
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar orçamentos", ex, stopwatch.ElapsedMilliseconds);
            return new List<Orcamento>();
        }
    }

    /// <summary>
    /// Returns null on a non-success status or an exception, and otherwise whatever the body
    /// deserializes to.
    /// </summary>
    public async Task<Orcamento?> BuscarOrcamentoPorIdAsync(int id)
    {
        var endpoint = $"/api/v1/orcamentos-pdv/{id}?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<Orcamento>(content);
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    null, GetStringSizeBytes(content), $"Orçamento ID={id} carregado");
                return result;
            }
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, $"Status HTTP: {response.StatusCode}", null, stopwatch.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar orçamento", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// The created record is expected under "orcamento" in the reply. It is taken out through a
    /// dynamic JObject, serialized again and deserialized as Orcamento. If that key is absent, the
    /// round trip yields null, so the result can be (true, null, null).
    /// </summary>
    public async Task<(bool success, Orcamento? orcamento, string? erro)> CriarOrcamentoAsync(OrcamentoRequest request)
    {
        var endpoint = "/api/v1/orcamentos-pdv/store";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(request, settings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content);
            stopwatch.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var data = JsonConvert.DeserializeObject<dynamic>(body);
                var orcamento = JsonConvert.DeserializeObject<Orcamento>(
                    JsonConvert.SerializeObject(data?.orcamento)!);
                Logger.ApiEnvio(endpoint, "POST", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    GetStringSizeBytes(json), GetStringSizeBytes(body), null, $"Orçamento criado ID={orcamento?.Id}");
                return (true, orcamento, null);
            }
            Logger.ApiEnvioErro(endpoint, "POST", (int)response.StatusCode, body, null, stopwatch.ElapsedMilliseconds, null, body);
            return (false, null, $"Erro {response.StatusCode}: {body}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(endpoint, "POST", null, "Exceção ao criar orçamento", ex, stopwatch.ElapsedMilliseconds);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// No empresa_id query parameter is added on this PUT, unlike the GET and DELETE routes for the
    /// same resource. Only the path id and the body are sent.
    /// </summary>
    public async Task<(bool success, string? erro)> AtualizarOrcamentoAsync(int id, OrcamentoRequest request)
    {
        var endpoint = $"/api/v1/orcamentos-pdv/{id}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(request, settings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PutAsync(endpoint, content);
            stopwatch.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                Logger.ApiEnvio(endpoint, "PUT", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    GetStringSizeBytes(json), GetStringSizeBytes(body), $"ID={id}", "Orçamento atualizado");
                return (true, null);
            }
            Logger.ApiEnvioErro(endpoint, "PUT", (int)response.StatusCode, body, null, stopwatch.ElapsedMilliseconds, $"ID={id}", body);
            return (false, $"Erro {response.StatusCode}: {body}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(endpoint, "PUT", null, "Exceção ao atualizar orçamento", ex, stopwatch.ElapsedMilliseconds, $"ID={id}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// No request body is sent, so the payload size is logged as 0.
    /// </summary>
    public async Task<(bool success, string? erro)> ExcluirOrcamentoAsync(int id)
    {
        var endpoint = $"/api/v1/orcamentos-pdv/{id}?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.DeleteAsync(endpoint);
            stopwatch.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                Logger.ApiEnvio(endpoint, "DELETE", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    0, GetStringSizeBytes(body), $"ID={id}", "Orçamento excluído");
                return (true, null);
            }
            Logger.ApiEnvioErro(endpoint, "DELETE", (int)response.StatusCode, body, null, stopwatch.ElapsedMilliseconds, $"ID={id}", body);
            return (false, $"Erro {response.StatusCode}: {body}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(endpoint, "DELETE", null, "Exceção ao excluir orçamento", ex, stopwatch.ElapsedMilliseconds, $"ID={id}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// This GET makes the server generate the sale. The reply carries NfeId, and the raw body
    /// becomes the error text on failure.
    /// </summary>
    public async Task<(bool success, GerarVendaOrcamentoResponse? resultado, string? erro)> GerarVendaDoOrcamentoAsync(int id)
    {
        var endpoint = $"/api/v1/orcamentos-pdv/{id}/gerar-venda?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var resultado = JsonConvert.DeserializeObject<GerarVendaOrcamentoResponse>(body);
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    null, GetStringSizeBytes(body), $"Orçamento ID={id} → NFeId={resultado?.NfeId}");
                return (true, resultado, null);
            }

            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, body, null, stopwatch.ElapsedMilliseconds);
            return (false, null, $"Erro {response.StatusCode}: {body}");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao gerar venda do orçamento", ex, stopwatch.ElapsedMilliseconds);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Only builds an absolute URL string; no request is made. The result carries the company in
    /// the query string but not the token, which is only ever sent as a header by _httpClient.
    /// </summary>
    public string UrlCupom80(int orcamentoId) =>
        $"{_baseUrl}/api/v1/orcamentos-pdv/{orcamentoId}/cupom80?empresa_id={Sessao.WebEmpId}";

    public string UrlImprimirA4(int orcamentoId) =>
        $"{_baseUrl}/api/v1/orcamentos-pdv/{orcamentoId}/imprimir-a4?empresa_id={Sessao.WebEmpId}";

    /// <summary>
    /// Unlike the other methods, this one does not catch anything. EnsureSuccessStatusCode throws
    /// HttpRequestException on a non-2xx status, and network errors propagate as well, so callers
    /// must handle failures.
    /// </summary>
    public async Task<byte[]> BaixarPdfA4Async(int orcamentoId)
    {
        var endpoint = $"/api/v1/orcamentos-pdv/{orcamentoId}/imprimir-a4?empresa_id={Sessao.WebEmpId}";
        var response = await _httpClient.GetAsync(endpoint);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Never returns null. Failures log a 400-character preview of the error body and return an
    /// empty list.
    /// </summary>
    public async Task<List<GarcomApiDto>> BuscarGarconsAsync()
    {
        var endpoint = $"/api/v1/garcons?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var list = JsonConvert.DeserializeObject<List<GarcomApiDto>>(content);
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    list?.Count, GetStringSizeBytes(content), $"Garçons recuperados: {list?.Count ?? 0}");
                return list ?? new List<GarcomApiDto>();
            }
            var erroBody = await response.Content.ReadAsStringAsync();
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode} | Resposta: {TruncarParaLog(erroBody, 400)}",
                null, stopwatch.ElapsedMilliseconds);
            return new List<GarcomApiDto>();
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar garçons", ex, stopwatch.ElapsedMilliseconds);
            return new List<GarcomApiDto>();
        }
    }

    /// <summary>
    /// Same contract as BuscarGarconsAsync: an empty list on any failure, with the error body
    /// preview logged.
    /// </summary>
    public async Task<List<ImpressoraProducaoApiDto>> BuscarImpressorasProducaoAsync()
    {
        var endpoint = $"/api/v1/impressoras-producao?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var list = JsonConvert.DeserializeObject<List<ImpressoraProducaoApiDto>>(content);
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    list?.Count, GetStringSizeBytes(content), $"Impressoras de produção recuperadas: {list?.Count ?? 0}");
                return list ?? new List<ImpressoraProducaoApiDto>();
            }
            var erroBody = await response.Content.ReadAsStringAsync();
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode} | Resposta: {TruncarParaLog(erroBody, 400)}",
                null, stopwatch.ElapsedMilliseconds);
            return new List<ImpressoraProducaoApiDto>();
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar impressoras de produção", ex, stopwatch.ElapsedMilliseconds);
            return new List<ImpressoraProducaoApiDto>();
        }
    }

    /// <summary>
    /// One reply holds three lists under "adicionais", "produto_adicionais" and "categorias". A
    /// missing key gives an empty list for that part only. The logged record count is the number of
    /// adicionais; the other two counts appear only in the message.
    /// </summary>
    public async Task<(List<AdicionalApiDto> adicionais,
                       List<ProdutoAdicionalApiDto> produtoAdicionais,
                       List<CategoriaAdicionalApiDto> categorias)>
        BuscarAdicionaisAsync()
    {
        var endpoint = $"/api/v1/comandas-mesas/adicionais?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var json = JsonConvert.DeserializeObject<JObject>(content);
                var adicionais        = json?["adicionais"]?.ToObject<List<AdicionalApiDto>>()       ?? new();
                var produtoAdicionais = json?["produto_adicionais"]?.ToObject<List<ProdutoAdicionalApiDto>>() ?? new();
                var categorias        = json?["categorias"]?.ToObject<List<CategoriaAdicionalApiDto>>() ?? new();
                Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                    adicionais.Count, GetStringSizeBytes(content), $"Adicionais: {adicionais.Count} itens, {produtoAdicionais.Count} vínculos, {categorias.Count} categorias");
                return (adicionais, produtoAdicionais, categorias);
            }
            var erroBodyAd = await response.Content.ReadAsStringAsync();
            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode} | Resposta: {TruncarParaLog(erroBodyAd, 400)}",
                null, stopwatch.ElapsedMilliseconds);
            return (new List<AdicionalApiDto>(), new List<ProdutoAdicionalApiDto>(), new List<CategoriaAdicionalApiDto>());
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar adicionais", ex, stopwatch.ElapsedMilliseconds);
            return (new List<AdicionalApiDto>(), new List<ProdutoAdicionalApiDto>(), new List<CategoriaAdicionalApiDto>());
        }
    }

    /// <summary>
    /// Unlike the neighbouring fetches, a success here writes no consumption log. It returns the
    /// DTO, or null on an HTTP error or an exception.
    /// </summary>
    public async Task<PizzaConfigApiDto?> BuscarPizzaConfigAsync()
    {
        var endpoint = $"/api/v1/pizza/config?empresa_id={Sessao.WebEmpId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            stopwatch.Stop();

            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<PizzaConfigApiDto>(content);
            }

            LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode} | Resposta: {TruncarParaLog(content, 400)}",
                null, stopwatch.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção ao buscar dados de pizza", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Discards the error text. A null result cannot tell a real failure apart from a call that was
    /// deliberately skipped.
    /// </summary>
    public async Task<PedidosDeliveryListaResponse?> BuscarPedidosDeliveryAsync(string? estado = null, string? tipo = null)
    {
        return (await BuscarPedidosDeliveryComErroAsync(estado, tipo)).Pedidos;
    }

    /// <summary>
    /// Checks the guards in order: estado "novo", the sync gate, the session company, then the
    /// token. Only the last two give an error message; the first two return (null, "") silently. An
    /// empty ErroMensagem with null Pedidos means nothing should be reported, not that the call
    /// succeeded.
    /// </summary>
    public async Task<(PedidosDeliveryListaResponse? Pedidos, string ErroMensagem)> BuscarPedidosDeliveryComErroAsync(string? estado = null, string? tipo = null)
    {
        // "Novos" são montados na fila delivery — nunca consultamos a Web por estado=novo (evita 403 permanente).
        if (!string.IsNullOrWhiteSpace(estado) && estado.Equals("novo", StringComparison.OrdinalIgnoreCase))
            return (null, "");

        // While the gate is aborting network work, the list fetch is skipped without a message, so
        // no error popup appears during that window.
        if (PedidoDeliverySyncGate.AbortarRede)
            return (null, "");

        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (null, "Empresa não identificada. Faça login novamente no PDV.");

        if (string.IsNullOrWhiteSpace(_token))
            return (null, "Token da API não configurado. Verifique em Configurações → API.");

        // The list is capped at 200 per call and there is no paging, so only the first 200 orders
        // matching the filters come back.
        var query = new List<string> { $"empresa_id={empId}", "limit=200" };
        // The filter values are URL-escaped, so for example "em preparo" is sent as
        // "em%20preparo".
        if (!string.IsNullOrWhiteSpace(estado))
            query.Add("estado=" + Uri.EscapeDataString(estado));
        if (!string.IsNullOrWhiteSpace(tipo))
            query.Add("tipo=" + Uri.EscapeDataString(tipo));

        var endpoint = "/api/v1/pedidos-delivery?" + string.Join("&", query);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The gate's token lets a running request be cancelled when the gate aborts network
            // work.
            var response = await _httpClient.GetAsync(endpoint, PedidoDeliverySyncGate.RedeToken);
            stopwatch.Stop();
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, json, null, stopwatch.ElapsedMilliseconds);
                var msg = ExtrairErroApi(json, (int)response.StatusCode);
                return (null, msg);
            }

            var lista = JsonConvert.DeserializeObject<PedidosDeliveryListaResponse>(json);
            Logger.ApiConsumo(endpoint, "GET", (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
                lista?.Pedidos?.Count, GetStringSizeBytes(json), "Pedidos delivery");
            return (lista, "");
        }
        catch (OperationCanceledException)
        {
            return (null, "");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção pedidos delivery", ex, stopwatch.ElapsedMilliseconds);
            return (null, "Falha de conexão com " + _baseUrl + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the text shown to the user. 401 and 403 get fixed messages. Otherwise the body,
    /// trimmed and with its surrounding quotes removed, is used when it is under 300 characters,
    /// and a longer or blank body gives the generic HTTP message. For example, a body of "\"Limite
    /// excedido\"" becomes Limite excedido.
    /// </summary>
    private static string ExtrairErroApi(string json, int statusCode)
    {
        if (statusCode == 401)
            return "Token inválido ou desativado na API.";
        if (statusCode == 403)
            return "Permissão negada na API.\nAtive 'Pedidos Delivery' ou 'Vendas PDV' nas permissões do token.";
        if (!string.IsNullOrWhiteSpace(json))
        {
            json = json.Trim().Trim('"');
            if (json.Length < 300)
                return json;
        }
        return $"Erro HTTP {statusCode} ao consultar pedidos delivery.";
    }

    /// <summary>
    /// A 404 returns null like any other failure but is not logged, so lookups of orders that no
    /// longer exist do not fill the error log.
    /// </summary>
    public async Task<PedidoDeliveryDetalheResponse?> BuscarPedidoDeliveryAsync(int id)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return null;

        var empId = Sessao.WebEmpId;
        if (empId <= 0 || id <= 0)
            return null;

        var endpoint = $"/api/v1/pedidos-delivery/{id}?empresa_id={empId}";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.GetAsync(endpoint, PedidoDeliverySyncGate.RedeToken);
            stopwatch.Stop();
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                if ((int)response.StatusCode != 404)
                    LogApiConsumoErro(endpoint, "GET", (int)response.StatusCode, json, null, stopwatch.ElapsedMilliseconds);
                return null;
            }

            return JsonConvert.DeserializeObject<PedidoDeliveryDetalheResponse>(json);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogApiConsumoErro(endpoint, "GET", null, "Exceção detalhe pedido delivery", ex, stopwatch.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>Confirma na Web se um pedido local (não-rascunho) ainda existe no PDV da empresa.</summary>
    public async Task<bool?> PedidoDeliveryExisteNaApiAsync(int id)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return null;

        var empId = Sessao.WebEmpId;
        if (empId <= 0 || id <= 0)
            return null;

        var endpoint = $"/api/v1/pedidos-delivery/{id}?empresa_id={empId}";
        try
        {
            var response = await _httpClient.GetAsync(endpoint, PedidoDeliverySyncGate.RedeToken);
            if ((int)response.StatusCode == 404)
                return false;
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends {"estado", "motivo"} with default settings, so a null motivo goes out as a JSON null.
    /// The error text is the server's "Erro" field, or the raw body when that field is empty. A
    /// non-JSON error body makes the deserialization throw, and the catch then returns the parser's
    /// message.
    /// </summary>
    public async Task<(bool ok, string erro)> AtualizarEstadoPedidoDeliveryAsync(int id, string estado, string? motivo = null)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{id}/estado?empresa_id={empId}";
        var payload = JsonConvert.SerializeObject(new { estado, motivo });
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PutAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var erro = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json)?.Erro ?? json;
                return (false, erro);
            }
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Only tipo_pagamento is always sent. motoboy_id and troco_para are added when they have
    /// values, and nfce_id only when it is positive. troco_para is sent as an invariant two-decimal
    /// string, so 50 becomes "50.00" whatever the machine's culture.
    /// </summary>
    public async Task<(bool ok, string erro)> FinalizarPedidoDeliveryPdvAsync(int id, string tipoPagamentoKey,
        int? motoboyId = null, decimal? trocoPara = null, int? nfceId = null)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{id}/finalizar-pdv?empresa_id={empId}";
        var payloadObj = new Dictionary<string, object?>
        {
            ["tipo_pagamento"] = tipoPagamentoKey
        };
        if (motoboyId.HasValue)
            payloadObj["motoboy_id"] = motoboyId.Value;
        if (trocoPara.HasValue)
            payloadObj["troco_para"] = trocoPara.Value.ToString("F2", CultureInfo.InvariantCulture);
        if (nfceId.HasValue && nfceId.Value > 0)
            payloadObj["nfce_id"] = nfceId.Value;
        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PostAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var erro = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json)?.Erro ?? json;
                return (false, erro);
            }
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Same payload rules as the finalizar-pdv variant, with the same two-decimal invariant
    /// strings, but it sends valor_comissao instead of nfce_id and posts to the "finalizar" route.
    /// </summary>
    public async Task<(bool ok, string erro)> FinalizarPedidoDeliveryAsync(int id, string tipoPagamentoKey,
        int? motoboyId = null, decimal? trocoPara = null, decimal? valorComissao = null)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{id}/finalizar?empresa_id={empId}";
        var payloadObj = new Dictionary<string, object?>
        {
            ["tipo_pagamento"] = tipoPagamentoKey
        };
        if (motoboyId.HasValue)
            payloadObj["motoboy_id"] = motoboyId.Value;
        if (trocoPara.HasValue)
            payloadObj["troco_para"] = trocoPara.Value.ToString("F2", CultureInfo.InvariantCulture);
        if (valorComissao.HasValue)
            payloadObj["valor_comissao"] = valorComissao.Value.ToString("F2", CultureInfo.InvariantCulture);
        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PostAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var erro = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json)?.Erro ?? json;
                return (false, erro);
            }
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Cria pedido delivery no PDV (POST /api/v1/pedidos-delivery).</summary>
    public async Task<(bool ok, PedidoDeliveryResumoDto? pedido, string erro)> CriarPedidoDeliveryAsync(
        string clienteNome,
        string clienteFone,
        int? clienteId = null)
    {
        return await CriarPedidoDeliveryAsync(new PedidoDeliveryAberturaDados
        {
            ClienteNome = clienteNome,
            ClienteFone = clienteFone,
            ClienteId = clienteId,
            Retirada = true
        });
    }

    /// <summary>
    /// Builds the body field by field. For delivery (not pickup), a positive endereco_id wins over
    /// an inline address, and the inline address needs a positive BairroId; with neither, no
    /// address is sent. desconto_percentual wins over desconto, and zero in both sends no discount
    /// at all.
    /// </summary>
    public async Task<(bool ok, PedidoDeliveryResumoDto? pedido, string erro)> CriarPedidoDeliveryAsync(PedidoDeliveryAberturaDados dados)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, null, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery?empresa_id={empId}";
        var payloadObj = new Dictionary<string, object?>
        {
            ["cliente_nome"] = dados.ClienteNome,
            ["cliente_fone"] = dados.ClienteFone,
            ["retirada"] = dados.Retirada,
            ["observacao"] = dados.Observacao ?? ""
        };
        if (dados.ClienteId.HasValue && dados.ClienteId.Value > 0)
            payloadObj["cliente_id"] = dados.ClienteId.Value;
        if (!dados.Retirada)
        {
            if (dados.EnderecoId.HasValue && dados.EnderecoId.Value > 0)
                payloadObj["endereco_id"] = dados.EnderecoId.Value;
            else if (dados.BairroId.HasValue && dados.BairroId.Value > 0)
                payloadObj["endereco"] = new
                {
                    bairro_id = dados.BairroId.Value,
                    rua = dados.Rua ?? "",
                    numero = dados.Numero ?? "",
                    referencia = dados.Referencia ?? "",
                    tipo = string.IsNullOrWhiteSpace(dados.TipoEndereco) ? "casa" : dados.TipoEndereco
                };
        }

        if (dados.DescontoPercentual > 0)
            payloadObj["desconto_percentual"] = dados.DescontoPercentual;
        else if (dados.Desconto > 0)
            payloadObj["desconto"] = dados.Desconto;

        // Scheduling is switched on by the flag, a date or a start time. An end time alone does
        // not trigger it, because fim_agendamento is only added inside this block.
        if (dados.Agendamento || !string.IsNullOrWhiteSpace(dados.DataAgendamento) || !string.IsNullOrWhiteSpace(dados.InicioAgendamento))
        {
            payloadObj["agendamento"] = true;
            if (!string.IsNullOrWhiteSpace(dados.DataAgendamento))
                payloadObj["data_agendamento"] = dados.DataAgendamento.Trim();
            if (!string.IsNullOrWhiteSpace(dados.InicioAgendamento))
                payloadObj["inicio_agendamento"] = dados.InicioAgendamento.Trim();
            if (!string.IsNullOrWhiteSpace(dados.FimAgendamento))
                payloadObj["fim_agendamento"] = dados.FimAgendamento.Trim();
        }

        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PostAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var err = JsonConvert.DeserializeObject<PedidoDeliveryCreateResponse>(json);
                return (false, null, err?.Erro ?? json);
            }
            // The success body supplies the created order summary, which may be null if the reply
            // has no "pedido".
            var resp = JsonConvert.DeserializeObject<PedidoDeliveryCreateResponse>(json);
            return (true, resp?.Pedido, "");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>Atualiza desconto do pedido delivery já aberto (PUT .../desconto).</summary>
    public async Task<(bool ok, string erro)> AtualizarDescontoPedidoDeliveryAsync(int id, decimal desconto, decimal descontoPercentual)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return (false, "Pedido em edição — sync adiada");

        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{id}/desconto?empresa_id={empId}";
        var payloadObj = new Dictionary<string, object?>();
        if (descontoPercentual > 0)
            payloadObj["desconto_percentual"] = descontoPercentual;
        else
            payloadObj["desconto"] = desconto;

        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PutAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var erro = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json)?.Erro ?? json;
                return (false, erro);
            }

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Atualiza taxa de entrega do pedido na web (PUT .../taxa-entrega).</summary>
    public async Task<(bool ok, string erro)> AtualizarTaxaEntregaPedidoDeliveryAsync(int id, decimal valorEntrega)
    {
        if (PedidoDeliverySyncGate.AbortarRede)
            return (false, "Pedido em edição — sync adiada");

        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{id}/taxa-entrega?empresa_id={empId}";
        var payloadObj = new Dictionary<string, object?>
        {
            ["valor_entrega"] = valorEntrega
        };

        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PutAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var erro = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json)?.Erro ?? json;
                return (false, erro);
            }

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// An empty list covers no session company, a non-success status and any exception, none of
    /// which is logged, so callers cannot tell "no neighbourhoods" from a failure.
    /// </summary>
    public async Task<List<BairroDeliveryDto>> BuscarBairrosDeliveryAsync()
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return new List<BairroDeliveryDto>();

        var endpoint = $"/api/v1/pedidos-delivery/bairros?empresa_id={empId}";
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return new List<BairroDeliveryDto>();
            return JsonConvert.DeserializeObject<List<BairroDeliveryDto>>(json) ?? new List<BairroDeliveryDto>();
        }
        catch
        {
            return new List<BairroDeliveryDto>();
        }
    }

    /// <summary>
    /// Needs both a session company and a positive client id. Like the neighbourhood fetch, every
    /// failure gives an unlogged empty list.
    /// </summary>
    public async Task<List<EnderecoDeliveryDto>> BuscarEnderecosClienteDeliveryAsync(int clienteId)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0 || clienteId <= 0)
            return new List<EnderecoDeliveryDto>();

        var endpoint = $"/api/v1/pedidos-delivery/clientes/{clienteId}/enderecos?empresa_id={empId}";
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return new List<EnderecoDeliveryDto>();
            return JsonConvert.DeserializeObject<List<EnderecoDeliveryDto>>(json) ?? new List<EnderecoDeliveryDto>();
        }
        catch
        {
            return new List<EnderecoDeliveryDto>();
        }
    }

    /// <summary>
    /// Returns null on invalid ids, a non-success status or any exception, without logging, so a
    /// print job should treat null as no data available.
    /// </summary>
    public async Task<PedidoDeliveryImpressaoResponse?> BuscarDadosImpressaoPedidoDeliveryAsync(int id)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0 || id <= 0)
            return null;

        var endpoint = $"/api/v1/pedidos-delivery/{id}/dados-impressao?empresa_id={empId}";
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return null;
            return JsonConvert.DeserializeObject<PedidoDeliveryImpressaoResponse>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Amounts are sent as two-decimal invariant strings, so a quantity of 1.5 becomes "1.50" and 2
    /// becomes "2.00". The item always starts with estado "novo". Adicional ids and sabores are
    /// sent as comma-joined strings such as "3,7,9", the sabores under the key "pizzas". Variação
    /// and tamanho are sent only when positive.
    /// </summary>
    public async Task<(bool ok, PedidoDeliveryResumoDto? pedido, string erro)> AdicionarItemPedidoDeliveryAsync(
        int pedidoId,
        int produtoId,
        decimal quantidade,
        decimal valorUnitario,
        decimal subTotal,
        string observacao,
        List<int>? adicionaisIds,
        int? variacaoId = null,
        int? tamanhoId = null,
        List<int>? sabores = null)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, null, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{pedidoId}/itens?empresa_id={empId}";
        var culture = CultureInfo.InvariantCulture;
        var payloadObj = new Dictionary<string, object?>
        {
            ["produto_id"] = produtoId,
            ["quantidade"] = quantidade.ToString("F2", culture),
            ["valor_unitario"] = valorUnitario.ToString("F2", culture),
            ["sub_total"] = subTotal.ToString("F2", culture),
            ["observacao"] = observacao ?? "",
            ["estado"] = "novo"
        };
        if (adicionaisIds is { Count: > 0 })
            payloadObj["adicionais"] = string.Join(",", adicionaisIds);
        if (variacaoId.HasValue && variacaoId.Value > 0)
            payloadObj["variacao_id"] = variacaoId.Value;
        if (tamanhoId.HasValue && tamanhoId.Value > 0)
            payloadObj["tamanho_id"] = tamanhoId.Value;
        if (sabores is { Count: > 0 })
            payloadObj["pizzas"] = string.Join(",", sabores);

        var payload = JsonConvert.SerializeObject(payloadObj);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var response = await _httpClient.PostAsync(endpoint, content);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var err = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json);
                return (false, null, err?.Erro ?? json);
            }
            // The reply carries the whole updated order, so callers can refresh totals without a
            // second request.
            var resp = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json);
            return (true, resp?.Pedido, "");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// The reply to the DELETE carries the updated order summary, as after adding an item.
    /// </summary>
    public async Task<(bool ok, PedidoDeliveryResumoDto? pedido, string erro)> RemoverItemPedidoDeliveryAsync(int pedidoId, int itemId)
    {
        var empId = Sessao.WebEmpId;
        if (empId <= 0)
            return (false, null, "Empresa não identificada");

        var endpoint = $"/api/v1/pedidos-delivery/{pedidoId}/itens/{itemId}?empresa_id={empId}";
        try
        {
            var response = await _httpClient.DeleteAsync(endpoint);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var err = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json);
                return (false, null, err?.Erro ?? json);
            }
            var resp = JsonConvert.DeserializeObject<PedidoDeliveryAcaoResponse>(json);
            return (true, resp?.Pedido, "");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Envia payload NF-e/NFC-e à API. O corpo pode ser anônimo ou tipado (serializa igual).
    /// Usa o mesmo HttpClient de acesso assíncrono ao web.
    /// </summary>
    public async Task<NfeEnvioResposta> PostNfePdvAsync(string endpoint, object payload, string identificador)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var jsonContent = JsonConvert.SerializeObject(payload);
            using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            // The response is disposed at the end of the method. Its body is read into a string
            // first, so nothing depends on it afterwards.
            using var response = await _httpClient.PostAsync(endpoint, content);
            var responseContent = await response.Content.ReadAsStringAsync();
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                int? webId = null;
                try
                {
                    var jo = JObject.Parse(responseContent);
                    // Value<int?>() turns a JSON null into a C# null, so an explicit "web_id":
                    // null also gives a null WebId.
                    webId = jo["web_id"]?.Value<int?>();
                }
                catch { }

                Logger.ApiEnvio(
                    endpoint,
                    "POST",
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    GetStringSizeBytes(jsonContent),
                    GetStringSizeBytes(responseContent),
                    identificador,
                    $"web_id={webId}"
                );
                return new NfeEnvioResposta
                {
                    Sucesso = true,
                    StatusCode = (int)response.StatusCode,
                    WebId = webId
                };
            }

            Logger.ApiEnvioErro(
                endpoint,
                "POST",
                (int)response.StatusCode,
                $"Status HTTP: {response.StatusCode}",
                null,
                stopwatch.ElapsedMilliseconds,
                identificador,
                responseContent
            );
            return new NfeEnvioResposta
            {
                StatusCode = (int)response.StatusCode,
                Mensagem = ExtrairMensagemErro(responseContent, response.StatusCode.ToString())
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.ApiEnvioErro(endpoint, "POST", null, "Exceção ao enviar NF-e", ex, stopwatch.ElapsedMilliseconds, identificador);
            return new NfeEnvioResposta { Mensagem = ex.Message };
        }
    }

    /// <summary>
    /// A blank body gives the fallback. A JSON string or number gives its plain text, and an array
    /// gives its items joined with "; ", so ["a","b"] becomes "a; b". An object gives its "message"
    /// field, or the whole body when that field is absent. A non-JSON body is cut to 300
    /// characters, a limit applied only in that case.
    /// </summary>
    private static string ExtrairMensagemErro(string corpo, string padrao)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return padrao;
        try
        {
            var tok = JToken.Parse(corpo);
            if (tok is JValue v) return v.ToString();
            if (tok is JArray arr) return string.Join("; ", arr);
            if (tok is JObject o) return o["message"]?.ToString() ?? corpo;
            return corpo;
        }
        catch
        {
            return corpo.Length > 300 ? corpo[..300] : corpo;
        }
    }
}
