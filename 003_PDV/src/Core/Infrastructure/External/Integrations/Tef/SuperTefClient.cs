/*
 * Calls the SuperTEF REST API through one HttpClient to create a card payment and to look it up by
 * its unique id, deserializing the JSON with Newtonsoft into SuperTefPagamento. Every request goes
 * through SendRequestRawAsync, which logs the method, URL, payload and a truncated body and throws
 * on a non-success HTTP status. A body whose status property is the boolean false is also treated
 * as an error. CriarPagamentoAsync throws with the API's first error, while DetalharPagamentoAsync
 * returns a payment carrying only the requested id and status 0. The bearer token from the
 * constructor or the Token setter goes on each request.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    public class SuperTefClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        /// <summary>
        /// The token can be changed through Token, whose setter replaces the Authorization header
        /// for all later requests.
        /// </summary>
        private string _token;

        public string BaseUrl => _baseUrl;
        public string Token
        {
            get => _token;
            set
            {
                _token = value;
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
        }

        public SuperTefClient(string baseUrl, string token)
        {
            // Trailing slashes are removed and one is added to BaseAddress so relative resources
            // extend the path: base path /api/ plus pagamentos gives /api/pagamentos, whereas /api
            // without the slash would give /pagamentos. A null baseUrl uses the built-in address.
            _baseUrl = baseUrl?.TrimEnd('/') ?? "https://api.supertef.com.br/api";
            _token = token ?? "";
            // A reply slower than 120 seconds makes SendAsync throw instead of returning.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_baseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(120)
            };

            // With an empty token no Authorization header is sent until Token is assigned.
            if (!string.IsNullOrEmpty(_token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
        }

        /// <summary>
        /// There are two layers of error. SendRequestRawAsync throws on an HTTP failure, and then a
        /// body whose status is the boolean false throws with the API's first error. A missing
        /// status, or one that is not boolean, passes through, and a body that is not a JSON object
        /// makes JObject.Parse throw.
        /// </summary>
        private async Task<string> SendRequestWithErrorCheckAsync(string resource, HttpMethod method, object? payload = null)
        {
            var body = await SendRequestRawAsync(resource, method, payload);
            var json = JObject.Parse(body);
            var statusProp = json["status"];
            if (statusProp != null && statusProp.Type == JTokenType.Boolean && !(bool)statusProp)
            {
                var errResp = JsonConvert.DeserializeObject<SuperTefErrorResponse>(body);
                var msg = errResp?.GetErrorMessage() ?? "Erro na API SuperTEF";
                Logger.TefError($"SuperTEF API retornou status=false: {msg}");
                throw new InvalidOperationException(msg);
            }
            return body;
        }

        /// <summary>
        /// Deserializes straight into T, without the status check done by
        /// SendRequestWithErrorCheckAsync.
        /// </summary>
        private async Task<T> SendRequestAsync<T>(string resource, HttpMethod method, object? payload = null)
        {
            var content = await SendRequestRawAsync(resource, method, payload);
            return JsonConvert.DeserializeObject<T>(content)!;
        }

        private async Task<string> SendRequestRawAsync(string resource, HttpMethod method, object? payload = null)
        {
            // This URL is built only for the log line; the request passes the relative resource,
            // and HttpClient resolves it against BaseAddress.
            var fullUrl = new Uri(_httpClient.BaseAddress ?? new Uri(_baseUrl + "/"), resource).ToString();
            Logger.TefInfo($"SuperTEF Request: {method.Method} {fullUrl}");

            var request = new HttpRequestMessage(method, resource);
            if (payload != null)
            {
                var jsonPayload = JsonConvert.SerializeObject(payload);
                request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                // Payloads are logged up to 500 characters, and response bodies up to the default
                // 400.
                Logger.TefInfo($"SuperTEF Payload: {TruncarParaLog(jsonPayload, 500)}");
            }

            var sw = Stopwatch.StartNew();
            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            sw.Stop();

            Logger.TefInfo($"SuperTEF Response: Status={(int)response.StatusCode} {response.StatusCode} | Tempo={sw.ElapsedMilliseconds}ms | Body={TruncarParaLog(content)}");

            // The body is read and logged before this check, so the exception message carries the
            // server's error text.
            if (!response.IsSuccessStatusCode)
            {
                Logger.TefError($"SuperTEF API erro HTTP: {response.StatusCode} - {content}");
                throw new InvalidOperationException($"Erro na requisição SuperTEF: {response.StatusCode} - {content}");
            }

            return content;
        }

        /// <summary>
        /// For example, a 450-character string with maxLen 400 becomes its first 400 characters
        /// plus "...", and null or empty gives an empty string.
        /// </summary>
        private static string TruncarParaLog(string? s, int maxLen = 400)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > maxLen ? s.Substring(0, maxLen) + "..." : s;
        }

        public async Task<SuperTefPagamento> CriarPagamentoAsync(
            string clienteChave,
            object posId,
            string transactionType,
            int installmentCount,
            int installmentType,
            decimal amount,
            string orderId,
            string description,
            bool printReceipt = true)
        {
            // The anonymous property names become the JSON keys. A null orderId or description is
            // sent as an empty string, and posId is serialized as whatever type the caller passes.
            var payload = new
            {
                client_uid = clienteChave,
                pos_id = posId,
                transaction_type = transactionType,
                installment_count = installmentCount,
                installment_type = installmentType,
                amount = amount,
                order_id = orderId ?? "",
                description = description ?? "",
                print_receipt = printReceipt
            };

            var response = await SendRequestWithErrorCheckAsync("pagamentos", HttpMethod.Post, payload);
            return JsonConvert.DeserializeObject<SuperTefPagamento>(response)!;
        }

        public async Task<SuperTefPagamento?> DetalharPagamentoAsync(int paymentUniqueid)
        {
            // Repeats the status check itself, but a false status is logged as a warning and
            // answered instead of thrown; HTTP failures still throw from SendRequestRawAsync.
            var body = await SendRequestRawAsync($"pagamentos/by-uniqueid/{paymentUniqueid}", HttpMethod.Get);
            var json = JObject.Parse(body);
            var statusProp = json["status"];
            if (statusProp != null && statusProp.Type == JTokenType.Boolean && !(bool)statusProp)
            {
                var errResp = JsonConvert.DeserializeObject<SuperTefErrorResponse>(body);
                Logger.TefWarn($"SuperTEF DetalharPagamento status=false: {errResp?.GetErrorMessage() ?? "Pagamento não encontrado"}");
                // With PaymentStatus 0, both EstaPago and EstaCancelado are false.
                return new SuperTefPagamento { PaymentUniqueid = paymentUniqueid, PaymentStatus = 0 };
            }
            return JsonConvert.DeserializeObject<SuperTefPagamento>(body);
        }
    }

    public class SuperTefErrorResponse
    {
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("errors")]
        public JArray? Errors { get; set; }

        /// <summary>
        /// Takes the first entry of errors, and if that entry is itself an array, its first item:
        /// [["a","b"]] gives a and ["c"] gives c. When there are no errors, the unknown-error text
        /// is returned.
        /// </summary>
        public string GetErrorMessage()
        {
            if (Errors == null || Errors.Count == 0)
                return "Erro desconhecido na API SuperTEF";

            var first = Errors[0];
            if (first is JArray arr && arr.Count > 0 && arr[0] != null)
                return arr[0].ToString();
            return first?.ToString() ?? "Erro desconhecido";
        }
    }

    /// <summary>
    /// Maps the payment_order object, using the same key names as the order fields
    /// CriarPagamentoAsync sends.
    /// </summary>
    public class SuperTefPaymentOrder
    {
        [JsonProperty("pos_id")]
        public int PosId { get; set; }

        [JsonProperty("installment_type")]
        public int InstallmentType { get; set; }

        [JsonProperty("transaction_type")]
        public string? TransactionType { get; set; }

        [JsonProperty("installment_count")]
        public int InstallmentCount { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("order_id")]
        public string? OrderId { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }
    }

    public class SuperTefPaymentData
    {
        [JsonProperty("pos_id")]
        public int PosId { get; set; }

        [JsonProperty("id_payment")]
        public string? IdPayment { get; set; }

        [JsonProperty("cardholder_name")]
        public string? CardholderName { get; set; }

        [JsonProperty("brand")]
        public string? Brand { get; set; }

        [JsonProperty("nsu")]
        public string? NSU { get; set; }

        [JsonProperty("authorization_code")]
        public string? AuthorizationCode { get; set; }

        [JsonProperty("authorization_date_time")]
        public string? AuthorizationDateTime { get; set; }

        [JsonProperty("acquirer_banco")]
        public string? AcquirerBanco { get; set; }

        [JsonProperty("acquirer_cnpj")]
        public string? AcquirerCNPJ { get; set; }
    }

    public class SuperTefPagamento
    {
        [JsonProperty("payment_uniqueid")]
        public int PaymentUniqueid { get; set; }

        [JsonProperty("created_at")]
        public string? CreatedAt { get; set; }

        [JsonProperty("payment_status")]
        public int PaymentStatus { get; set; }

        [JsonProperty("payment_message")]
        public string? PaymentMessage { get; set; }

        [JsonProperty("payment_order")]
        public SuperTefPaymentOrder? PaymentOrder { get; set; }

        [JsonProperty("payment_data")]
        public SuperTefPaymentData? PaymentData { get; set; }

        /// <summary>
        /// Only status 4 counts as paid and only 5 as cancelled; any other value leaves both false.
        /// </summary>
        public bool EstaPago => PaymentStatus == 4;

        public bool EstaCancelado => PaymentStatus == 5;
    }
}
