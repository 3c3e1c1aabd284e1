/*
 * Checks a webhook payload's HMAC-SHA256 signature against a shared secret. A blank payload,
 * signature or secret gives false. Otherwise the UTF-8 payload is hashed with the secret as key
 * and rendered as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace PDV.Core.Application.Services;

public sealed class IfoodWebhookService
{
    public bool ValidarAssinatura(string payload, string signature, string secret)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        var normalized = signature.Trim();
        // An optional "sha256=" prefix, in any case, is dropped, so "sha256=AB12…" and "ab12…" are
        // compared as the same lowercase hex text.
        if (normalized.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized["sha256=".Length..];
        }

        // Fixed-time comparison of the lowercased texts, so the time taken does not reveal how
        // many leading characters match.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()), Encoding.UTF8.GetBytes(hash));
    }
}
