using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PDV.Garcom;

/// <summary>
/// Autenticação do app do garçom.
///
///   - Quando configurada, o header "X-API-KEY" deve trazer o valor de config.json → "ApiKey".
///   - Sessões são identificadas por um token aleatório com validade de 12 horas
///     (aceita também o prefixo "Bearer ").
/// </summary>
public static class GarcomAuth
{
    static readonly ConcurrentDictionary<string, SessaoGarcom> _sessoes = new();
    static readonly TimeSpan Validade = TimeSpan.FromHours(12);

    /// <summary>Força validação de X-API-KEY nos endpoints.</summary>
    public static bool ApiKeyObrigatoria { get; set; } = false;

    public static string CriarSessao(int garcomId, string garcomNome)
    {
        // Expired sessions are purged only here and on a failed lookup, so the dictionary never
        // grows past the sessions opened within the last 12 hours.
        LimparExpiradas();
        // 32 random bytes give a 43-character token once the '=' padding is dropped; '+' and '/'
        // become '-' and '_' so the token stays URL-safe.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _sessoes[token] = new SessaoGarcom(garcomId, garcomNome, DateTime.UtcNow.Add(Validade));
        return token;
    }

    public static bool ValidarToken(string? token, out SessaoGarcom? sessao)
    {
        sessao = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        token = token.Trim();
        // The "Bearer " prefix is matched case-insensitively and removed, so a raw token and a
        // header value both resolve to the same key.
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = token.Substring(7).Trim();

        if (!_sessoes.TryGetValue(token, out var s)) return false;
        // An expiry equal to the current instant already counts as expired, and the stale entry is
        // dropped on the spot.
        if (s.ExpiraEm <= DateTime.UtcNow) { _sessoes.TryRemove(token, out _); return false; }
        sessao = s;
        return true;
    }

    public static void Revogar(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        token = token.Trim();
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = token.Substring(7).Trim();
        _sessoes.TryRemove(token, out _);
    }

    /// <summary>True se o header X-API-KEY bate com a chave configurada.</summary>
    public static bool ValidarApiKey(string? recebida)
    {
        // With no key configured, every request passes this check.
        if (!ApiKeyObrigatoria) return true;
        return !string.IsNullOrEmpty(recebida) &&
               string.Equals(GarcomConfig.ApiKeyAtual, recebida.Trim(), StringComparison.Ordinal);
    }

    static void LimparExpiradas()
    {
        var agora = DateTime.UtcNow;
        // Removing entries while enumerating is allowed on a ConcurrentDictionary; the enumeration
        // does not throw.
        foreach (var kv in _sessoes)
            if (kv.Value.ExpiraEm <= agora) _sessoes.TryRemove(kv.Key, out _);
    }
}

public sealed class SessaoGarcom
{
    public int Id { get; }
    public string Nome { get; }
    public DateTime ExpiraEm { get; }
    public SessaoGarcom(int id, string nome, DateTime expiraEm) { Id = id; Nome = nome; ExpiraEm = expiraEm; }
}
