/*
 * Handles OAuth against the iFood merchant API. It gets and refreshes access tokens, requests the
 * user code that starts authorization in the iFood portal, and builds Bearer-authenticated
 * requests. ObterTokenAsync serves the stored token while it has more than five minutes left;
 * otherwise it calls SolicitarNovoTokenAsync, which picks a grant type from the stored settings.
 * Each network method posts a form to candidate endpoint paths under BaseUrl in turn.
 * SolicitarNovoTokenAsync and SolicitarUserCodeAsync record any failure at one URL and move to the
 * next, throwing a combined error only after all of them fail. RenovarTokenAsync moves on only
 * after a 404, 405 or HttpRequestException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Infrastructure.Configuration;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Gets, renews and stores iFood OAuth tokens. Each new token and user code is written back to
    /// appsettings.json, while _settings keeps the values read at construction, apart from the
    /// new access token with its expiry, the refresh token and the spent authorization code.
    /// </summary>
    public sealed class IfoodAuthService
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Either the caller's client or one created here; every request in the class goes through
        /// it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IfoodSettings _settings;

        public IfoodAuthService(IConfiguration configuration, HttpClient? httpClient = null)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _settings = IfoodSettings.FromConfiguration(configuration);
            // A blank BaseUrl falls back to the fixed host, so the candidate URL lists below are
            // built on that host instead of coming back empty.
            if (string.IsNullOrWhiteSpace(_settings.BaseUrl))
                _settings.BaseUrl = "https://merchant-api.ifood.com.br";
            _httpClient = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Checked first by ObterTokenAsync, SolicitarNovoTokenAsync and SolicitarUserCodeAsync.
        /// RenovarTokenAsync reaches it only through its fallback to ObterTokenAsync.
        /// </summary>
        public bool EstaConfigurado =>
            _settings.Habilitado &&
            !string.IsNullOrWhiteSpace(_settings.BaseUrl) &&
            !string.IsNullOrWhiteSpace(_settings.ClientId) &&
            !string.IsNullOrWhiteSpace(_settings.ClientSecret);

        public async Task<IfoodTokenResponse> ObterTokenAsync()
        {
            if (!EstaConfigurado)
                throw new InvalidOperationException("A configuração do iFood não está completa. Verifique Ifood:ClientId, Ifood:ClientSecret e Ifood:BaseUrl.");

            // The stored token is reused only with more than five minutes of margin. For example,
            // with expiry at 12:10 UTC, a call at 12:04 has six minutes left and reuses it, while
            // a call at 12:06 has four minutes left and requests a new token.
            if (!string.IsNullOrWhiteSpace(_settings.AccessToken) &&
                _settings.AccessTokenExpiresAtUtc.HasValue &&
                _settings.AccessTokenExpiresAtUtc.Value > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                // The object is built from the stored settings, so ExpiresInSeconds keeps its
                // default and only ExpiresAtUtc carries the expiry.
                return new IfoodTokenResponse
                {
                    AccessToken = _settings.AccessToken,
                    RefreshToken = _settings.RefreshToken,
                    ExpiresAtUtc = _settings.AccessTokenExpiresAtUtc.Value
                };
            }

            return await SolicitarNovoTokenAsync();
        }

        public async Task<IfoodTokenResponse> SolicitarNovoTokenAsync()
        {
            if (!EstaConfigurado)
                throw new InvalidOperationException("Configuração do iFood incompleta para autenticação.");

            // Null values become empty and all three are trimmed, so the blank and equality checks
            // below compare clean strings.
            var authorizationCode = (_settings.AuthorizationCode ?? string.Empty).Trim();
            var userCode = (_settings.UserCode ?? string.Empty).Trim();
            var authorizationCodeVerifier = (_settings.AuthorizationCodeVerifier ?? string.Empty).Trim();
            // The grant type is resolved in steps: the configured value is taken, unknown values
            // become client_credentials, a stored refresh token then forces refresh_token, and a
            // non-empty authorization code overrides everything. For example, GrantType
            // "client_credentials" with both a refresh token and an authorization code stored ends
            // as authorization_code.
            var grantType = string.IsNullOrWhiteSpace(_settings.GrantType)
                ? "client_credentials"
                : _settings.GrantType.Trim();

            if (!string.Equals(grantType, "client_credentials", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(grantType, "authorization_code", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(grantType, "refresh_token", StringComparison.OrdinalIgnoreCase))
            {
                grantType = "client_credentials";
            }

            if (!string.IsNullOrWhiteSpace(_settings.RefreshToken) && !string.Equals(grantType, "refresh_token", StringComparison.OrdinalIgnoreCase))
            {
                grantType = "refresh_token";
            }

            if (!string.IsNullOrWhiteSpace(authorizationCode) && !string.Equals(grantType, "authorization_code", StringComparison.OrdinalIgnoreCase))
                grantType = "authorization_code";

            // Rejects, before any request is sent, a user code pasted into the authorization code
            // field. The comparison ignores case and only applies when a user code is stored.
            if (!string.IsNullOrWhiteSpace(userCode) && string.Equals(authorizationCode, userCode, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "O valor em AuthorizationCode é igual ao UserCode gerado pelo iFood. " +
                    "Esse valor não pode ser trocado diretamente por token. " +
                    "Primeiro gere o user-code, finalize a autorização no portal do iFood e depois cole o código final de autorização no campo AuthorizationCode.");
            }

            // The verifier is required only while a user code is on record. With no stored user
            // code, an authorization code is sent without a verifier.
            if (!string.IsNullOrWhiteSpace(authorizationCode) &&
                string.IsNullOrWhiteSpace(authorizationCodeVerifier) &&
                !string.IsNullOrWhiteSpace(userCode))
            {
                throw new InvalidOperationException(
                    "Falta o authorizationCodeVerifier do fluxo OAuth do iFood. " +
                    "Gere um novo user-code, finalize a autorização no portal e tente novamente. " +
                    "O verifier é retornado no passo de /authentication/v1.0/oauth/userCode e deve ser usado junto com o AuthorizationCode final em /authentication/v1.0/oauth/token.");
            }

            // One attempt per candidate URL; the form body is the same for each, and only the URL
            // differs.
            var tentativas = new List<(string url, Dictionary<string, string> body)>();
            // With a blank BaseUrl the list is empty, so no request is made and the final
            // exception carries no per-URL errors.
            var urlsPossiveis = ObterUrlsPossiveisTokenOAuth();
            foreach (var url in urlsPossiveis)
            {
                var body = new Dictionary<string, string>();

                if (string.Equals(grantType, "authorization_code", StringComparison.OrdinalIgnoreCase))
                {
                    body["grantType"] = "authorization_code";
                    body["clientId"] = _settings.ClientId;
                    body["clientSecret"] = _settings.ClientSecret;
                    body["authorizationCode"] = authorizationCode;
                    // The verifier is added only when present; a blank one is left out of the
                    // body.
                    if (!string.IsNullOrWhiteSpace(authorizationCodeVerifier))
                        body["authorizationCodeVerifier"] = authorizationCodeVerifier;
                }
                else if (string.Equals(grantType, "refresh_token", StringComparison.OrdinalIgnoreCase))
                {
                    body["grantType"] = "refresh_token";
                    body["clientId"] = _settings.ClientId;
                    body["clientSecret"] = _settings.ClientSecret;
                    body["refreshToken"] = _settings.RefreshToken;
                }
                else
                {
                    body["grantType"] = "client_credentials";
                    body["clientId"] = _settings.ClientId;
                    body["clientSecret"] = _settings.ClientSecret;
                }

                tentativas.Add((url, body));
            }

            var erros = new List<string>();

            foreach (var tentativa in tentativas)
            {
                try
                {
                    // Blank values are dropped from the form rather than sent as empty fields.
                    var form = tentativa.body
                        .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    using var content = new FormUrlEncodedContent(form);
                    using var request = new HttpRequestMessage(HttpMethod.Post, tentativa.url);
                    request.Content = content;
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await _httpClient.SendAsync(request);
                    var conteudo = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // A null or token-less response throws here, but the catch below records
                        // that error and the loop goes on to the next URL. The message includes
                        // the payload with its secrets masked.
                        var token = JsonConvert.DeserializeObject<IfoodTokenResponse>(conteudo)
                                    ?? throw new InvalidOperationException("Resposta de token inválida do iFood.\n\nRetorno bruto:\n" + conteudo + "\n\nPayload enviado:\n" + SerializarPayloadSeguro(tentativa.body, Formatting.Indented));
                        if (string.IsNullOrWhiteSpace(token.AccessToken))
                            throw new InvalidOperationException("AccessToken retornado vazio pelo iFood.\n\nRetorno bruto:\n" + conteudo + "\n\nPayload enviado:\n" + SerializarPayloadSeguro(tentativa.body, Formatting.Indented));
                        // The expiry is computed from the moment of the response. For example,
                        // ExpiresInSeconds 21600 gives six hours from now, and zero or a negative
                        // value falls back to one hour.
                        token.ExpiresAtUtc = token.ExpiresInSeconds > 0
                            ? DateTimeOffset.UtcNow.AddSeconds(token.ExpiresInSeconds)
                            : DateTimeOffset.UtcNow.AddHours(1);

                        // The token is saved to appsettings.json before the in-memory settings are
                        // updated. A failed save is only logged, so the token is still cached and
                        // returned.
                        SalvarTokenNoAppSettings(token);
                        _settings.AccessToken = token.AccessToken;
                        _settings.AccessTokenExpiresAtUtc = token.ExpiresAtUtc;
                        // Clearing the spent authorization code stops the next new-token request
                        // from choosing authorization_code again. With a refresh token held, that
                        // request uses refresh_token; without one, it returns to the configured
                        // grant type.
                        _settings.AuthorizationCode = string.Empty;
                        if (!string.IsNullOrWhiteSpace(token.RefreshToken))
                            _settings.RefreshToken = token.RefreshToken;
                        return token;
                    }

                    // A 404 or 405 is taken to mean the path does not exist; it is recorded and
                    // the next candidate URL is tried.
                    if ((int)response.StatusCode == 404 || (int)response.StatusCode == 405)
                    {
                        erros.Add($"{tentativa.url} -> {response.StatusCode}: {conteudo}");
                        continue;
                    }

                    // This throw is caught by the general catch below, so any other error status
                    // is also recorded and the next URL is tried.
                    throw new InvalidOperationException($"Falha ao autenticar no iFood.\nStatus HTTP: {response.StatusCode}\n\nPayload enviado:\n{SerializarPayloadSeguro(tentativa.body, Formatting.Indented)}\n\nRetorno bruto:\n{conteudo}");
                }
                catch (HttpRequestException ex)
                {
                    // The logged body goes through SerializarPayloadSeguro, so the secret fields
                    // appear as "***".
                    Logger.Error($"IfoodAuthService.SolicitarNovoTokenAsync: falha na tentativa OAuth | url={tentativa.url} | body={SerializarPayloadSeguro(tentativa.body)} | detalhe={ex.Message}", nameof(IfoodAuthService));
                    erros.Add($"{tentativa.url} -> {ex.Message}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"IfoodAuthService.SolicitarNovoTokenAsync: exceção inesperada | url={tentativa.url} | body={SerializarPayloadSeguro(tentativa.body)} | detalhe={ex.Message}", nameof(IfoodAuthService));
                    erros.Add($"{tentativa.url} -> {ex.Message}");
                }
            }

            // Reached only when every candidate failed or there were none. At most the first three
            // recorded errors are appended, joined by " | ".
            throw new InvalidOperationException(
                "Falha ao autenticar no iFood. " +
                "O fluxo oficial usa /authentication/v1.0/oauth/userCode para gerar o user-code e, em seguida, /authentication/v1.0/oauth/token com o AuthorizationCode final e o authorizationCodeVerifier retornado no userCode. " +
                "Use o AuthorizationCode final do portal do iFood, não o UserCode gerado inicialmente. " +
                (erros.Count > 0 ? string.Join(" | ", erros.Take(3)) : string.Empty));
        }

        /// <summary>
        /// Posts only clientId. On success it writes the user code, the verifier and the
        /// verification URL to appsettings.json and clears AuthorizationCode there; the in-memory
        /// settings are left unchanged.
        /// </summary>
        public async Task<IfoodUserCodeResponse> SolicitarUserCodeAsync()
        {
            if (!EstaConfigurado)
                throw new InvalidOperationException("A configuração do iFood não está completa. Verifique ClientId, ClientSecret e BaseUrl.");

            var urlsPossiveisUserCode = ObterUrlsPossiveisUserCodeOAuth();
            var erros = new List<string>();

            foreach (var url in urlsPossiveisUserCode.Distinct())
            {
                try
                {
                    var body = new Dictionary<string, string>
                    {
                        ["clientId"] = _settings.ClientId
                    };

                    using var content = new FormUrlEncodedContent(body);
                    // Sent with PostAsync and no Accept header, unlike the token requests.
                    var response = await _httpClient.PostAsync(url, content);
                    var conteudo = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var resposta = JsonConvert.DeserializeObject<IfoodUserCodeResponse>(conteudo)
                                       ?? throw new InvalidOperationException("Resposta de user code inválida do iFood.\n\nRetorno bruto:\n" + conteudo + "\n\nPayload enviado:\n" + JsonConvert.SerializeObject(new { clientId = _settings.ClientId }, Formatting.Indented));
                        if (string.IsNullOrWhiteSpace(resposta.UserCode))
                            throw new InvalidOperationException("UserCode retornado vazio pelo iFood.\n\nRetorno bruto:\n" + conteudo + "\n\nPayload enviado:\n" + JsonConvert.SerializeObject(new { clientId = _settings.ClientId }, Formatting.Indented));
                        // A missing verifier is only logged and saved as empty. Once these saved
                        // values are read back into IfoodSettings with the user code present, a
                        // later authorization code is rejected by the verifier check in
                        // SolicitarNovoTokenAsync.
                        if (string.IsNullOrWhiteSpace(resposta.CodeVerifier))
                        {
                            Logger.Warning("IfoodAuthService.SolicitarUserCodeAsync: retorno sem codeVerifier. Resposta bruta=" + conteudo, nameof(IfoodAuthService));
                        }

                        SalvarCodigoUsuarioNoAppSettings(resposta.UserCode, resposta.CodeVerifier, resposta.VerificationUriComplete);
                        return resposta;
                    }

                    if ((int)response.StatusCode == 404 || (int)response.StatusCode == 405)
                    {
                        erros.Add($"{url} -> {response.StatusCode}: {conteudo}");
                        continue;
                    }

                    // Caught by the general catch below like every other failure here, so it only
                    // moves the loop to the next URL.
                    throw new InvalidOperationException($"Falha ao solicitar user code do iFood.\nStatus HTTP: {response.StatusCode}\n\nPayload enviado:\n{JsonConvert.SerializeObject(new { clientId = _settings.ClientId }, Formatting.Indented)}\n\nRetorno bruto:\n{conteudo}");
                }
                catch (HttpRequestException ex)
                {
                    Logger.Error($"IfoodAuthService.SolicitarUserCodeAsync: falha no userCode | url={url} | client_id={_settings.ClientId} | detalhe={ex.Message}", nameof(IfoodAuthService));
                    erros.Add($"{url} -> {ex.Message}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"IfoodAuthService.SolicitarUserCodeAsync: exceção inesperada | url={url} | client_id={_settings.ClientId} | detalhe={ex.Message}", nameof(IfoodAuthService));
                    erros.Add($"{url} -> {ex.Message}");
                }
            }

            throw new InvalidOperationException(
                "Falha ao solicitar o user-code do iFood. " +
                "Verifique a URL base do OAuth e a configuração do cliente. " +
                (erros.Count > 0 ? string.Join(" | ", erros.Take(3)) : string.Empty));
        }

        /// <summary>
        /// Without a refresh token this defers to ObterTokenAsync, which may return the stored
        /// token. Otherwise it always sends a refresh_token grant and does not call EstaConfigurado
        /// itself. The new token is saved to appsettings.json but not copied into the in-memory
        /// settings.
        /// </summary>
        public async Task<IfoodTokenResponse> RenovarTokenAsync()
        {
            if (string.IsNullOrWhiteSpace(_settings.RefreshToken))
            {
                return await ObterTokenAsync();
            }

            var erros = new List<string>();
            var urlsPossiveis = ObterUrlsPossiveisTokenOAuth();
            foreach (var tokenUrl in urlsPossiveis)
            {
                try
                {
                    var body = new Dictionary<string, string>
                    {
                        ["grantType"] = "refresh_token",
                        ["clientId"] = _settings.ClientId,
                        ["clientSecret"] = _settings.ClientSecret,
                        ["refreshToken"] = _settings.RefreshToken
                    };

                    // Blank values are filtered out, the same as in SolicitarNovoTokenAsync.
                    var form = body
                        .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    using var content = new FormUrlEncodedContent(form);
                    using var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
                    {
                        Content = content
                    };
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await _httpClient.SendAsync(request);
                    var conteudo = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Only HttpRequestException is caught in this loop. A null response, a
                        // JSON parse error or the error-status throw below therefore leaves the
                        // method at once instead of trying the next URL. No empty-AccessToken
                        // check is made here.
                        var token = JsonConvert.DeserializeObject<IfoodTokenResponse>(conteudo)
                                    ?? throw new InvalidOperationException("Resposta de refresh token inválida do iFood.");
                        token.ExpiresAtUtc = token.ExpiresInSeconds > 0
                            ? DateTimeOffset.UtcNow.AddSeconds(token.ExpiresInSeconds)
                            : DateTimeOffset.UtcNow.AddHours(1);

                        // If the response carries no refresh token, SalvarTokenNoAppSettings keeps
                        // the current one in the file.
                        SalvarTokenNoAppSettings(token);
                        return token;
                    }

                    // Only 404 and 405 move on to the next URL here.
                    if ((int)response.StatusCode == 404 || (int)response.StatusCode == 405)
                    {
                        erros.Add($"{tokenUrl} -> {response.StatusCode}: {conteudo}");
                        continue;
                    }

                    // Ends the whole method, since this loop does not catch
                    // InvalidOperationException.
                    throw new InvalidOperationException($"Falha ao renovar token iFood: {response.StatusCode} - {conteudo}");
                }
                catch (HttpRequestException ex)
                {
                    // The network failure is recorded without logging, and the loop continues.
                    erros.Add($"{tokenUrl} -> {ex.Message}");
                }
            }

            // At most three of the recorded URL errors are appended to the message.
            throw new InvalidOperationException(
                "Falha ao renovar o token do iFood. " +
                "Verifique a URL do OAuth e os tokens ativos. " +
                (erros.Count > 0 ? string.Join(" | ", erros.Take(3)) : string.Empty));
        }

        /// <summary>
        /// Masks the four secret keys as "***" when they have a value; empty values stay empty, and
        /// clientId is shown as is. For example, {clientId:"x", clientSecret:"s"} serializes as
        /// {"clientId":"x","clientSecret":"***"}.
        /// </summary>
        private static string SerializarPayloadSeguro(Dictionary<string, string> body, Formatting formatting = Formatting.None)
        {
            var segredos = new[] { "clientSecret", "refreshToken", "authorizationCode", "authorizationCodeVerifier" };
            var seguro = body.ToDictionary(
                kvp => kvp.Key,
                kvp => segredos.Contains(kvp.Key) && !string.IsNullOrEmpty(kvp.Value) ? "***" : kvp.Value);
            return JsonConvert.SerializeObject(seguro, formatting);
        }

        /// <summary>
        /// Trimming the trailing slash makes "host/" and "host" give the same four paths, and the
        /// case-insensitive set drops duplicates.
        /// </summary>
        private List<string> ObterUrlsPossiveisTokenOAuth()
        {
            var baseUrl = (_settings.BaseUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return new List<string>();

            var baseNormalizada = baseUrl.TrimEnd('/');

            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                $"{baseNormalizada}/oauth/token",
                $"{baseNormalizada}/v4/oauth/token",
                $"{baseNormalizada}/authentication/v1/oauth/token",
                $"{baseNormalizada}/authentication/v1.0/oauth/token"
            }.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        }

        /// <summary>
        /// Builds both the userCode and user-code spellings under each of four path prefixes,
        /// giving eight candidates.
        /// </summary>
        private List<string> ObterUrlsPossiveisUserCodeOAuth()
        {
            var baseUrl = (_settings.BaseUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return new List<string>();

            var baseNormalizada = baseUrl.TrimEnd('/');

            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                $"{baseNormalizada}/oauth/userCode",
                $"{baseNormalizada}/oauth/user-code",
                $"{baseNormalizada}/v4/oauth/userCode",
                $"{baseNormalizada}/v4/oauth/user-code",
                $"{baseNormalizada}/authentication/v1/oauth/userCode",
                $"{baseNormalizada}/authentication/v1/oauth/user-code",
                $"{baseNormalizada}/authentication/v1.0/oauth/userCode",
                $"{baseNormalizada}/authentication/v1.0/oauth/user-code"
            }.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        }

        /// <summary>
        /// Uses the in-memory access token without checking its expiry. A token from
        /// SolicitarNovoTokenAsync shows up here because that method updates _settings; one from
        /// RenovarTokenAsync does not.
        /// </summary>
        public HttpRequestMessage CriarRequestAutenticado(string method, string relativeUrl)
        {
            var token = !string.IsNullOrWhiteSpace(_settings.AccessToken)
                ? _settings.AccessToken
                : throw new InvalidOperationException("Token de acesso do iFood não configurado.");

            // Resolved with standard Uri rules. A BaseUrl path without a trailing slash loses its
            // last segment, so a base ending in /api combined with "orders" resolves to /orders,
            // and a relativeUrl starting with "/" replaces the whole base path.
            var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(_settings.BaseUrl), relativeUrl))
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", token)
                }
            };

            return request;
        }

        /// <summary>
        /// Rewrites only the Ifood section of the loaded appsettings.json, creating the section if
        /// it is missing. Any failure is logged as a warning and swallowed, so token requests still
        /// succeed when the file cannot be written.
        /// </summary>
        private void SalvarTokenNoAppSettings(IfoodTokenResponse token)
        {
            try
            {
                var appSettings = AppSettingsManager.Carregar();
                if (appSettings["Ifood"] == null)
                    appSettings["Ifood"] = new JObject();

                appSettings["Ifood"]!["AccessToken"] = token.AccessToken;
                // Keeps the current refresh token in the file when the response does not send a
                // new one.
                appSettings["Ifood"]!["RefreshToken"] = token.RefreshToken ?? _settings.RefreshToken;
                // The round-trip "O" format keeps the offset, so the expiry can be parsed back
                // exactly.
                appSettings["Ifood"]!["AccessTokenExpiresAtUtc"] = token.ExpiresAtUtc.ToString("O");
                // The single-use authorization code, and the user code it answered, are spent once
                // a token is obtained.
                appSettings["Ifood"]!["AuthorizationCode"] = string.Empty;
                appSettings["Ifood"]!["UserCode"] = string.Empty;

                AppSettingsManager.Salvar(appSettings);
            }
            catch (Exception ex)
            {
                Logger.Warning($"IfoodAuthService: não foi possível salvar token em appsettings.json: {ex.Message}", nameof(IfoodAuthService));
            }
        }

        /// <summary>
        /// Null or blank verifier and URL values are stored as empty strings. AuthorizationCode is
        /// cleared so that an older code is not paired with the new user code and verifier.
        /// </summary>
        private void SalvarCodigoUsuarioNoAppSettings(string userCode, string? codeVerifier = null, string? verificationUrlComplete = null)
        {
            try
            {
                var appSettings = AppSettingsManager.Carregar();
                if (appSettings["Ifood"] == null)
                    appSettings["Ifood"] = new JObject();

                appSettings["Ifood"]!["UserCode"] = userCode;
                appSettings["Ifood"]!["AuthorizationCode"] = string.Empty;
                appSettings["Ifood"]!["AuthorizationCodeVerifier"] = string.IsNullOrWhiteSpace(codeVerifier) ? string.Empty : codeVerifier;
                appSettings["Ifood"]!["VerificationUrlComplete"] = string.IsNullOrWhiteSpace(verificationUrlComplete) ? string.Empty : verificationUrlComplete;

                AppSettingsManager.Salvar(appSettings);
            }
            catch (Exception ex)
            {
                Logger.Warning($"IfoodAuthService: não foi possível salvar userCode em appsettings.json: {ex.Message}", nameof(IfoodAuthService));
            }
        }
    }
}
