/*
 * Maps the API environment choice in the settings JSON to a base URL and keeps the API section of
 * that JSON consistent. There are three preset ids. Local and Producao always resolve to fixed
 * URLs and ignore any stored BaseUrl. Personalizado uses the stored URL after trimming and falls
 * back to the production URL. ResolverBaseUrlApi and ObterBaseUrlEfetiva read through
 * NormalizarAmbienteId. AplicarAmbienteNoConfig and SincronizarSecaoApi only edit the JObject in
 * memory, so the caller must save it. The token helpers keep the fixed plan token in AdminToken,
 * and only for the admin host, never in the sync Token.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace PDV.Core.Infrastructure.Configuration;

/// <summary>
/// Presets de ambiente PDV e helpers para API:Ambiente / API:BaseUrl (appsettings.json).
/// </summary>
public static class ApiEnvironmentSettings
{
    /// <summary>
    /// Preset ids written to API:Ambiente; NormalizarAmbienteId always reduces any input to one of
    /// these three.
    /// </summary>
    public const string Producao = "Producao";
    public const string Local = "Local";
    public const string Personalizado = "Personalizado";

    /// <summary>URL administrativa VPS 6372 (sincronia / planos).</summary>
    public const string Vps6372Host = "sync-admin.example";

    /// <summary>Token fixo: só super-admin; nunca na operação de sync da API Next.</summary>
    public const string Vps6372AdminTokenPlano = "<ADMIN_PLAN_TOKEN>";

    /// <summary>
    /// One selectable preset: Id matches a preset constant, and Url is empty for Personalizado
    /// because that URL comes from the user.
    /// </summary>
    public sealed class Opcao
    {
        public string Id { get; init; } = string.Empty;
        public string Titulo { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
        public string Descricao { get; init; } = string.Empty;
    }

    /// <summary>
    /// Builds a new array on each call, in the order production, local, custom.
    /// </summary>
    public static IReadOnlyList<Opcao> ListarOpcoes() => new[]
    {
        new Opcao
        {
            Id = Producao,
            Titulo = "Produção — Pleno Cloud",
            Url = "https://producao.pdv-cloud.example",
            Descricao = "Ambiente oficial em nuvem (clientes reais)."
        },
        new Opcao
        {
            Id = Local,
            Titulo = "Local — Desenvolvimento",
            Url = "https://web.test",
            Descricao = "Servidor local Laragon/XAMPP (web.test)."
        },
        new Opcao
        {
            Id = Personalizado,
            Titulo = "Personalizado",
            Url = string.Empty,
            Descricao = "Informe manualmente a Base URL abaixo."
        }
    };

    /// <summary>Base URL efetiva: PDV.config (fixo) ou appsettings.</summary>
    public static string ResolverBaseUrlApi(IConfiguration? configuration)
    {
        // A non-blank URL from OemConfig wins over anything in configuration and is returned
        // trimmed, without a trailing slash.
        var oemUrl = OemConfig.ObterBaseUrl();
        if (!string.IsNullOrWhiteSpace(oemUrl))
            return NormalizarUrl(oemUrl)!;

        // With no configuration at all the production URL is used rather than failing.
        if (configuration is null)
            return "https://producao.pdv-cloud.example";

        return ObterBaseUrlEfetiva(
            configuration["API:Ambiente"],
            configuration["API:BaseUrl"]);
    }

    /// <summary>Resolve URL final a partir do appsettings completo.</summary>
    public static string ObterBaseUrlEfetiva(JObject? config)
    {
        // A null config, or one without an API section (both keys become null), ends up as the
        // production preset URL.
        if (config is null)
            return "https://producao.pdv-cloud.example";

        var ambiente = config["API"]?["Ambiente"]?.ToString();
        var url = config["API"]?["BaseUrl"]?.ToString();
        return ObterBaseUrlEfetiva(ambiente, url);
    }

    /// <summary>
    /// Preset Local/Produção ignora <paramref name="baseUrlInformada"/> (evita localhost:8080 no banco).
    /// </summary>
    public static string ObterBaseUrlEfetiva(string? ambiente, string? baseUrlInformada)
    {
        // An unknown, blank or accented spelling of the environment becomes one of the three ids
        // before the choice below.
        var id = NormalizarAmbienteId(ambiente);

        // Only the custom preset looks at the given URL; a blank one falls back to production, so
        // the result is never empty.
        if (id == Personalizado)
            return NormalizarUrl(baseUrlInformada) ?? "https://producao.pdv-cloud.example";

        // Example: ("Local", a localhost URL) returns the fixed Local URL, discarding the stored
        // address.
        return UrlDoAmbiente(id);
    }

    /// <summary>URL fixa do preset (Personalizado usa a URL de produção).</summary>
    public static string UrlDoAmbiente(string ambienteId) =>
        ambienteId switch
        {
            Local => "https://web.test",
            Personalizado => "https://producao.pdv-cloud.example",
            _ => "https://producao.pdv-cloud.example"
        };

    /// <summary>Infere ambiente a partir de uma BaseUrl (migração de configs antigas).</summary>
    public static string InferirAmbienteId(string? baseUrl)
    {
        // Blank input yields Producao. Otherwise the case-insensitive substring checks run local
        // first, then production, and anything else counts as custom.
        var url = NormalizarUrl(baseUrl);
        if (string.IsNullOrEmpty(url))
            return Producao;

        if (url.Contains("web.test", StringComparison.OrdinalIgnoreCase))
            return Local;

        if (url.Contains("producao.pdv-cloud.example", StringComparison.OrdinalIgnoreCase))
            return Producao;

        return Personalizado;
    }

    /// <summary>
    /// Example: " local " and "LOCAL" both return Local. "Produção" (accented) returns Producao.
    /// Any unrecognized text also returns Producao.
    /// </summary>
    public static string NormalizarAmbienteId(string? ambiente)
    {
        if (string.IsNullOrWhiteSpace(ambiente))
            return Producao;

        return ambiente.Trim() switch
        {
            var a when a.Equals(Local, StringComparison.OrdinalIgnoreCase) => Local,
            var a when a.Equals(Personalizado, StringComparison.OrdinalIgnoreCase) => Personalizado,
            var a when a.Equals(Producao, StringComparison.OrdinalIgnoreCase) => Producao,
            var a when a.Equals("Produção", StringComparison.OrdinalIgnoreCase) => Producao,
            _ => Producao
        };
    }

    public static string? NormalizarUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // TrimEnd removes every trailing slash, so a value ending in "//" loses both; blank input
        // gives null, not an empty string.
        return url.Trim().TrimEnd('/');
    }

    /// <summary>Grava API:Ambiente e BaseUrl no JSON (sem criptografar).</summary>
    public static void AplicarAmbienteNoConfig(JObject config, string ambienteId, string? baseUrlPersonalizada = null)
    {
        // Creates the API section when missing so the indexer writes below cannot hit null.
        if (config["API"] == null)
            config["API"] = new JObject();

        var id = NormalizarAmbienteId(ambienteId);
        config["API"]!["Ambiente"] = id;

        // For the custom preset the given URL is stored trimmed, or production when blank; other
        // presets overwrite BaseUrl with their fixed URL.
        var url = id == Personalizado
            ? (NormalizarUrl(baseUrlPersonalizada) ?? "https://producao.pdv-cloud.example")
            : UrlDoAmbiente(id)!;

        config["API"]!["BaseUrl"] = url;
    }

    public static bool EhUrlVps6372(string? url)
    {
        // Matches the admin host anywhere in the URL, ignoring case; null or blank is never a
        // match.
        var normalizada = NormalizarUrl(url);
        return !string.IsNullOrEmpty(normalizada) &&
               normalizada.Contains(Vps6372Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Header AdminToken só para host 6372 — nunca para smart/web.test.</summary>
    public static string? ResolverAdminTokenPlanoPorUrl(string? baseUrl) =>
        EhUrlVps6372(baseUrl) ? Vps6372AdminTokenPlano : null;

    /// <summary>Header Authorization:ApiToken de sync (diferente do token plano).</summary>
    public static string ResolverTokenSyncPorUrl(string? baseUrl, string? tokenAppsettings)
    {
        // Null or whitespace gives an empty string. The plan token is also rejected, using an
        // exact ordinal match after trimming.
        var informado = tokenAppsettings?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(informado))
            return string.Empty;

        if (string.Equals(informado, Vps6372AdminTokenPlano, StringComparison.Ordinal))
            return string.Empty;

        return informado;
    }

    /// <summary>
    /// Compares after trimming and with case sensitivity; a null token is never a match.
    /// </summary>
    public static bool EhTokenPlanoSuperAdmin(string? token) =>
        string.Equals(token?.Trim(), Vps6372AdminTokenPlano, StringComparison.Ordinal);

    /// <summary>Seção API — única fonte: DB_CONNECTION_INFO + appsettings (JSON).</summary>
    public static void SincronizarSecaoApi(JObject config, string ambienteId, string? baseUrlPersonalizada, string? tokenSync, string? codigoOperador = null)
    {
        if (config["API"] == null)
            config["API"] = new JObject();

        // The environment must be applied first, because the effective URL read a few lines later
        // comes from the values written here.
        AplicarAmbienteNoConfig(config, ambienteId, baseUrlPersonalizada);

        var api = (JObject)config["API"]!;

        // CodigoOperador is only overwritten when a non-blank code is given, so an existing value
        // survives a call without one.
        if (!string.IsNullOrWhiteSpace(codigoOperador))
            api["CodigoOperador"] = codigoOperador.Trim();

        var baseEfetiva = ObterBaseUrlEfetiva(config);
        var planoPorUrl = ResolverAdminTokenPlanoPorUrl(baseEfetiva);

        // AdminToken tracks the effective URL: it is set for the admin host and removed for any
        // other host, so switching presets clears a stale one.
        if (!string.IsNullOrEmpty(planoPorUrl))
            api["AdminToken"] = planoPorUrl;
        else
            api.Remove("AdminToken");

        // Token de sync: nunca gravar token de plano como API:Token (evita loop /pdv-sync)
        var syncToken = tokenSync?.Trim() ?? string.Empty;
        if (EhTokenPlanoSuperAdmin(syncToken))
            syncToken = string.Empty;

        // An empty or rejected sync token leaves any existing API:Token untouched instead of
        // clearing it.
        if (!string.IsNullOrEmpty(syncToken))
            api["Token"] = syncToken;
    }
}
