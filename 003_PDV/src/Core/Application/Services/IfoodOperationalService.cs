/*
 * Talks to the iFood merchant and events HTTP APIs with a bearer token and turns polled order
 * events into local delivery orders. The two query methods choose a token the same way. They use
 * the cached one from IfoodSettings when it still has more than five minutes left, and otherwise
 * fetch a fresh one from IfoodAuthService. ConsultarPedidosAsync first runs the event import and
 * then queries the same polling endpoint again for the summary it returns. The import flattens
 * each event with MontarPedidoJObjectDoEvento, builds the DTO with MapearPedidoIfoodParaDelivery,
 * and stores it through DatabaseHelper under the source "ifood". The private JSON helpers accept
 * several response shapes and fall back to defaults instead of failing, and most steps write a
 * line to a daily polling log.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Keeps only readonly collaborators between calls; each call resolves its own token and
    /// endpoint list and, where it stores orders, its own DatabaseHelper.
    /// </summary>
    public sealed class IfoodOperationalService
    {
        /// <summary>
        /// Kept only to construct an IfoodAuthService whenever a fresh token is needed.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Shared by every request this instance sends; when the caller passes none, the
        /// constructor creates one for this instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read once in the constructor; it supplies the base URL, the merchant UUID and the cached
        /// access token with its expiry.
        /// </summary>
        private readonly IfoodSettings _settings;

        public IfoodOperationalService(IConfiguration configuration, HttpClient httpClient = null)
        {
            // A null configuration fails here, before IfoodSettings.FromConfiguration would be
            // called with it.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _settings = IfoodSettings.FromConfiguration(configuration);
            _httpClient = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Reports the store as open or closed from the merchant endpoint. Every failure is
        /// returned inside the result instead of being thrown, so callers only need to read
        /// EstaAberta and Mensagem.
        /// </summary>
        public async Task<IfoodMerchantStatusResult> ConsultarStatusLojaAsync()
        {
            // Without a merchant UUID no endpoint URL can be built, so the method answers closed
            // without any network call or token fetch.
            if (string.IsNullOrWhiteSpace(_settings.MerchantUuid))
            {
                return new IfoodMerchantStatusResult
                {
                    Status = "Merchant não informado",
                    EstaAberta = false,
                    Mensagem = "Informe o Merchant UUID na configuração do iFood."
                };
            }

            try
            {
                // Reuses the configured token only when it is non-blank and expires more than five
                // minutes from now. For example, a token expiring in three minutes triggers a new
                // token request, so a request does not start with a token about to lapse.
                var accessToken = !string.IsNullOrWhiteSpace(_settings.AccessToken) &&
                                  _settings.AccessTokenExpiresAtUtc.HasValue &&
                                  _settings.AccessTokenExpiresAtUtc.Value > DateTimeOffset.UtcNow.AddMinutes(5)
                    ? _settings.AccessToken
                    : (await new IfoodAuthService(_configuration).ObterTokenAsync()).AccessToken;

                // A blank token from either source becomes an exception, so the catch below
                // reports it as a failed query.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    throw new InvalidOperationException("Token de acesso do iFood vazio. Primeiro obtenha o bearer via /authentication/v1.0/oauth/token usando o AuthorizationCode final e o authorizationCodeVerifier e depois valide a conexão.");
                }

                var endpoints = ObterEndpointsStatus();
                // RequisitarJsonAsync returns null for 404, 405, an empty body or invalid JSON,
                // and those cases move on to the next endpoint. A 401 or any other error status
                // throws into the catch.
                foreach (var endpoint in endpoints)
                {
                    var json = await RequisitarJsonAsync(endpoint, accessToken);
                    if (json == null) continue;

                    var status = ExtrairStatusJson(json);
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        // Openness is a case-insensitive substring test: "OPEN" or "online" count
                        // as open, while "CLOSED" contains none of the three words and counts as
                        // closed.
                        return new IfoodMerchantStatusResult
                        {
                            Status = status,
                            EstaAberta = status.Contains("OPEN", StringComparison.OrdinalIgnoreCase) ||
                                         status.Contains("ABERTA", StringComparison.OrdinalIgnoreCase) ||
                                         status.Contains("ONLINE", StringComparison.OrdinalIgnoreCase),
                            Mensagem = "Consulta de status da loja concluída."
                        };
                    }
                }

                // Reached when every endpoint answered without a status the extractor recognises.
                // The token has then worked, and the result is reported as open.
                return new IfoodMerchantStatusResult
                {
                    Status = "Token válido",
                    EstaAberta = true,
                    Mensagem = "Token do iFood validado com sucesso. O status da loja não retornou payload reconhecido pelo endpoint consultado."
                };
            }
            catch (Exception ex)
            {
                // A failed token fetch, a 401 or a network error leaves the store status unknown,
                // so it is not reported as open.
                return new IfoodMerchantStatusResult
                {
                    Status = "Falha na consulta",
                    EstaAberta = false,
                    Mensagem = $"Não foi possível consultar o status da loja no iFood: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Imports pending order events into the local delivery flow, then queries the polling
        /// endpoint again. It returns at most quantidadeMaxima raw order JSON strings, while
        /// TotalPedidos keeps the full count. For example, 35 extracted entries with the default of
        /// 20 yield TotalPedidos 35 and 20 strings.
        /// </summary>
        public async Task<IfoodPedidoConsultaResultado> ConsultarPedidosAsync(int quantidadeMaxima = 20)
        {
            RegistrarLogIfood($"[POOLING] Iniciando consulta de pedidos do iFood. quantidadeMaxima={quantidadeMaxima}");

            try
            {
                // Uses the same token choice as the status query: the cached token must outlive
                // now plus five minutes. The chosen token is passed down to the import, so both
                // steps use one token.
                var accessToken = !string.IsNullOrWhiteSpace(_settings.AccessToken) &&
                                  _settings.AccessTokenExpiresAtUtc.HasValue &&
                                  _settings.AccessTokenExpiresAtUtc.Value > DateTimeOffset.UtcNow.AddMinutes(5)
                    ? _settings.AccessToken
                    : (await new IfoodAuthService(_configuration).ObterTokenAsync()).AccessToken;

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    throw new InvalidOperationException("Token de acesso do iFood vazio. Primeiro obtenha o bearer via /authentication/v1.0/oauth/token usando o AuthorizationCode final antes de consultar pedidos.");
                }

                // Runs before the listing because its count goes into both success messages. An
                // exception from it, such as a rethrown endpoint failure, skips the listing and
                // lands in the catch.
                var importados = await ImportarEventosPendentesParaFluxoDeliveryAsync(accessToken);

                var endpoints = ObterEndpointsPedidos();
                foreach (var endpoint in endpoints)
                {
                    var json = await RequisitarJsonAsync(endpoint, accessToken);
                    if (json == null) continue;

                    var pedidos = ExtrairPedidosJson(json);
                    // An endpoint answering with zero extracted orders does not end the loop; the
                    // method then falls through to the empty result below.
                    if (pedidos.Count > 0)
                    {
                        return new IfoodPedidoConsultaResultado
                        {
                            TotalPedidos = pedidos.Count,
                            Pedidos = pedidos.Take(quantidadeMaxima).ToList(),
                            Mensagem = importados > 0
                                ? $"Pedidos consultados com sucesso. {importados} pedido(s) enviados para o fluxo de delivery local."
                                : "Pedidos consultados com sucesso."
                        };
                    }
                }

                return new IfoodPedidoConsultaResultado
                {
                    TotalPedidos = 0,
                    Pedidos = new List<string>(),
                    Mensagem = importados > 0
                        ? $"Nenhum pedido pendente no iFood. {importados} pedido(s) já foram importados para o fluxo de delivery local."
                        : "O endpoint de eventos do iFood não está disponível para este merchant/ambiente. Token validado com sucesso."
                };
            }
            catch (Exception ex)
            {
                // A message containing "404" or "no Route matched" is reported as the endpoint
                // being unavailable; any other failure message is passed through unchanged.
                return new IfoodPedidoConsultaResultado
                {
                    TotalPedidos = 0,
                    Pedidos = new List<string>(),
                    Mensagem = ex.Message.Contains("404", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("no Route matched", StringComparison.OrdinalIgnoreCase)
                        ? "O endpoint de eventos do iFood não está disponível para este merchant/ambiente. Token validado com sucesso."
                        : ex.Message
                };
            }
        }

        /// <summary>
        /// Polls the events endpoint, maps each event that carries an order id to a delivery order,
        /// saves it, and returns how many were saved. Several events for the same order are each
        /// saved and each counted.
        /// </summary>
        public async Task<int> ImportarEventosPendentesParaFluxoDeliveryAsync(string accessToken = null)
        {
            RegistrarLogIfood("[POOLING] Iniciando varredura do polling do iFood.");
            // Unlike the query methods, this does not consult the cached token: a blank argument
            // always fetches a new one from IfoodAuthService.
            var token = !string.IsNullOrWhiteSpace(accessToken)
                ? accessToken
                : (await new IfoodAuthService(_configuration).ObterTokenAsync()).AccessToken;

            var baseUrl = IfoodSettings.NormalizarBaseUrl(_settings.BaseUrl);
            var endpoints = ObterEndpointsEventosPolling(baseUrl);
            RegistrarLogIfood("[POOLING] Endpoints testados: " + string.Join(" | ", endpoints));

            // Endpoints are tried in order, and the first one that answers successfully decides
            // the result, even when it returns no events.
            foreach (var endpoint in endpoints)
            {
                try
                {
                    RegistrarLogIfood("[POOLING] Tentando endpoint: " + endpoint);
                    using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    using var response = await _httpClient.SendAsync(request);
                    var body = await response.Content.ReadAsStringAsync();

                    // A 404 or 405 means the route is absent for this merchant or environment, so
                    // the next endpoint is tried without throwing.
                    if ((int)response.StatusCode == 404 || (int)response.StatusCode == 405)
                    {
                        RegistrarLogIfood($"[POOLING] Endpoint indisponível para este merchant: {endpoint} | Status={(int)response.StatusCode}", "WARN");
                        continue;
                    }

                    // Other error statuses are thrown so the catch below can log them and decide
                    // whether another endpoint remains.
                    if (!response.IsSuccessStatusCode)
                    {
                        var mensagemErro = $"Falha ao consultar eventos do iFood ({endpoint}): {(int)response.StatusCode} - {body}";
                        RegistrarLogIfood("[POOLING] " + mensagemErro, "ERROR");
                        throw new InvalidOperationException(mensagemErro);
                    }

                    // An empty successful body means no pending events and ends the import with
                    // zero.
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        RegistrarLogIfood("[POOLING] Resposta vazia em " + endpoint + ".", "WARN");
                        return 0;
                    }

                    // A body that is not valid JSON makes JToken.Parse throw a
                    // JsonReaderException. The catch filter does not match that type, so it
                    // propagates to the caller.
                    var eventos = ExtrairEventosDoToken(JToken.Parse(body));
                    RegistrarLogIfood($"[POOLING] Endpoint {endpoint} retornou {eventos.Count} evento(s).");
                    if (eventos.Count == 0) return 0;

                    // The database path comes from ApplicationConstants on each import, and the
                    // helper is created only once there is at least one event to store.
                    var dbHelper = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
                    var totalImportado = 0;

                    foreach (var evento in eventos)
                    {
                        // The order id is looked up at orderId, then id, then payload.order.id,
                        // then payload.id. The first present token wins even when it holds an
                        // empty string, and the next check then skips that event.
                        var orderId = (evento["orderId"]
                            ?? evento["id"]
                            ?? evento["payload"]?["order"]?["id"]
                            ?? evento["payload"]?["id"])?.ToString();
                        if (string.IsNullOrWhiteSpace(orderId)) continue;

                        RegistrarLogIfood($"[POOLING] Pedido encontrado no evento: {orderId}");
                        // An event whose payload key holds something other than an object yields
                        // null here and is skipped without being counted.
                        var pedidoJson = MontarPedidoJObjectDoEvento(evento, orderId);
                        if (pedidoJson == null) continue;

                        var pedidoDelivery = MapearPedidoIfoodParaDelivery(pedidoJson, orderId);
                        if (pedidoDelivery == null) continue;

                        // Every mapped order is stored with the source tag "ifood", the same tag
                        // the test import uses.
                        dbHelper.SalvarOuAtualizarPedidoDeliveryFromApi(pedidoDelivery, "ifood");
                        totalImportado++;
                        RegistrarLogIfood($"[POOLING] Pedido importado para Delivery: {pedidoDelivery.Id} | cliente={pedidoDelivery.ClienteNome}");
                    }

                    RegistrarLogIfood($"[POOLING] Importação concluída: {totalImportado} pedido(s) importados no endpoint {endpoint}.");
                    return totalImportado;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException)
                {
                    RegistrarLogIfood("[POOLING] Falha no endpoint " + endpoint + ": " + ex.Message, "ERROR");
                    // Failures on earlier endpoints are logged and the loop moves on; on the last
                    // endpoint the original exception is rethrown. ObterEndpointsEventosPolling
                    // returns a single URL, so that URL is also the last one and its failures
                    // reach the caller.
                    if (endpoint == endpoints.Last())
                        throw;
                }
            }

            // Reached when no endpoint returned a result; with the single polling URL, that means
            // it answered 404 or 405.
            RegistrarLogIfood("[POOLING] Nenhum endpoint de polling respondeu com eventos para este merchant.", "WARN");
            return 0;
        }

        /// <summary>
        /// Builds the polling URL with fixed type, group and category filters. Trailing slashes on
        /// the base URL are trimmed so the path joins with one slash, and a null base yields a
        /// path-only string.
        /// </summary>
        private static List<string> ObterEndpointsEventosPolling(string baseUrl)
        {
            var endpoint = $"{(baseUrl ?? string.Empty).TrimEnd('/')}/events/v1.0/events:polling?types=PLC,REC,CFM&groups=ORDER_STATUS,DELIVERY&categories=FOOD,GROCERY,FOOD_SELF_SERVICE";
            return new List<string> { endpoint }.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Stores one fixed sample order through the same mapping and save path as real events and
        /// returns its local id. The sample id is not numeric, so IdEstavel gives the same local id
        /// on every call.
        /// </summary>
        public int ImportarPedidoTesteParaFluxoDelivery()
        {
            var pedidoSimulado = new JObject
            {
                ["id"] = "IFD-TEST-1001",
                ["orderNumber"] = "1001",
                ["status"] = "novo",
                ["createdAt"] = "2026-10-16T12:30:00-03:00",
                ["totalPrice"] = 49.90m,
                ["deliveryFee"] = 4.90m,
                ["discount"] = 0m,
                ["payment"] = new JObject
                {
                    ["method"] = "credit_card"
                },
                ["customer"] = new JObject
                {
                    ["name"] = "Cliente de teste iFood",
                    ["phone"] = "(11) 99999-9999"
                },
                ["delivery"] = new JObject
                {
                    ["address"] = new JObject
                    {
                        ["street"] = "Rua Teste iFood",
                        ["number"] = "123",
                        ["reference"] = "Perto do caixa",
                        ["formattedAddress"] = "Rua Teste iFood, 123 - Centro"
                    }
                },
                ["items"] = new JArray
                {
                    new JObject
                    {
                        ["name"] = "Pedido teste iFood",
                        ["quantity"] = 1,
                        ["price"] = 45.00m,
                        ["totalPrice"] = 45.00m
                    }
                }
            };

            // The sample's single item has totalPrice 45.00, so the mapper keeps SubTotal 45.00,
            // while ValorTotal comes from the order-level 49.90.
            var pedidoDelivery = MapearPedidoIfoodParaDelivery(pedidoSimulado, "IFD-TEST-1001");
            if (pedidoDelivery == null)
            {
                throw new InvalidOperationException("Não foi possível mapear o pedido de teste do iFood para o fluxo de delivery.");
            }

            var dbHelper = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
            dbHelper.SalvarOuAtualizarPedidoDeliveryFromApi(pedidoDelivery, "ifood");
            return pedidoDelivery.Id;
        }

        /// <summary>
        /// Flattens an event into one order object for the mapper. Each main field is taken from
        /// the payload first, then from the top level of the event, then from payload.order, with a
        /// default when all three lack it. Any remaining payload and order properties are then
        /// copied in without overwriting. Returns null only when the event has a payload key whose
        /// value is not an object, JSON null included.
        /// </summary>
        private static JObject MontarPedidoJObjectDoEvento(JToken evento, string orderId)
        {
            // A non-object event, such as a bare string in the array, becomes an empty object, so
            // the method still returns an order made only of defaults and the id.
            var eventoObj = evento as JObject ?? new JObject();
            var payload = (eventoObj["payload"] ?? eventoObj) as JObject;
            if (payload == null) return null;

            // Without a nested order object, order is the payload itself, so the third lookup in
            // each chain repeats the first.
            var order = payload["order"] as JObject ?? payload;
            // The id and orderId keys are both set to the resolved order id, which later decides
            // the local Id. Because orderStatus always receives a value here, "novo" by default,
            // the mapper's status fallback is not reached for event-built orders.
            var pedidoJson = new JObject
            {
                ["id"] = orderId,
                ["orderId"] = orderId,
                ["orderStatus"] = payload["orderStatus"] ?? eventoObj["orderStatus"] ?? order["orderStatus"] ?? "novo",
                ["status"] = payload["status"] ?? eventoObj["status"] ?? order["status"] ?? "novo",
                ["createdAt"] = payload["createdAt"] ?? eventoObj["createdAt"] ?? order["createdAt"] ?? DateTimeOffset.UtcNow.ToString("o"),
                ["customer"] = payload["customer"] ?? eventoObj["customer"] ?? order["customer"] ?? new JObject(),
                ["delivery"] = payload["delivery"] ?? eventoObj["delivery"] ?? order["delivery"] ?? new JObject(),
                ["items"] = payload["items"] ?? eventoObj["items"] ?? order["items"] ?? new JArray()
            };

            // Copies the rest of the payload, such as totals and fees, so the mapper finds them at
            // top level; keys set above keep their resolved values.
            foreach (var propriedade in payload.Properties())
            {
                if (!pedidoJson.ContainsKey(propriedade.Name))
                {
                    pedidoJson[propriedade.Name] = propriedade.Value;
                }
            }

            // Order properties come after payload properties, so a key present in both keeps the
            // payload's value.
            foreach (var propriedade in order.Properties())
            {
                if (!pedidoJson.ContainsKey(propriedade.Name))
                {
                    pedidoJson[propriedade.Name] = propriedade.Value;
                }
            }

            // A present JSON null or a scalar stops the ?? chains above, so such an items value is
            // replaced by an empty array here. The mapper then adds its single placeholder item.
            if (pedidoJson["items"] == null || pedidoJson["items"] is JValue)
            {
                pedidoJson["items"] = new JArray();
            }

            return pedidoJson;
        }

        /// <summary>
        /// Local id for an order whose iFood id is not numeric (a UUID): positive, taken from the
        /// SHA-256 of the id, so it is the same on every run.
        /// </summary>
        private static int IdEstavel(string orderId)
        {
            var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(orderId ?? ""));
            // Masking with int.MaxValue clears the sign bit of the value read from the first four
            // hash bytes, keeping the result between 0 and int.MaxValue.
            var id = BitConverter.ToInt32(hash, 0) & int.MaxValue;
            // Zero is moved to 1, so the stable id is always positive, like the numeric ids the
            // mapper accepts.
            return id == 0 ? 1 : id;
        }

        /// <summary>
        /// Builds the local delivery DTO from a flattened order object. Each field tries a list of
        /// alternative keys and falls back to a fixed default, so the method returns an order with
        /// at least one item.
        /// </summary>
        private static PedidoDeliveryResumoDto MapearPedidoIfoodParaDelivery(JObject pedidoJson, string orderId)
        {
            var json = pedidoJson;
            // A numeric iFood id such as "1001" is used directly as the local Id. An id that does
            // not parse, or parses to zero or less, such as "IFD-TEST-1001", gets a stable hashed
            // id instead.
            var idNumerico = ParseInt(json["id"]?.ToString() ?? orderId, 0);
            // Each ?? chain stops at the first key present, even if its value does not parse; for
            // example, a non-numeric sequence gives NumeroSequencial 0 without trying orderNumber.
            // Amounts default to zero, customer name and address to fixed labels, and the creation
            // time to the current local time.
            var pedido = new PedidoDeliveryResumoDto
            {
                Id = idNumerico > 0 ? idNumerico : IdEstavel(orderId),
                NumeroSequencial = ParseInt(json["sequence"]?.ToString() ?? json["orderNumber"]?.ToString() ?? json["id"]?.ToString(), 0),
                Estado = NormalizarEstadoPedidoIfood((json["orderStatus"] ?? json["status"] ?? "novo").ToString()),
                ValorTotal = ParseDecimal(json["totalPrice"] ?? json["total"] ?? json["totalAmount"], 0m),
                ValorEntrega = ParseDecimal(json["deliveryFee"] ?? json["deliveryFeeAmount"] ?? json["shippingFee"], 0m),
                Desconto = ParseDecimal(json["discount"] ?? json["discountValue"], 0m),
                Observacao = "Pedido iFood #" + orderId,
                ClienteNome = ObterTexto(json, "customer.name", "customer.fullName", "customerName", "customer.name.first") ?? "Cliente iFood",
                ClienteTelefone = ObterTexto(json, "customer.phone", "customer.phoneNumber", "phone", "customer.telephone") ?? "",
                EnderecoResumo = ObterTexto(json, "delivery.address.street", "deliveryAddress.street", "delivery.address.formattedAddress") ?? "Entrega iFood",
                EnderecoReferencia = ObterTexto(json, "delivery.address.reference", "deliveryAddress.reference") ?? "",
                CreatedAt = ObterTexto(json, "createdAt", "dateCreated") ?? DateTime.Now.ToString("o"),
                Hora = ObterHoraPedidoIfood(json, "createdAt", "dateCreated"),
                TipoPagamento = ObterTexto(json, "payment.method", "payment.type") ?? "17",
                Itens = new List<PedidoDeliveryItemDto>(),
                PedidoLido = 0,
                PagamentoPendente = false
            };

            // An items value that is not an array, such as an object, is treated as empty.
            var itens = json["items"] as JArray ?? new JArray();
            for (int i = 0; i < itens.Count; i++)
            {
                var item = itens[i];
                var nome = ObterTexto(item, "name", "description") ?? "Item iFood";
                // A missing quantity counts as 1 and a missing price as 0. The subtotal falls back
                // to price times quantity, so price 12.50 with quantity 2 and no totalPrice gives
                // 25.00.
                var quantidade = ParseDecimal(item["quantity"] ?? item["qty"], 1m);
                var unitario = ParseDecimal(item["price"] ?? item["unitPrice"] ?? item["amount"], 0m);
                var subtotal = ParseDecimal(item["totalPrice"] ?? item["subtotal"] ?? item["value"], unitario * quantidade);

                // Items carry no product id, are flagged NaoIntegrado, and are numbered from 1 in
                // array order.
                pedido.Itens.Add(new PedidoDeliveryItemDto
                {
                    Id = i + 1,
                    ProdutoId = null,
                    Nome = nome,
                    Quantidade = quantidade,
                    ValorUnitario = unitario,
                    SubTotal = subtotal,
                    Observacao = "",
                    Estado = "novo",
                    Adicionais = new List<string>(),
                    NaoIntegrado = true
                });
            }

            // An order without items gets one placeholder line priced at the order total, so the
            // stored order always has at least one item.
            if (pedido.Itens.Count == 0)
            {
                pedido.Itens.Add(new PedidoDeliveryItemDto
                {
                    Id = 1,
                    ProdutoId = null,
                    Nome = "Pedido iFood",
                    Quantidade = 1m,
                    ValorUnitario = pedido.ValorTotal,
                    SubTotal = pedido.ValorTotal,
                    Observacao = "",
                    Estado = "novo",
                    Adicionais = new List<string>(),
                    NaoIntegrado = true
                });
            }

            return pedido;
        }

        /// <summary>
        /// Maps iFood and Portuguese status names to the four local states novo, aprovado,
        /// finalizado and cancelado. The comparison ignores case and surrounding spaces, so "
        /// CANCELLED " becomes cancelado, while any unlisted value, such as "dispatched", becomes
        /// novo.
        /// </summary>
        private static string NormalizarEstadoPedidoIfood(string estado)
        {
            if (string.IsNullOrWhiteSpace(estado)) return "novo";

            return estado.Trim().ToLowerInvariant() switch
            {
                "new" => "novo",
                "novo" => "novo",
                "queued" => "novo",
                "pending" => "novo",
                "in_preparation" => "novo",
                "accepted" => "aprovado",
                "aprovado" => "aprovado",
                "confirmed" => "aprovado",
                "finished" => "finalizado",
                "completed" => "finalizado",
                "finalizado" => "finalizado",
                "canceled" => "cancelado",
                "cancelled" => "cancelado",
                "cancelado" => "cancelado",
                _ => "novo"
            };
        }

        /// <summary>
        /// Returns the fallback for null, blank or non-integer text, including values outside the
        /// int range.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            return int.TryParse(value, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Parses amounts written with either decimal separator. Every dot is first turned into a
        /// comma and the text is read as pt-BR, so "12.5" becomes 12.5; if that fails, the text is
        /// read with the invariant culture. Absent tokens, JSON null and text neither culture
        /// accepts return the fallback.
        /// </summary>
        private static decimal ParseDecimal(JToken token, decimal fallback)
        {
            if (token == null || token.Type == JTokenType.Null) return fallback;

            var texto = token.ToString();
            if (decimal.TryParse(texto.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var parsedPt))
                return parsedPt;
            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedInv))
                return parsedInv;

            return fallback;
        }

        /// <summary>
        /// Returns the order time as HH:mm. Each culture is tried with a general parse and then
        /// with the listed exact formats, invariant before pt-BR. A value with an offset is
        /// converted to the machine's local time, a value without one is taken as local, and an
        /// unreadable or missing value gives the current time.
        /// </summary>
        private static string ObterHoraPedidoIfood(JToken token, params string[] caminhos)
        {
            var valor = ObterTexto(token, caminhos) ?? DateTime.Now.ToString("o");

            foreach (var cultura in new[] { System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CultureInfo.GetCultureInfo("pt-BR") })
            {
                if (DateTimeOffset.TryParse(valor, cultura, System.Globalization.DateTimeStyles.AssumeLocal, out var exato))
                    return exato.LocalDateTime.ToString("HH:mm");

                if (DateTime.TryParseExact(
                    valor,
                    new[] { "yyyy-MM-ddTHH:mm:ss.fffzzz", "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy" },
                    cultura,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out var dataHora))
                {
                    return dataHora.ToString("HH:mm");
                }
            }

            return DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// Returns the text at the first dotted path that exists, walking nested objects one
        /// segment at a time. A missing segment or a non-object on the way abandons that path for
        /// the next one. A JSON null at the end is skipped, but an empty string is returned as is,
        /// so callers' ?? defaults do not apply to it. An object found at a path comes back as its
        /// JSON text.
        /// </summary>
        private static string ObterTexto(JToken token, params string[] caminhos)
        {
            foreach (var caminho in caminhos)
            {
                JToken atual = token;
                foreach (var parte in caminho.Split('.'))
                {
                    if (atual is JObject obj && obj.TryGetValue(parte, out var proximo))
                    {
                        atual = proximo;
                    }
                    else
                    {
                        atual = null;
                        break;
                    }
                }

                if (atual != null && atual.Type != JTokenType.Null)
                {
                    return atual.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// The merchant UUID is normalized by IfoodSettings and URL-escaped before it goes into the
        /// path.
        /// </summary>
        private string[] ObterEndpointsStatus()
        {
            var baseUrl = IfoodSettings.NormalizarBaseUrl(_settings.BaseUrl);
            var merchantUuid = Uri.EscapeDataString(IfoodSettings.NormalizarMerchantUuid(_settings.MerchantUuid));

            return new[]
            {
                $"{baseUrl}/merchant/v1.0/merchants/{merchantUuid}"
            };
        }

        /// <summary>
        /// Builds the same events polling path and filters that the import uses, on the normalized
        /// base URL.
        /// </summary>
        private string[] ObterEndpointsPedidos()
        {
            var baseUrl = IfoodSettings.NormalizarBaseUrl(_settings.BaseUrl);
            return new[]
            {
                $"{baseUrl}/events/v1.0/events:polling?types=PLC,REC,CFM&groups=ORDER_STATUS,DELIVERY&categories=FOOD,GROCERY,FOOD_SELF_SERVICE"
            };
        }

        /// <summary>
        /// Sends an authenticated GET and returns the parsed body. It returns null when the caller
        /// should simply try another endpoint: 404, 405, an empty body or invalid JSON. A 401 or
        /// any other error status throws InvalidOperationException; except for 401, the message
        /// includes the response body.
        /// </summary>
        private async Task<JToken> RequisitarJsonAsync(string endpoint, string accessToken)
        {
            RegistrarLogIfood($"[POOLING] GET {endpoint}");
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                if ((int)response.StatusCode == 401)
                {
                    var msgErro = "401 Unauthorized ao consultar iFood (" + endpoint + "). O token Bearer está ausente, expirado ou inválido.";
                    RegistrarLogIfood("[POOLING] " + msgErro, "ERROR");
                    throw new InvalidOperationException(msgErro);
                }

                if ((int)response.StatusCode == 404 || (int)response.StatusCode == 405)
                {
                    RegistrarLogIfood("[POOLING] 404/405 em endpoint iFood: " + endpoint, "WARN");
                    return null;
                }

                var mensagem = $"Falha ao consultar o endpoint do iFood ({endpoint}): {(int)response.StatusCode} - {body}";
                RegistrarLogIfood("[POOLING] " + mensagem, "ERROR");
                throw new InvalidOperationException(mensagem);
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                RegistrarLogIfood("[POOLING] Resposta vazia em " + endpoint + ".", "WARN");
                return null;
            }

            try
            {
                var jToken = JToken.Parse(body);
                // Only the first 220 characters of the body are logged, which keeps each success
                // line short.
                RegistrarLogIfood("[POOLING] GET OK " + endpoint + " | dados=" + body.Substring(0, Math.Min(body.Length, 220)), "INFO");
                return jToken;
            }
            catch (Exception ex)
            {
                RegistrarLogIfood("[POOLING] JSON inválido em " + endpoint + ": " + ex.Message, "ERROR");
                return null;
            }
        }

        /// <summary>
        /// Appends one timestamped line to a per-day file in the logs folder, creating the folder
        /// when needed. Any failure, such as a locked file, is swallowed, so logging never
        /// interrupts polling or import.
        /// </summary>
        private static void RegistrarLogIfood(string mensagem, string nivel = "INFO")
        {
            try
            {
                var pasta = ApplicationConstants.GetCaminhoPastaLogs();
                Directory.CreateDirectory(pasta);
                // The file name carries the current date, so a new log file starts each day.
                var arquivo = Path.Combine(pasta, $"ifood-polling-{DateTime.Now:yyyy-MM-dd}.log");
                var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] {mensagem}";
                File.AppendAllText(arquivo, linha + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the events array in the accepted shapes: the root array, an events array, a data
        /// array, or data.events. Anything else yields an empty array, including an events key that
        /// holds a non-array and no usable data; the import treats that as no events.
        /// </summary>
        private static JArray ExtrairEventosDoToken(JToken token)
        {
            if (token is JArray arrayDireto) return arrayDireto;

            if (token is JObject obj)
            {
                if (obj.TryGetValue("events", out var events) && events is JArray eventsArray)
                    return eventsArray;

                if (obj.TryGetValue("data", out var data))
                {
                    if (data is JArray dataArray) return dataArray;
                    if (data is JObject dataObj && dataObj.TryGetValue("events", out var eventsData) && eventsData is JArray eventsDataArray)
                        return eventsDataArray;
                }
            }

            return new JArray();
        }

        /// <summary>
        /// Searches depth-first for a store status string. In each object, a string status wins,
        /// then status.value when status is an object, then a string merchantStatus, then the data
        /// property, then every other nested object or array in property order. For example,
        /// {"data":{"status":{"value":"OPEN"}}} returns OPEN, and an empty string means nothing was
        /// found.
        /// </summary>
        private static string ExtrairStatusJson(JToken token)
        {
            if (token == null) return string.Empty;

            // An array yields the status of its first element that has one.
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    var status = ExtrairStatusJson(item);
                    if (!string.IsNullOrWhiteSpace(status)) return status;
                }

                return string.Empty;
            }

            if (token is not JObject obj) return string.Empty;

            // A status that is neither a string nor an object, such as a number, is ignored and
            // the search continues.
            if (obj.TryGetValue("status", out var statusToken))
            {
                if (statusToken.Type == JTokenType.String) return statusToken.Value<string>() ?? string.Empty;
                if (statusToken.Type == JTokenType.Object) return statusToken["value"]?.ToString() ?? string.Empty;
            }

            if (obj.TryGetValue("merchantStatus", out var merchantStatus) && merchantStatus.Type == JTokenType.String)
                return merchantStatus.Value<string>() ?? string.Empty;

            if (obj.TryGetValue("data", out var data))
            {
                var status = ExtrairStatusJson(data);
                if (!string.IsNullOrWhiteSpace(status)) return status;
            }

            foreach (var prop in obj.Properties())
            {
                if (prop.Value is JContainer)
                {
                    var status = ExtrairStatusJson(prop.Value);
                    if (!string.IsNullOrWhiteSpace(status)) return status;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects raw order strings from a root array, an orders array, a data array or
        /// data.orders, checked in that order, turning each element into its text. Any other shape
        /// gives an empty list, which ConsultarPedidosAsync treats as no orders from that endpoint.
        /// </summary>
        private static List<string> ExtrairPedidosJson(JToken token)
        {
            var resultado = new List<string>();
            if (token == null) return resultado;

            if (token is JArray array)
            {
                foreach (var item in array)
                    resultado.Add(item?.ToString() ?? string.Empty);

                return resultado;
            }

            if (token is not JObject obj) return resultado;

            if (obj.TryGetValue("orders", out var orders) && orders is JArray ordersArray)
            {
                foreach (var item in ordersArray)
                    resultado.Add(item?.ToString() ?? string.Empty);

                return resultado;
            }

            if (obj.TryGetValue("data", out var data))
            {
                if (data is JArray dataArray)
                {
                    foreach (var item in dataArray)
                        resultado.Add(item?.ToString() ?? string.Empty);

                    return resultado;
                }

                if (data is JObject dataObj && dataObj.TryGetValue("orders", out var dataOrders) && dataOrders is JArray dataOrdersArray)
                {
                    foreach (var item in dataOrdersArray)
                        resultado.Add(item?.ToString() ?? string.Empty);

                    return resultado;
                }
            }

            return resultado;
        }
    }
}
