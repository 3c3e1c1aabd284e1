/*
 * Holds settings for a merchant API integration, bound from the "Ifood" configuration section and
 * then normalized. FromConfiguration binds the section onto a fresh instance, so keys missing from
 * configuration keep the initializer values, then canonicalizes the merchant UUID and base URL.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace PDV.Core.Infrastructure.Configuration
{
    public sealed class IfoodSettings
    {
        public bool Habilitado { get; set; } = true;
        public string BaseUrl { get; set; } = "https://merchant-api.ifood.com.br";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string MerchantUuid { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string GrantType { get; set; } = "client_credentials";
        public string AuthorizationCode { get; set; } = "";
        public string AuthorizationCodeVerifier { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset? AccessTokenExpiresAtUtc { get; set; }
        public string WebhookSecret { get; set; } = "";
        public string WebhookUrl { get; set; } = "";

        public static IfoodSettings FromConfiguration(IConfiguration configuration)
        {
            IConfigurationSection section = configuration.GetSection("Ifood");
            IfoodSettings settings = new IfoodSettings();
            section.Bind(settings);
            settings.MerchantUuid = NormalizarMerchantUuid(settings.MerchantUuid);
            settings.BaseUrl = NormalizarBaseUrl(settings.BaseUrl);
            return settings;
        }

        public static string NormalizarMerchantUuid(string? merchantUuid)
        {
            string valor = (merchantUuid ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            // Aceita o UUID com e sem hífens; fora disso preserva o valor original.
            if (Guid.TryParse(valor, out Guid uuid))
                return uuid.ToString().ToLowerInvariant();

            // Non-GUID input is returned trimmed but otherwise unchanged; a parsed GUID comes back
            // in lowercase hyphenated form, so 32 hex digits without hyphens gain the four
            // hyphens.
            return valor;
        }

        public static string NormalizarBaseUrl(string? baseUrl)
        {
            string valor = (baseUrl ?? string.Empty).Trim();
            // Blank input falls back to the same default as the property initializer.
            if (string.IsNullOrWhiteSpace(valor))
                return "https://merchant-api.ifood.com.br";

            string normalizado = valor.TrimEnd('/');
            // Only the first matching suffix is stripped, and the list puts longer paths first so
            // "/authentication/v1.0" is removed whole instead of leaving "/authentication".
            // Example: "host/authentication/v1.0/" trims to "host/authentication/v1.0", then to
            // "host".
            string[] sufixosDocumentacao =
            {
                "/authentication/v1.0",
                "/authentication",
                "/v1.0",
                "/v4",
                "/oauth"
            };

            foreach (string sufixo in sufixosDocumentacao)
            {
                if (normalizado.EndsWith(sufixo, StringComparison.OrdinalIgnoreCase))
                {
                    normalizado = normalizado.Substring(0, normalizado.Length - sufixo.Length);
                    break;
                }
            }

            // Trailing slashes left after stripping a suffix are removed again, so the result
            // never ends in '/'.
            return normalizado.TrimEnd('/');
        }
    }
}
