/*
 * Talks to the back-office /api/pdv endpoints for tables and comandas. Each call posts a
 * snake_case JSON body that always carries the company id given to the constructor, then turns the
 * reply into domain entities or an (Ok, Error) tuple instead of throwing. The Token* helpers read
 * loosely typed JSON, such as numbers sent as strings or booleans sent as 0/1.
 * ProcessarFilaMesasAsync replays a queue stored through DatabaseHelper one row per pass, calling
 * the same endpoint methods and then retrying pending service-charge updates. A static semaphore
 * allows only one queue run at a time across every instance, while BuscarMesasAsync caches the
 * server's service-charge setting in ConfigTaxaServidor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Cliente HTTP da API /api/pdv (retaguarda). Mesmo contrato do módulo Mesas WPF C#.
    /// </summary>
    public class MesaApiService
    {
        /// <summary>
        /// Serializer settings for outgoing bodies. PascalCase member names become snake_case, so
        /// NumeroComanda is sent as numero_comanda. Names that are already snake_case, like the
        /// anonymous objects' pedido_id, stay as written. Null members are dropped, so a null
        /// mesa_id or tamanho_id is left out of the body rather than sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSnake = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Set on every request body by JsonBody. BuscarMesasAsync also uses it as the EmpresaId of
        /// a table whose JSON has no empresa_id.
        /// </summary>
        private readonly int _empresaId;
        /// <summary>
        /// One client per instance, shared by every call. Its default headers hold the
        /// Authorization value, so each request sends it without setting it again.
        /// </summary>
        private readonly HttpClient _httpClient;

        public MesaApiService(string baseUrl, int empresaId, string authToken)
        {
            _empresaId = empresaId;
            // Trailing slashes are trimmed and exactly one is added back, so relative paths
            // resolve under the base path. A base ending in /app becomes /app/, and
            // "api/pdv/comandas" resolves to /app/api/pdv/comandas. Without the final slash, Uri
            // resolution would replace the last segment instead.
            var b = (baseUrl ?? "").TrimEnd('/');
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(b + "/"),
                Timeout = TimeSpan.FromSeconds(60)
            };
            if (!string.IsNullOrWhiteSpace(authToken))
            {
                // The whole trimmed string becomes the header value without validation, so any
                // scheme word must already be part of authToken. A blank or null token sends no
                // Authorization header at all.
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authToken.Trim());
            }
        }

        public (string BaseUrl, int EmpresaId) GetDiagnostico()
        {
            // Reports the base address as configured, minus the slash added in the constructor,
            // together with the company id.
            var urlSemBarra = _httpClient.BaseAddress?.ToString().TrimEnd('/') ?? "";
            return (urlSemBarra, _empresaId);
        }

        private StringContent JsonBody(object extra)
        {
            // Any object shape is accepted. After the snake_case conversion, empresa_id is set
            // last and overwrites an empresa_id member of extra. For example, new { pedido_id = 7
            // } with company 3 is sent as {"pedido_id":7,"empresa_id":3} in compact UTF-8.
            var jo = JObject.FromObject(extra, JsonSerializer.Create(JsonSnake));
            jo["empresa_id"] = _empresaId;
            return new StringContent(jo.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        private static bool TryParseObject(string json, out JObject jo)
        {
            // Returns true only when the text is a JSON object. Blank text, arrays, scalars and
            // malformed JSON all return false with jo null. Parse exceptions are swallowed, so
            // callers can fall back to the raw text or a formatted error.
            jo = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                var t = JToken.Parse(json);
                if (t.Type == JTokenType.Object)
                {
                    jo = (JObject)t;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Numbers are read directly. Strings are tried first in invariant culture, then pt-BR, so
        /// "12.5" and "12,5" both give 12.5. The invariant try takes no thousands separator, so a
        /// comma always falls through to pt-BR.
        /// </summary>
        private static decimal TokenDecimal(JToken t, decimal fallback = 0m)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
                return fallback;
            switch (t.Type)
            {
                // JSON numbers are converted directly, with no culture involved.
                case JTokenType.Integer:
                case JTokenType.Float:
                    return t.Value<decimal>();
            }

            var s = t.ToString().Trim();
            // Evita (decimal)JToken — NotSupportedException em alguns cenários (IConvertible).
            if (string.IsNullOrEmpty(s))
                return fallback;
            // A string with only a dot never reaches the pt-BR try. "1.234" reads as 1.234, while
            // "1.234,50" fails here and reaches the next try. Text such as "abc" fails both tries
            // and returns fallback.
            if (decimal.TryParse(s,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var d))
                return d;
            // In pt-BR, NumberStyles.Any accepts the dot as a thousands separator and the comma as
            // the decimal mark, so "1.234,50" gives 1234.50.
            if (decimal.TryParse(s, NumberStyles.Any,
                    CultureInfo.GetCultureInfo("pt-BR"), out d))
                return d;
            return fallback;
        }

        /// <summary>
        /// API retorna "itens" como ARRAY JSON. JObject::Properties PHP sem reindexar o array manda objeto indexado.
        /// </summary>
        private static JArray ItensArrayFromDetalhe(JObject jo)
        {
            // The first of the three keys that exists wins. A key present with a JSON null value
            // stops the ?? chain, because the indexer returns a null-typed token rather than C#
            // null. In that case the code goes on to the "data" check below.
            var raw = jo["itens"] ?? jo["items"] ?? jo["linhas"];
            if (raw is JArray arr)
                return arr;
            // An object keyed by index, such as {"0":{...},"1":{...}}, becomes an array in
            // property order. Values that are not objects are dropped. If nothing is left, the
            // code falls through to the nested "data" lookup.
            if (raw is JObject obj)
            {
                var ja = new JArray();
                foreach (var prop in obj.Properties())
                {
                    if (prop.Value is JObject item)
                        ja.Add(item);
                }

                if (ja.Count > 0)
                    return ja;
            }

            // The nested wrapper is checked only for "itens" and "items", not for "linhas".
            if (jo["data"] is JObject data)
            {
                if (data["itens"] is JArray a2)
                    return a2;
                if (data["items"] is JArray a1)
                    return a1;
            }

            // An empty array, never null, so the caller's loop simply runs zero times.
            return new JArray();
        }

        /// <summary>
        /// Integers are read directly. Floats are rounded with Math.Round's default to-even mode,
        /// so 2.5 gives 2 and 3.5 gives 4. Booleans give 1 or 0. Any other token is parsed from its
        /// trimmed text in invariant culture, and text that is not a whole number returns fallback.
        /// </summary>
        private static int TokenInt(JToken t, int fallback = 0)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
                return fallback;
            switch (t.Type)
            {
                case JTokenType.Integer:
                    return t.Value<int>();
                case JTokenType.Float:
                    return (int)Math.Round(t.Value<double>());
                case JTokenType.Boolean:
                    return t.Value<bool>() ? 1 : 0;
            }

            return int.TryParse(t.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
                ? n
                : fallback;
        }

        private static int? TokenIntNullable(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
                return null;
            // int.MinValue marks "could not read", which turns unparseable text into null. A
            // literal int.MinValue from the server also comes back as null.
            var n = TokenInt(t, int.MinValue);
            return n == int.MinValue ? (int?)null : n;
        }

        /// <summary>
        /// Numbers count as true when non-zero. Strings are trimmed and lower-cased, and only "1",
        /// "true" or "yes" count as true. Every other string, including "0", "no" and "", is false,
        /// whatever fallback says.
        /// </summary>
        private static bool TokenBool(JToken t, bool fallback = false)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
                return fallback;
            if (t.Type == JTokenType.Boolean)
                return t.Value<bool>();
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return t.Value<long>() != 0;
            var s = t.ToString().Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes";
        }

        public async Task<(bool Ok, JObject Data, string Error)> PostComandasAsync()
        {
            try
            {
                // The body carries only empresa_id. BuscarMesasAsync and BuscarComandasAsync both
                // read the same reply shape from this one endpoint.
                var response = await _httpClient.PostAsync("api/pdv/comandas", JsonBody(new { }));
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                // A successful status with a body that is not a JSON object counts as a failure,
                // with the raw body as the error text.
                return TryParseObject(responseJson, out var jo)
                    ? (true, jo, null)
                    : (false, null, responseJson);
            }
            catch (Exception ex)
            {
                // Network errors and timeouts end up here. They are logged, and the exception
                // message is returned as the error.
                Logger.Error("PostComandas", ex, "PostComandasAsync");
                return (false, null, ex.Message);
            }
        }

        /// <summary>Taxa de serviço configurada na retaguarda (Configurações → Vendas).</summary>
        public (decimal Percentual, bool Ativa)? ConfigTaxaServidor { get; private set; }

        public async Task<List<PDV.Core.Domain.Entities.Mesa>> BuscarMesasAsync()
        {
            // The error text is discarded, so callers only see null on failure.
            var (ok, jo, _) = await PostComandasAsync();
            // The service-charge setting is read before the "mesas" check. A reply with
            // taxa_servico but no mesas array still refreshes ConfigTaxaServidor, even though the
            // method then returns null.
            if (ok && jo?["taxa_servico"] is JObject taxaJo)
            {
                var pct = TokenDecimal(taxaJo["percentual"], 0m);
                // A missing or zero percentage defaults to 10%. A missing or null "ativa" flag
                // counts as active. The cached config is left unchanged when the call fails.
                var pctEfetivo = pct > 0 ? pct : 10m;
                var ativa = TokenBool(taxaJo["ativa"], true);
                ConfigTaxaServidor = (pctEfetivo, ativa);
            }

            // Returns null, not an empty list, when the call fails or the reply lacks a "mesas"
            // array. An empty array gives an empty list, so callers can tell "no tables" from
            // "request failed".
            if (!ok || jo?["mesas"] is not JArray mesasJa)
                return null;

            var lista = new List<PDV.Core.Domain.Entities.Mesa>();
            foreach (var t in mesasJa)
            {
                if (t is not JObject jm)
                    continue;
                // Id, Status and EmpresaId are read with Value<int>() directly, without the
                // tolerant TokenInt path. Only Ocupada goes through TokenInt. A missing status
                // defaults to 1, and a missing empresa_id defaults to this instance's company.
                lista.Add(new PDV.Core.Domain.Entities.Mesa
                {
                    Id = jm["id"] != null ? jm["id"].Value<int>() : 0,
                    Nome = jm["nome"]?.ToString() ?? "",
                    Hash = jm["hash"]?.ToString() ?? "",
                    Status = jm["status"] != null ? jm["status"].Value<int>() : 1,
                    Ocupada = TokenInt(jm["ocupada"], 0),
                    EmpresaId = jm["empresa_id"] != null ? jm["empresa_id"].Value<int>() : _empresaId
                });
            }

            return lista;
        }

        public async Task<(List<ComandaAberta> Abertas, List<ComandaFechada> Mesas)?> BuscarComandasAsync()
        {
            // The reply of the same comandas endpoint is read as two lists. Missing "abertas" or
            // "disponiveis" arrays are treated as empty.
            var (ok, jo, _) = await PostComandasAsync();
            if (!ok || jo == null)
                return null;

            var abertasApi = jo["abertas"] as JArray ?? new JArray();
            var abertas = new List<ComandaAberta>();
            foreach (var tok in abertasApi)
            {
                if (tok is not JObject o)
                    continue;
                // pedido_id becomes Id, the key the other calls send as pedido_id. numero is the
                // visible number and is kept as text. For example, pedido_id 812 with numero 15
                // gives Id 812 and Numero "15".
                var numInt = o["pedido_id"] != null ? o["pedido_id"].Value<int>() : 0;
                var numVis = o["numero"] != null ? o["numero"].Value<int>() : 0;
                // Only the total, the client name and the creation time come from the server here.
                // Surcharge, discount and table fields are fixed to zero or null.
                abertas.Add(new ComandaAberta
                {
                    Id = numInt,
                    Numero = numVis.ToString(),
                    Total = TokenDecimal(o["total"], 0m),
                    Acrescimo = 0m,
                    Desconto = 0m,
                    Mesa = null,
                    MesaId = null,
                    ClienteNome = o["cliente_nome"]?.ToString(),
                    CreatedAtIso = o["created_at"]?.ToString()
                });
            }

            var disp = jo["disponiveis"] as JArray ?? new JArray();
            var mesasU = new List<ComandaFechada>();
            foreach (var tok in disp)
            {
                if (tok is not JObject o)
                    continue;
                // Available entries become ComandaFechada objects with an empty Mesa, carrying
                // only the number and total.
                var numVis = o["numero"] != null ? o["numero"].Value<int>() : 0;
                mesasU.Add(new ComandaFechada
                {
                    Numero = numVis.ToString(),
                    Mesa = "",
                    Total = TokenDecimal(o["total"], 0m)
                });
            }

            return (abertas, mesasU);
        }

        /// <summary>Payload alinhado ao que <see cref="MesasFila"/> sincroniza com o servidor.</summary>
        private sealed class MesasFilaAddItemPayload
        {
            /// <summary>
            /// Negative for an item created locally before the server gave it an id. After a
            /// successful ADD_ITEM, the queue passes this value and the server's item id to
            /// AtualizarIdItemComanda.
            /// </summary>
            public int TempItemId { get; set; }

            public int ProdutoId { get; set; }

            /// <summary>
            /// Quantidade and SubTotal travel together. AdicionarItemAsync derives the unit price
            /// from them rather than storing a price.
            /// </summary>
            public decimal Quantidade { get; set; }

            public decimal SubTotal { get; set; }

            public string Observacao { get; set; }

            /// <summary>
            /// Adicionais and Sabores may be null in the stored payload. The queue converts them to
            /// arrays, and AdicionarItemAsync sends a null array as [].
            /// </summary>
            public List<int> Adicionais { get; set; }

            public int? TamanhoId { get; set; }

            public List<int> Sabores { get; set; }

            public string PontoCarne { get; set; }
        }

        private sealed class MesasFilaAbrirComandaPayload
        {
            /// <summary>
            /// Queue payloads are read with JsonConvert's default settings, not the snake_case
            /// ones, so stored property names match these PascalCase names.
            /// </summary>
            public string NumeroComanda { get; set; } = string.Empty;

            /// <summary>
            /// After the comanda is opened, this value is compared with the table the server
            /// reports. A mismatch keeps the row in the queue as a failure.
            /// </summary>
            public int? MesaId { get; set; }

            public string MesaNome { get; set; }

            public string ClienteNome { get; set; }

            public string ClienteFone { get; set; }
        }

        private sealed class MesasFilaAlterarClientePayload
        {
            public string ClienteNome { get; set; }
        }

        private sealed class MesasFilaRemoveItemPayload
        {
            /// <summary>
            /// A server item id. The ADD_ITEM branch also enqueues this payload shape itself,
            /// writing the same ItemId name.
            /// </summary>
            public int ItemId { get; set; }
        }

        private sealed class MesasFilaUpdateItemPayload
        {
            /// <summary>
            /// Only ItemId, Quantidade and SubTotal are sent. The queue row's PedidoId plays no
            /// part in an update.
            /// </summary>
            public int ItemId { get; set; }

            public decimal Quantidade { get; set; }

            public decimal SubTotal { get; set; }
        }

        /// <summary>
        /// Returns null on an HTTP failure, a body that is not an object, or any exception, so no
        /// error text reaches the caller. AbrirComandaAsync depends on this to build the Comanda it
        /// returns.
        /// </summary>
        public async Task<Comanda> BuscarDetalheComandaAsync(int pedidoId)
        {
            try
            {
                var response = await _httpClient.PostAsync("api/pdv/comanda-detalhe", JsonBody(new { pedido_id = pedidoId }));
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return null;
                if (!TryParseObject(responseJson, out var rootJo) || rootJo == null)
                    return null;
                var jo = rootJo;
                // The "data" wrapper is used only when it looks like a detail object, meaning it
                // has an id or itens. Otherwise the root object is read.
                if (rootJo["data"] is JObject nested && (nested["id"] != null || nested["itens"] != null))
                    jo = nested;

                int? mesaId = null;
                var mesaToken = jo["mesa_id"];
                // A mesa_id of 0, a negative value or unreadable text leaves MesaId null, since
                // TokenInt falls back to 0 and only positive values are kept.
                if (mesaToken != null && mesaToken.Type != JTokenType.Null)
                {
                    var m = TokenInt(mesaToken, 0);
                    if (m > 0)
                        mesaId = m;
                }

                // A blank mesa_nome falls back to the "mesa" key. If both are blank, MesaNome ends
                // up null.
                var mesaNome = jo["mesa_nome"]?.ToString();
                if (string.IsNullOrWhiteSpace(mesaNome))
                    mesaNome = jo["mesa"]?.ToString();

                // Id falls back to the requested pedidoId when the reply has no readable id.
                // EmAtendimento maps "aberta" to 1 or 0. Status, Acrescimo and Desconto are fixed
                // values here and are not read from the reply.
                var c = new Comanda
                {
                    Id = TokenInt(jo["id"], pedidoId),
                    Comanda_Numero = jo["numero"]?.ToString(),
                    MesaId = mesaId,
                    MesaNome = string.IsNullOrWhiteSpace(mesaNome) ? null : mesaNome.Trim(),
                    EmAtendimento = TokenBool(jo["aberta"], false) ? 1 : 0,
                    Status = 1,
                    Acrescimo = 0m,
                    Desconto = 0m,
                    ConfirmaMesa = TokenInt(jo["confirma_mesa"], 0)
                };

                decimal somaSubItens = 0m;
                foreach (var itTok in ItensArrayFromDetalhe(jo))
                {
                    if (itTok is not JObject itemJson)
                        continue;
                    // Each line's sub_total is added up while the items are built. The sum is used
                    // for the comanda total below.
                    var subLinha = TokenDecimal(itemJson["sub_total"], 0m);
                    somaSubItens += subLinha;
                    // Every item loaded from the server starts with Estado "novo" and Unidade
                    // "UN", and is tied to c.Id.
                    var ci = new ComandaItem
                    {
                        Id = TokenInt(itemJson["item_id"], 0),
                        ComandaId = c.Id,
                        ProdutoId = TokenInt(itemJson["produto_id"], 0),
                        ProdutoNome = itemJson["produto_nome"]?.ToString() ?? "",
                        Unidade = "UN",
                        Quantidade = TokenDecimal(itemJson["quantidade"], 0m),
                        ValorUnitario = TokenDecimal(itemJson["valor_unitario"], 0m),
                        SubTotal = subLinha,
                        Observacao = itemJson["observacao"]?.ToString(),
                        Estado = "novo"
                    };
                    // Only object entries with an "id" key are read. A bare number in "adicionais"
                    // is skipped. Sabores below accept bare values instead.
                    foreach (var ad in itemJson["adicionais"] as JArray ?? new JArray())
                    {
                        if (ad is JObject adObj && adObj["id"] != null)
                            ci.AdicionaisEscolhidos.Add(TokenInt(adObj["id"], 0));
                    }

                    // Null when tamanho_id is missing, null or unreadable.
                    ci.TamanhoId = TokenIntNullable(itemJson["tamanho_id"]);
                    var pc = itemJson["ponto_carne"]?.ToString();
                    ci.PontoCarne = string.IsNullOrWhiteSpace(pc) ? null : pc.Trim();
                    // Entries that read as zero or less are dropped. For example, [3, "4", null,
                    // "x"] gives [3, 4].
                    if (itemJson["sabores"] is JArray saboresJson)
                        ci.SaboresEscolhidos = saboresJson.Select(t => TokenInt(t, 0)).Where(id => id > 0).ToList();

                    c.Itens.Add(ci);
                }

                var totalApi = TokenDecimal(jo["total"], 0m);
                // The sum of the lines wins whenever it is positive. Lines of 12.50 and 7.50 give
                // 20.00 whatever "total" says. With no items, or with all sub_totals at zero, the
                // API "total" is used.
                c.Total = somaSubItens > 0 ? somaSubItens : totalApi;
                return c;
            }
            catch (Exception ex)
            {
                Logger.Error($"Detalhe comanda {pedidoId}", ex, "BuscarDetalheComandaAsync");
                return null;
            }
        }

        public async Task<(bool Ok, Comanda Comanda, string Error)> AbrirComandaAsync(string numeroComanda, int? mesaId, string mesaNome, string clienteNome = null, string clienteFone = null, bool origemPdvOffline = false)
        {
            try
            {
                // mesaNome is not part of the body. origem_pdv_offline is true when the call is
                // replayed from the queue.
                var response = await _httpClient.PostAsync("api/pdv/comanda-criar", JsonBody(new
                {
                    mesa_id = mesaId,
                    cliente_nome = clienteNome ?? "",
                    cliente_fone = clienteFone ?? "",
                    numero_comanda = numeroComanda,
                    origem_pdv_offline = origemPdvOffline
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));

                // The reply must be an object with a "success" that reads as true. A 2xx reply
                // without it falls through to the formatted error below.
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                {
                    var pedidoId = TokenInt(jo["pedido_id"], 0);
                    // A second request loads the new comanda. If it fails, the method still
                    // returns Ok true with a null Comanda, so callers must check both values, as
                    // the queue does.
                    var comanda = await BuscarDetalheComandaAsync(pedidoId);
                    if (comanda != null)
                    {
                        // The creation reply's confirmacao_mesa_pendente takes precedence over the
                        // confirma_mesa read from the detail.
                        if (jo["confirmacao_mesa_pendente"] is { } cp)
                            comanda.ConfirmaMesa = TokenBool(cp) ? 1 : 0;
                    }

                    return (true, comanda, null);
                }

                // A successful status with a body that is not an object, or with success not true,
                // is reported through the same HTTP error formatter, using the 2xx status code.
                return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("AbrirComanda", ex, "AbrirComandaAsync");
                return (false, null, ex.Message);
            }
        }

        public async Task<(bool Ok, int? ItemId, string Error)> AdicionarItemAsync(
            int pedidoId,
            int produtoId,
            decimal quantidade,
            decimal subTotal,
            string observacao = null,
            int? tamanhoId = null,
            int[] adicionais = null,
            int[] sabores = null,
            string pontoCarne = null)
        {
            try
            {
                // The unit price is derived from the line total. A subTotal of 30.00 with
                // quantidade 2 sends preco_unitario 15.00. A quantity of zero or less sends 0 and
                // avoids a division by zero.
                var precoUnitarioDoSubtotal = quantidade > 0 ? subTotal / quantidade : 0m;
                var response = await _httpClient.PostAsync("api/pdv/comanda-add-item", JsonBody(new
                {
                    pedido_id = pedidoId,
                    produto_id = produtoId,
                    quantidade = quantidade,
                    preco_unitario = precoUnitarioDoSubtotal,
                    valor_total = subTotal,
                    observacao = observacao ?? "",
                    adicionais = adicionais ?? Array.Empty<int>(),
                    tamanho_id = tamanhoId,
                    sabores = sabores ?? Array.Empty<int>(),
                    ponto_carne = string.IsNullOrWhiteSpace(pontoCarne) ? null : pontoCarne
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                {
                    // ItemId is null only when item_id is missing or JSON null. An unreadable
                    // value becomes 0 through TokenInt's fallback.
                    int? itemId = null;
                    var itemTok = jo["item_id"];
                    if (itemTok != null && itemTok.Type != JTokenType.Null)
                        itemId = TokenInt(itemTok, 0);
                    return (true, itemId, null);
                }

                return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("AdicionarItem", ex, "AdicionarItemAsync");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Uma execução da fila por vez: evita concorrência com <see cref="Services.MesasQueueSyncHelper.RunForPedidoIdsAsync"/>
        /// após retorno do WPF/navegador (duas chamadas em paralelo competiam pelos mesmos registros da fila).
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim FilaMesasLock = new(1, 1);

        /// <param name="apenasPedidoIds">Se preenchido, só envia entradas cujo pedido está nessa lista (ex.: pedidos operacionais na tela). Vazio com array não nulo = nada a processar.</param>
        public async Task<(bool Ok, string Error)> ProcessarFilaMesasAsync(DatabaseHelper db, int? apenasPedidoId = null, IReadOnlyCollection<int> apenasPedidoIds = null)
        {
            // The semaphore is static, so runs from every instance are serialized. A second caller
            // waits for the first to finish instead of skipping. The finally block releases it
            // even when the core throws.
            await FilaMesasLock.WaitAsync();
            try
            {
                return await ProcessarFilaMesasCoreAsync(db, apenasPedidoId, apenasPedidoIds);
            }
            finally
            {
                FilaMesasLock.Release();
            }
        }

        /// <summary>
        /// Each pass re-reads the whole queue, handles the single highest-priority row and loops.
        /// The loop stops when no row is left or when a connection error was seen. pedidosTravados
        /// holds the pedidos whose rows stayed in the queue this run. Their later rows are skipped
        /// until the next run, so one pedido's rows are never sent past a failed earlier one.
        /// </summary>
        private async Task<(bool Ok, string Error)> ProcessarFilaMesasCoreAsync(DatabaseHelper db, int? apenasPedidoId, IReadOnlyCollection<int> apenasPedidoIds)
        {
            var pedidosTravados = new HashSet<int>();
            string primeiroErro = null;
            // Once an error is classified as a connection error, the run ends at the next pass
            // instead of trying every remaining pedido.
            bool semConexao = false;

            void RegistrarTravadoOuConexao(int pedidoId, string erro)
            {
                pedidosTravados.Add(pedidoId);
                // Only the first error is returned to the caller. Later ones are stored on their
                // rows by MesasFilaRegistrarErro.
                if (primeiroErro == null) primeiroErro = erro;
                if (MesaApiErros.ErroDeConexao(erro)) semConexao = true;
            }

            while (true)
            {
                if (semConexao)
                    return (false, primeiroErro);

                // The queue is read fresh on each pass, because rows are removed, marked or added,
                // as in the ADD_ITEM branch. A non-null but empty apenasPedidoIds filters out
                // every row, so the run goes straight to the end with Ok true.
                var lista = db.MesasFilaListar();
                var pendentes = lista.Where(r => !pedidosTravados.Contains(r.PedidoId));
                if (apenasPedidoId.HasValue)
                    pendentes = pendentes.Where(r => r.PedidoId == apenasPedidoId.Value);
                if (apenasPedidoIds != null)
                    pendentes = pendentes.Where(r => apenasPedidoIds.Contains(r.PedidoId));
                // FECHAR_CONTA and CANCELAR_COMANDA rows go first, across all pedidos, and ties
                // break by ascending queue Id. For example, ADD_ITEM with Id 5 and FECHAR_CONTA
                // with Id 9 run as 9, then 5.
                var row = pendentes.OrderBy(r => r.Tipo == "FECHAR_CONTA" || r.Tipo == "CANCELAR_COMANDA" ? 0 : 1).ThenBy(static r => r.Id).FirstOrDefault();
                // With nothing left to send, pending service charges are retried with the same
                // scope. The run reports Ok only if no row failed. Pedidos locked without an
                // error, as in the PEDIR_CONTA branch, do not spoil the result.
                if (row == null)
                {
                    await SincronizarTaxaServicoAsync(db, apenasPedidoId, apenasPedidoIds, pedidosTravados);
                    return primeiroErro == null ? (true, null) : (false, primeiroErro);
                }

                try
                {
                    if (row.Tipo == "ABRIR_COMANDA")
                    {
                        // A payload that deserializes to null drops the row. Malformed JSON throws
                        // instead and is handled by the catch at the end of the loop.
                        var p = JsonConvert.DeserializeObject<MesasFilaAbrirComandaPayload>(row.Payload);
                        if (p == null)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (okA, comanda, errA) = await AbrirComandaAsync(
                                p.NumeroComanda,
                                p.MesaId,
                                p.MesaNome,
                                p.ClienteNome,
                                p.ClienteFone,
                                origemPdvOffline: true);
                        // A comanda created on the server whose detail load failed arrives here
                        // with okA true and a null comanda. It takes the failure path with a null
                        // error text.
                        if (!okA || comanda == null)
                        {
                            // RegistrarFalhaFila returns true only when the row stays queued. Only
                            // then is the pedido locked for this run. A permanent error has
                            // already removed the row, and the pedido stays free.
                            if (RegistrarFalhaFila(db, row, errA, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        // The check runs only when both ids are positive. Expected table 4 with a
                        // returned table 7 is treated as a failure of this row, logged and handled
                        // like any other error.
                        if (p.MesaId is > 0 && comanda.MesaId is > 0 && p.MesaId.Value != comanda.MesaId.Value)
                        {
                            var msgMesa = $"Abrir comanda {p.NumeroComanda}: retaguarda devolveu mesa {comanda.MesaId}, esperado {p.MesaId}.";
                            Logger.Warning(msgMesa, "Mesas");
                            if (RegistrarFalhaFila(db, row, msgMesa, out var erroFalhaMesa))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalhaMesa);
                            continue;
                        }

                        // A negative PedidoId is a local id. The local id and the server id go to
                        // AtualizarIdComandaLocal before the row is removed.
                        if (row.PedidoId < 0)
                            db.AtualizarIdComandaLocal(row.PedidoId, comanda.Id);
                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "ADD_ITEM")
                    {
                        var p = JsonConvert.DeserializeObject<MesasFilaAddItemPayload>(row.Payload);
                        if (p == null)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, itemId, err) = await AdicionarItemAsync(
                                row.PedidoId,
                                p.ProdutoId,
                                p.Quantidade,
                                p.SubTotal,
                                p.Observacao,
                                p.TamanhoId,
                                p.Adicionais?.ToArray(),
                                p.Sabores?.ToArray(),
                                p.PontoCarne);
                        if (!ok)
                        {
                            // A "Produto nao encontrado" message, matched case-insensitively,
                            // drops the row instead of keeping it to retry.
                            if (err != null && err.Contains("Produto nao encontrado", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Warning($"Fila: removendo item com produto inexistente (pedido={row.PedidoId}, produto={p.ProdutoId})", "Mesas");
                                db.MesasFilaRemover(row.Id);
                                continue;
                            }
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        if (itemId.HasValue && !db.MesasFilaExiste(row.Id))
                        {
                            // REMOVE_ITEM ja foi para fila enquanto este task estava no HTTP (usuario clicou
                            // em remover logo apos adicionar). Entfileira o REMOVE direto usando o itemId
                            // novo, em vez de processar fora de ordem.
                            db.MesasFilaEnqueue(row.PedidoId, "REMOVE_ITEM", null,
                                JsonConvert.SerializeObject(new { ItemId = itemId.Value }));
                            continue;
                        }

                        // Mapping happens only for a local negative id and a returned server id.
                        // For example, TempItemId -3 with item_id 451 calls
                        // AtualizarIdItemComanda(pedido, -3, 451).
                        if (itemId.HasValue && p.TempItemId < 0)
                            db.AtualizarIdItemComanda(row.PedidoId, p.TempItemId, itemId.Value);
                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "REMOVE_ITEM")
                    {
                        var p = JsonConvert.DeserializeObject<MesasFilaRemoveItemPayload>(row.Payload);
                        if (p == null)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, err) = await RemoverItemAsync(row.PedidoId, p.ItemId);
                        if (!ok)
                        {
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "UPDATE_ITEM")
                    {
                        var p = JsonConvert.DeserializeObject<MesasFilaUpdateItemPayload>(row.Payload);
                        if (p == null)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, err) = await AtualizarItemAsync(p.ItemId, p.Quantidade, p.SubTotal);
                        if (!ok)
                        {
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "PEDIR_CONTA")
                    {
                        // A local pedido has no server id yet. The pedido is locked without
                        // recording an error and the row stays queued, so the run can still end Ok
                        // and the request is sent on a later run.
                        if (row.PedidoId < 0)
                        {
                            pedidosTravados.Add(row.PedidoId);
                            continue;
                        }

                        var (ok, err) = await PedirContaAsync(row.PedidoId);
                        if (!ok)
                        {
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "ALTERAR_CLIENTE")
                    {
                        // Same as PEDIR_CONTA: a pedido that exists only locally is locked and
                        // kept, not sent and not counted as an error.
                        if (row.PedidoId < 0)
                        {
                            pedidosTravados.Add(row.PedidoId);
                            continue;
                        }

                        var p = JsonConvert.DeserializeObject<MesasFilaAlterarClientePayload>(row.Payload);
                        if (p == null)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, err) = await AlterarClienteAsync(row.PedidoId, p.ClienteNome);
                        if (!ok)
                        {
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "CANCELAR_COMANDA")
                    {
                        // A comanda that only ever existed locally is cancelled by simply dropping
                        // the row, with no server call.
                        if (row.PedidoId < 0)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, err) = await CancelarComandaAsync(row.PedidoId);
                        if (!ok)
                        {
                            // If the server says the pedido no longer exists, the cancel counts as
                            // done and the row is removed.
                            if (MesaApiErros.PedidoJaInexistenteNoServidor(err))
                            {
                                db.MesasFilaRemover(row.Id);
                                continue;
                            }

                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    if (row.Tipo == "FECHAR_CONTA")
                    {
                        // Closing a local-only comanda drops the row without calling the server.
                        if (row.PedidoId < 0)
                        {
                            db.MesasFilaRemover(row.Id);
                            continue;
                        }

                        var (ok, err) = await FecharComandaAsync(row.PedidoId);
                        if (!ok)
                        {
                            if (RegistrarFalhaFila(db, row, err, out var erroFalha))
                                RegistrarTravadoOuConexao(row.PedidoId, erroFalha);
                            continue;
                        }

                        db.MesasFilaRemover(row.Id);
                        continue;
                    }

                    // A row with an unknown Tipo is removed without any call.
                    db.MesasFilaRemover(row.Id);
                }
                catch (Exception ex)
                {
                    // Bad payload JSON or a database error marks the row and locks its pedido. The
                    // exception message also goes through the connection-error check, so it can
                    // end the run.
                    db.MesasFilaRegistrarErro(row.Id, ex.Message);
                    RegistrarTravadoOuConexao(row.PedidoId, ex.Message);
                }
            }
        }

        /// <summary>
        /// Re-tenta enviar a taxa de serviço das comandas cujo envio inicial falhou (ex.: servidor
        /// indisponível no momento do Salvar). <para/>
        /// Pedidos travados pela fila nesta execução são ignorados aqui, para não repetir o envio.
        /// </summary>
        private async Task SincronizarTaxaServicoAsync(DatabaseHelper db, int? apenasPedidoId, IReadOnlyCollection<int> apenasPedidoIds, HashSet<int> pedidosTravados)
        {
            // Results here never change the queue run's Ok value; failures are only logged. The
            // first failure stops the loop, so later pedidos wait for the next run.
            foreach (var (pedidoId, percentual) in db.ComandasComTaxaServicoPendente())
            {
                if (pedidosTravados.Contains(pedidoId))
                    continue; // a própria sync de fila já tentou esse pedido e travou — não retentar.
                if (apenasPedidoId.HasValue && pedidoId != apenasPedidoId.Value)
                    continue;
                if (apenasPedidoIds != null && !apenasPedidoIds.Contains(pedidoId))
                    continue;
                var (ok, err) = await AtualizarTaxaServicoAsync(pedidoId, percentual);
                if (!ok)
                {
                    Logger.Warning($"Taxa de serviço da comanda {pedidoId} não sincronizada: {err}", "Mesas");
                    return; // servidor indisponível — tenta de novo no próximo ciclo.
                }

                // The percentual that was sent is passed back, so the database marks exactly that
                // value as synchronized.
                db.MarcarTaxaServicoSincronizada(pedidoId, percentual);
            }
        }

        public async Task<(bool Ok, string Error)> AtualizarTaxaServicoAsync(int pedidoId, decimal percentual)
        {
            try
            {
                // The anonymous member takes the parameter's name, so the body has pedido_id,
                // percentual and empresa_id.
                var response = await _httpClient.PostAsync("api/pdv/comanda-taxa-servico", JsonBody(new
                {
                    pedido_id = pedidoId,
                    percentual
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("AtualizarTaxaServico", ex, "AtualizarTaxaServicoAsync");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// For a permanent error, the row is removed and the method returns false with a null
        /// errRetorno. Otherwise the error is stored on the row, with null stored as "?", and the
        /// method returns true with the original text. Callers lock the pedido only on true.
        /// </summary>
        private static bool RegistrarFalhaFila(DatabaseHelper db, DatabaseHelper.MesasFilaSyncRow row, string err, out string errRetorno)
        {
            if (MesaApiErros.ErroPermanenteFila(err))
            {
                Logger.Warning($"Fila: removendo {row.Tipo} (erro permanente): {err}", "Mesas");
                db.MesasFilaRemover(row.Id);
                errRetorno = null;
                return false;
            }

            db.MesasFilaRegistrarErro(row.Id, err ?? "?");
            errRetorno = err;
            return true;
        }

        public async Task<(bool Ok, string Error)> AtualizarItemAsync(int itemId, decimal quantidade, decimal subTotal)
        {
            try
            {
                // Items are addressed by server item id alone. valor_total carries the new line
                // total.
                var response = await _httpClient.PostAsync("api/pdv/comanda-update-item", JsonBody(new
                {
                    item_id = itemId,
                    quantidade = quantidade,
                    valor_total = subTotal
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                // As with the other command calls, a 2xx reply counts only when its body is a JSON
                // object whose success is true. Otherwise the status code and body go to
                // FormatarErroRespostaHttp.
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("AtualizarItem", ex, "AtualizarItemAsync");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> RemoverItemAsync(int pedidoId, int itemId)
        {
            try
            {
                // Only item_id and empresa_id are sent.
                var response = await _httpClient.PostAsync("api/pdv/comanda-remove-item", JsonBody(new
                {
                    item_id = itemId
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // The HTTP failure is logged with the item id before the formatted error is
                    // returned.
                    Logger.Error($"RemoverItem falhou: HTTP {(int)response.StatusCode} | item_id={itemId}", null, "MesaApi");
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                }
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("RemoverItem", ex, "RemoverItemAsync");
                return (false, ex.Message);
            }
        }

        public async Task<List<(int Id, string Nome, decimal Valor)>> BuscarAdicionaisProdutoAsync(int produtoId)
        {
            try
            {
                var body = JsonBody(new { produto_id = produtoId });
                var response = await _httpClient.PostAsync("api/pdv/comanda-adicionais", body);
                var json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return null;
                // The reply must be a top-level JSON array. An object or malformed body makes
                // JArray.Parse throw, and the catch returns null. So null means any failure, while
                // [] gives an empty list.
                var arr = JArray.Parse(json);
                var lista = new List<(int, string, decimal)>();
                foreach (var t in arr)
                {
                    // Entries that are not objects are skipped. Missing fields become 0, "" and
                    // 0m.
                    if (t is not JObject o)
                        continue;
                    lista.Add((
                        TokenInt(o["id"], 0),
                        o["nome"]?.ToString() ?? "",
                        TokenDecimal(o["valor"], 0m)));
                }

                return lista;
            }
            catch (Exception ex)
            {
                Logger.Error("Adicionais produto", ex, "BuscarAdicionaisProdutoAsync");
                return null;
            }
        }

        /// <summary>Geração em massa continua na retaguarda — endpoint não existe em /api/pdv.</summary>
        public Task<(bool Ok, List<PDV.Core.Domain.Entities.Mesa> Mesas, string Error)> GerarMesasAsync(int quantidade)
        {
            // Returns an already completed failure with a fixed message and makes no request.
            return Task.FromResult((false, (List<PDV.Core.Domain.Entities.Mesa>)null,
                "Geração automática de mesas não está disponível na API /api/pdv. Cadastre mesas na retaguarda."));
        }

        public async Task<(bool Ok, string Error)> FecharComandaAsync(int pedidoId)
        {
            try
            {
                // The full URL is built only for the log line. The request itself uses the
                // relative path.
                var url = $"{_httpClient.BaseAddress}{"api/pdv/comanda-fechar-conta"}";
                Logger.Info($"FecharComanda → {url} | pedido_id={pedidoId} empresa_id={_empresaId}", "MesaApi");

                var response = await _httpClient.PostAsync("api/pdv/comanda-fechar-conta", JsonBody(new { pedido_id = pedidoId }));
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Error($"FecharComanda falhou: HTTP {(int)response.StatusCode} | {responseJson}", null, "MesaApi");
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                }

                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("FecharComanda exceção", ex, "MesaApi");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> PedirContaAsync(int pedidoId)
        {
            try
            {
                // Same logging pattern as FecharComandaAsync: the absolute URL and ids are logged
                // before the request.
                var url = $"{_httpClient.BaseAddress}{"api/pdv/comanda-pedir-conta"}";
                Logger.Info($"PedirConta → {url} | pedido_id={pedidoId} empresa_id={_empresaId}", "MesaApi");

                var response = await _httpClient.PostAsync("api/pdv/comanda-pedir-conta", JsonBody(new { pedido_id = pedidoId }));
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Error($"PedirConta falhou: HTTP {(int)response.StatusCode} | {responseJson}", null, "MesaApi");
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                }

                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("PedirConta exceção", ex, "MesaApi");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> AlterarClienteAsync(int pedidoId, string clienteNome)
        {
            try
            {
                // A null name is sent as an empty string, not omitted.
                var response = await _httpClient.PostAsync("api/pdv/comanda-cliente", JsonBody(new
                {
                    pedido_id = pedidoId,
                    cliente_nome = clienteNome ?? ""
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));

                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("AlterarCliente", ex, "AlterarClienteAsync");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> CancelarComandaAsync(int pedidoId, IReadOnlyList<int> itemIdsServidor = null)
        {
            try
            {
                // Only pedido_id and empresa_id are in the body.
                var response = await _httpClient.PostAsync("api/pdv/comanda-cancelar", JsonBody(new { pedido_id = pedidoId }));
                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));

                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("CancelarComanda", ex, "CancelarComandaAsync");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> TransferirComandaAsync(int pedidoId, int mesaDestinoId)
        {
            try
            {
                // The destination table goes as mesa_destino.
                var response = await _httpClient.PostAsync("api/pdv/comanda-transferir-mesa", JsonBody(new
                {
                    pedido_id = pedidoId,
                    mesa_destino = mesaDestinoId
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("TransferirComandaMesa", ex, "TransferirComandaAsync");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, string Error)> TransferirItensAsync(int pedidoOrigemId, int mesaDestinoId, List<int> itemIds)
        {
            try
            {
                // A null item list is sent as [], not omitted.
                var response = await _httpClient.PostAsync("api/pdv/comanda-transferir-itens", JsonBody(new
                {
                    pedido_origem = pedidoOrigemId,
                    mesa_destino = mesaDestinoId,
                    item_ids = itemIds ?? new List<int>()
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                if (TryParseObject(responseJson, out var jo)
                    && jo != null
                    && jo["success"] is { } s
                    && s.Value<bool>())
                    return (true, null);
                return (false, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
            }
            catch (Exception ex)
            {
                Logger.Error("TransferirItens", ex, "TransferirItensAsync");
                return (false, ex.Message);
            }
        }

        public async Task<(bool Ok, ComandaConjunta Conjunta, string Error)> JuntarComandasAsync(List<int> comandaIds, decimal percentualTaxa = 0)
        {
            try
            {
                // A null id list is sent as []. percentual_taxa is always sent, 0 by default.
                var response = await _httpClient.PostAsync("api/pdv/comanda-juntar", JsonBody(new
                {
                    comanda_ids = comandaIds ?? new List<int>(),
                    percentual_taxa = percentualTaxa
                }));

                var responseJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));
                // A missing "success" reads as false through the ?? operator, so only an explicit
                // true continues.
                if (!TryParseObject(responseJson, out var jo)
                    || jo == null
                    || !(jo["success"]?.Value<bool>() ?? false))
                    return (false, null, MesaApiErros.FormatarErroRespostaHttp((int)response.StatusCode, responseJson));

                // A successful reply without a "conjunta" object still fails, with a fixed
                // message.
                if (jo?["conjunta"] is not JObject conj)
                    return (false, null, "Resposta sem dados da comanda conjunta.");

                var r = new ComandaConjunta
                {
                    Id = TokenInt(conj["id"], 0),
                    Numero = conj["numero"]?.ToString() ?? string.Empty,
                    ClienteNome = conj["cliente_nome"]?.Type == JTokenType.Null
                        ? null
                        : conj["cliente_nome"]?.ToString(),
                    Taxa = TokenDecimal(conj["taxa"], 0m)
                };

                // subtotais_mesas is optional. Entries that are not objects are skipped, so a
                // missing array leaves SubtotaisMesas as created.
                if (conj["subtotais_mesas"] is JArray subArr)
                {
                    foreach (var sm in subArr)
                    {
                        if (sm is not JObject smo)
                            continue;
                        r.SubtotaisMesas.Add(new SubtotalMesa
                        {
                            MesaId = TokenInt(smo["mesa_id"], 0),
                            MesaNome = smo["mesa_nome"]?.ToString() ?? string.Empty,
                            ComandaOrigemId = TokenInt(smo["comanda_origem_id"], 0),
                            Total = TokenDecimal(smo["total"], 0m)
                        });
                    }
                }

                return (true, r, null);
            }
            catch (Exception ex)
            {
                Logger.Error("JuntarComandas", ex, "JuntarComandasAsync");
                return (false, null, ex.Message);
            }
        }

        public Task<(bool Ok, decimal Restante, string Error)> RegistrarPagamentoParcialAsync(int comandaId, decimal valor, string tipoPagamento, string modalidade, List<int> itensCobertos = null, string observacao = null)
        {
            return Task.FromResult((true, 0m, (string)null));
        }

        public Task<List<PagamentoParcial>> ListarPagamentosParciaisAsync(int comandaId)
        {
            return Task.FromResult(new List<PagamentoParcial>());
        }

        public Task<(bool Ok, string Error)> EnviarParaCozinhaAsync(int comandaId, List<int> itemIds)
        {
            return Task.FromResult((true, (string)null));
        }
    }
}
