/*
 * Decides whether the PDV may open by asking the plans API whether a company's plan is active,
 * falling back to an encrypted cache file when the call cannot be made or answered.
 * VerificarSistemaAtivoAsync resolves the base URL and authorization token and sends a GET. For
 * any parsed 200 response it overwrites the cache with the result before allowing or blocking.
 * Every failure path goes through AvaliarApenasCache, which allows offline use only for a cache of
 * the same company that was active and checked within three days. The static readers give other
 * code access to the same cache file without an IConfiguration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Plano;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Application.Services;

/// <summary>
/// Verifica a validade do plano do cliente consultando a API central de planos.
/// Permite uso offline apenas se a última verificação foi bem-sucedida e dentro do período de tolerância.
/// Log em Info na aplicação indica motivo quando o PDV abre offline (cache).
/// </summary>
public class VerificacaoPlanoService : IVerificacaoPlanoService
{
    private const string Contexto = "VerificacaoPlano";
    /// <summary>
    /// When this timeout is exceeded, the request ends in TaskCanceledException and the cache
    /// decides.
    /// </summary>
    private const int TimeoutSegundos = 15;

    /// <summary>Fallback mínimo se não existir token em OEM nem em appsettings.</summary>
    private const string ApiKeyAuthorizationPlanoAtivoFallback = "YOUR_PLAN_API_TOKEN";

    private readonly IConfiguration _configuration;

    public VerificacaoPlanoService(IConfiguration configuration)
    {
        // A null configuration fails at construction instead of at the first check.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public async Task<VerificacaoPlanoResultado> VerificarSistemaAtivoAsync(int empresaId)
    {
        // A missing company id falls back to the company stored in the cache and passes that id,
        // so AvaliarApenasCache's id match succeeds. With no usable cache the PDV is blocked
        // without any network call.
        if (empresaId <= 0)
        {
            var cacheSemEmpresa = LerCache();
            if (cacheSemEmpresa?.EmpresaId > 0)
            {
                Logger.Warning($"EmpresaId recebido <= 0. Usando cache local (EmpresaId cache={cacheSemEmpresa.EmpresaId}, Ativo={cacheSemEmpresa.Ativo}, UltimaVerificacaoUtc={cacheSemEmpresa.UltimaVerificacaoUtc}).", Contexto);
                return AvaliarApenasCache(
                    cacheSemEmpresa.EmpresaId,
                    "Empresa não identificada para verificação online; usando cache local.");
            }

            return new VerificacaoPlanoResultado
            {
                PermitirAbrir = false,
                Mensagem = "Empresa não identificada no banco local. Faça login online uma vez para vincular a empresa (SaaS).",
                UsouCacheOffline = false
            };
        }

        // Trailing slashes are removed so the path appended below starts with a single separator.
        // A blank result skips the network and relies on the cache.
        var baseUrl = ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration).Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            return AvaliarApenasCache(empresaId, "URL da API não configurada (oem.bin ou API:BaseUrl).");

        // The token source name is used only in the error log for non-200 responses.
        var (apiKeyAuthorization, fonteToken) = ResolverTokenPlanoAtivo(baseUrl);

        // Example: empresaId 42 produces the path /api/v1/gerenciar-planos/ativo?empresa_id=42 on
        // the base URL.
        var url = $"{baseUrl}/api/v1/gerenciar-planos/ativo";
        url += $"?empresa_id={Uri.EscapeDataString(empresaId.ToString())}";

        // A new HttpClient is created and disposed for each check. The token is added without
        // header validation, so it is sent exactly as resolved.
        using (var client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromSeconds(TimeoutSegundos);
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", apiKeyAuthorization);

            try
            {
                var stopwatch = Stopwatch.StartNew();
                Logger.Info($"Iniciando verificação de plano | empresaId={empresaId} | url={url}", Contexto);

                var response = await client.GetAsync(url).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                stopwatch.Stop();
                // Only the first 400 characters of the body are logged, with "..." appended when
                // cut.
                Logger.Info($"Resposta API planos | status={(int)response.StatusCode} | tempo={stopwatch.ElapsedMilliseconds}ms | tamanho={body?.Length ?? 0} bytes | bodyPreview={Truncar(body, 400)}", Contexto);

                // Any status other than 200, other 2xx codes included, is treated as a failed
                // check and answered from the existing cache without updating it.
                if ((int)response.StatusCode != 200)
                {
                    Logger.ApiConsumoErro(url, "GET", (int)response.StatusCode, $"fonte do token={fonteToken} | body={Truncar(body, 400)}");
                    return AvaliarApenasCache(empresaId, $"Falha na verificação do plano. Código: {(int)response.StatusCode}. Conecte-se e tente novamente.");
                }

                PlanoAtivoResponse parsed = null;
                // Invalid JSON is logged and leaves parsed null, which falls back to the cache
                // below. A body of JSON null gives the same result.
                try
                {
                    parsed = JsonConvert.DeserializeObject<PlanoAtivoResponse>(body);
                }
                catch (Exception parseEx)
                {
                    Logger.Warning("Resposta da API de plano não é JSON válido: " + parseEx.Message + " | bodyPreview=" + Truncar(body, 400), Contexto);
                }

                if (parsed == null)
                    return AvaliarApenasCache(empresaId, "Resposta inválida da API de planos. Tente novamente com conexão.");

                var statusTrim = (parsed.Status ?? "").Trim();
                // Only a status equal to "1" after trimming counts as active. "01", "true" or a
                // missing status all mean inactive.
                var ativo = string.Equals(statusTrim, "1", StringComparison.Ordinal);
                var expiracao = parsed.Expiracao ?? "";
                Logger.Info($"Plano parseado | statusRaw={statusTrim} | ativo={ativo} | expiracao={expiracao}", Contexto);

                // The cache is overwritten on every parsed response, active or not, so an inactive
                // answer also blocks later offline opening. The timestamp uses the round-trip "o"
                // format that AvaliarApenasCache parses back as UTC, and the theme is trimmed and
                // lowercased.
                SalvarCache(new PlanoAtivoCache
                {
                    EmpresaId = empresaId,
                    Ativo = ativo,
                    Status = parsed.Status ?? "",
                    Expiracao = expiracao,
                    UltimaVerificacaoUtc = DateTime.UtcNow.ToString("o"),
                    PlanoId = parsed.Plano?.Id,
                    PlanoNome = parsed.Plano?.Nome,
                    SegmentoId = parsed.Segmento?.Id,
                    SegmentoNome = parsed.Segmento?.Nome,
                    TemaPdv = parsed.Segmento?.TemaPdv?.Trim().ToLowerInvariant()
                });

                if (ativo)
                {
                    Logger.Info($"Plano ativo. Expiração: {expiracao}", Contexto);
                    return new VerificacaoPlanoResultado { PermitirAbrir = true, Mensagem = "Sistema ativo.", UsouCacheOffline = false };
                }

                // An inactive plan blocks opening directly. The cache is not consulted.
                return new VerificacaoPlanoResultado
                {
                    PermitirAbrir = false,
                    Mensagem = "O plano está EXPIRADO ou INATIVO. Entre em contato com o Administrador do sistema!",
                    UsouCacheOffline = false
                };
            }
            catch (TaskCanceledException)
            {
                // A timeout surfaces as TaskCanceledException and is caught before the general
                // handler. HttpRequestException covers network failures.
                return AvaliarApenasCache(empresaId, "Tempo esgotado ao verificar plano. Sem conexão ou servidor indisponível.");
            }
            catch (HttpRequestException ex)
            {
                Logger.Warning("Sem conexão com a API de planos: " + ex.Message, Contexto);
                return AvaliarApenasCache(empresaId, "Sem conexão com o servidor. Verificação será feita pelo cache local.");
            }
            catch (Exception ex)
            {
                // Every other exception also ends in the cache fallback, so failures inside the
                // request block do not propagate to the caller.
                Logger.Error("Erro ao consultar API de planos", ex, Contexto);
                return AvaliarApenasCache(empresaId, "Erro ao verificar plano. Use conexão para atualizar ou confira o cache local.");
            }
        }
    }

    /// <summary>
    /// Prioridade do token de autorização:
    /// 1) oem.bin / OEM:AdminToken
    /// 2) appsettings API:AdminToken
    /// 3) token associado à URL da API
    /// 4) constante fallback
    /// </summary>
    private (string token, string fonte) ResolverTokenPlanoAtivo(string baseUrl)
    {
        // Each source is trimmed and used only if non-empty. The first hit wins, and the constant
        // is reached only when all three sources are empty.
        var deOem = OemConfig.ObterAdminToken()?.Trim();
        if (!string.IsNullOrEmpty(deOem))
            return (deOem, "oem.bin");

        var deAppSettings = _configuration["API:AdminToken"]?.Trim();
        if (!string.IsNullOrEmpty(deAppSettings))
            return (deAppSettings, "appsettings API:AdminToken");

        var deUrl = ApiEnvironmentSettings.ResolverAdminTokenPlanoPorUrl(baseUrl);
        if (!string.IsNullOrEmpty(deUrl))
            return (deUrl, "url vps6372");

        return (ApiKeyAuthorizationPlanoAtivoFallback, "fallback codigo");
    }

    private VerificacaoPlanoResultado AvaliarApenasCache(int empresaId, string motivoOffline)
    {
        var cache = LerCache();
        // A cache written for another company is treated the same as no cache.
        if (cache == null || cache.EmpresaId != empresaId)
        {
            Logger.Warning($"Cache indisponível/incompatível para fallback offline | empresaIdReq={empresaId} | cacheEmpresaId={cache?.EmpresaId ?? 0} | motivo={motivoOffline}", Contexto);
            return new VerificacaoPlanoResultado
            {
                PermitirAbrir = false,
                Mensagem = $"{motivoOffline} Não há verificação anterior válida para uso offline. Conecte-se e abra o PDV novamente.",
                UsouCacheOffline = false
            };
        }

        // A cached inactive result blocks regardless of its age.
        if (!cache.Ativo)
        {
            Logger.Warning($"Plano OFFLINE bloqueado pelo cache | empresaId={empresaId} | status={cache.Status} | expiracao={cache.Expiracao} | ultimaVerificacaoUtc={cache.UltimaVerificacaoUtc}", Contexto);
            return new VerificacaoPlanoResultado
            {
                PermitirAbrir = false,
                Mensagem = "Última verificação indicou plano EXPIRADO ou INATIVO. Conecte-se para revalidar ou entre em contato com o Administrador.",
                UsouCacheOffline = true
            };
        }

        // RoundtripKind keeps the UTC kind written by SalvarCache. An unreadable timestamp becomes
        // DateTime.MinValue and therefore always fails the tolerance check.
        if (!DateTime.TryParse(cache.UltimaVerificacaoUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ultima))
            ultima = DateTime.MinValue;

        var diasTolerancia = 3;
        // The limit is compared in fractional days. Example: a last check 2.5 days ago is allowed,
        // one 3.2 days ago is blocked.
        if ((DateTime.UtcNow - ultima).TotalDays > diasTolerancia)
        {
            return new VerificacaoPlanoResultado
            {
                PermitirAbrir = false,
                Mensagem = $"Verificação offline expirada (válida por {diasTolerancia} dias). Conecte-se à internet para revalidar o plano e abrir o PDV.",
                UsouCacheOffline = true
            };
        }

        // The logged date is the last successful check plus the three tolerance days.
        Logger.Info($"Uso offline permitido por cache (válido até {ultima.AddDays(diasTolerancia):dd/MM/yyyy}).", Contexto);
        return new VerificacaoPlanoResultado
        {
            PermitirAbrir = true,
            Mensagem = "Sistema ativo (verificação offline). Conecte-se quando possível para revalidar.",
            UsouCacheOffline = true
        };
    }

    private static string Truncar(string texto, int maxChars)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        // Example: a 500-character body with maxChars 400 returns its first 400 characters plus
        // "...", 403 in all. Null or empty input returns "".
        return texto.Length <= maxChars ? texto : texto.Substring(0, maxChars) + "...";
    }

    private void SalvarCache(PlanoAtivoCache cache)
    {
        try
        {
            // The cache is indented JSON encrypted by AppSettingsCrypto and replaces any earlier
            // file. Failures are only logged, so a check can succeed without a cache being
            // written.
            var caminhoCache = ApplicationConstants.GetCaminhoCachePlanoAtivo();
            var json = JsonConvert.SerializeObject(cache, Newtonsoft.Json.Formatting.Indented);
            var criptografado = AppSettingsCrypto.Criptografar(json);
            File.WriteAllText(caminhoCache, criptografado, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Logger.Warning("Não foi possível salvar cache do plano: " + ex.Message, Contexto);
        }
    }

    private PlanoAtivoCache? LerCache()
    {
        try
        {
            var caminhoCache = ApplicationConstants.GetCaminhoCachePlanoAtivo();
            if (!File.Exists(caminhoCache))
                return null;

            var criptografado = File.ReadAllText(caminhoCache, System.Text.Encoding.UTF8);
            // LerCache accepts only encrypted content, whereas the static readers below also
            // accept plain JSON.
            if (!AppSettingsCrypto.EstaCriptografado(criptografado))
            {
                Logger.Warning("Cache do plano em formato não reconhecido; ignorado para uso offline.", Contexto);
                return null;
            }

            var json = AppSettingsCrypto.Descriptografar(criptografado);

            if (string.IsNullOrEmpty(json))
                return null;

            return JsonConvert.DeserializeObject<PlanoAtivoCache>(json);
        }
        catch (Exception ex)
        {
            // Any read, decrypt or JSON error returns null after a warning, which
            // AvaliarApenasCache treats as no cache.
            Logger.Warning("Não foi possível ler cache do plano: " + ex.Message, Contexto);
            return null;
        }
    }

    /// <summary>
    /// Lê o tema do PDV do cache gerado na última verificação do plano (online ou offline).
    /// Retorna null se o cache ainda não existir (primeiro login sem conexão).
    /// </summary>
    public static string? ObterTemaPdvDoCache()
    {
        var cache = ObterPlanoDoCache();
        var t = cache?.TemaPdv;
        // A null, empty or whitespace-only theme is reported as null.
        if (!string.IsNullOrWhiteSpace(t))
            return t;
        return null;
    }

    /// <summary>Lê o <see cref="PlanoAtivoCache"/> completo do disco. Null se não existir/corrompido.</summary>
    public static PlanoAtivoCache? ObterPlanoDoCache()
    {
        // Reads the same file as LerCache but also accepts unencrypted JSON, and swallows every
        // exception without logging.
        try
        {
            var caminhoCache = ApplicationConstants.GetCaminhoCachePlanoAtivo();
            if (!File.Exists(caminhoCache)) return null;
            var criptografado = File.ReadAllText(caminhoCache, System.Text.Encoding.UTF8);
            var json = AppSettingsCrypto.EstaCriptografado(criptografado)
                ? AppSettingsCrypto.Descriptografar(criptografado)
                : criptografado;
            if (string.IsNullOrEmpty(json)) return null;
            return JsonConvert.DeserializeObject<PlanoAtivoCache>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lê o EmpresaId do disco. Usado em pontos de UI (ex.: botão Plano) onde não há IConfiguration.
    /// Retorna 0 se o cache não existir ou estiver corrompido.
    /// </summary>
    public static int ObterEmpresaIdDoCache()
    {
        try
        {
            // Returns 0 for a missing, empty or unreadable file, or when the JSON deserializes to
            // null.
            var caminhoCache = ApplicationConstants.GetCaminhoCachePlanoAtivo();
            if (!File.Exists(caminhoCache)) return 0;

            var criptografado = File.ReadAllText(caminhoCache, System.Text.Encoding.UTF8);
            var json = AppSettingsCrypto.EstaCriptografado(criptografado)
                ? AppSettingsCrypto.Descriptografar(criptografado)
                : criptografado;
            if (string.IsNullOrEmpty(json)) return 0;

            var obj = JsonConvert.DeserializeObject<PlanoAtivoCache>(json);
            return obj?.EmpresaId ?? 0;
        }
        catch
        {
            return 0;
        }
    }
}
