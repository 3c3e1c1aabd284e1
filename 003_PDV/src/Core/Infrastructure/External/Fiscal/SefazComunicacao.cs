/*
 * Sorts exceptions into communication failures (network, DNS, timeout, cancellation) and
 * everything else. An AggregateException is flattened and each inner exception is checked with a
 * recursive call. Any other exception has its InnerException chain walked, and each link is
 * matched first by type and then by lowercase text in Portuguese or English from its message.
 */
using System.Net;
using System.Net.Http;
using System.IO;

namespace PDV.Core.Infrastructure.External.Fiscal;

/// <summary>
/// Classificacao de falhas de comunicacao com SEFAZ / Evvinor / rede.
/// </summary>
public static class SefazComunicacao
{
    public static bool EhFalhaComunicacao(Exception ex)
    {
        // Returns true as soon as any inner exception counts as a communication failure.
        if (ex is AggregateException agg)
        {
            foreach (var inner in agg.Flatten().InnerExceptions)
            {
                if (EhFalhaComunicacao(inner))
                    return true;
            }
            return false;
        }

        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is System.Net.Sockets.SocketException)
                return true;

            if (cur is HttpRequestException)
                return true;

            if (cur is IOException)
                return true;

            // TaskCanceledException derives from OperationCanceledException, so the next check
            // already covers it. Any cancellation, including a timeout or a user cancel, counts as
            // a communication failure.
            if (cur is TaskCanceledException)
                return true;

            if (cur is OperationCanceledException)
                return true;

            // Matched by type name only, so a type named WebException in any namespace counts.
            if (string.Equals(cur.GetType().Name, "WebException", StringComparison.Ordinal))
                return true;

            // A null message is treated as empty text.
            var msg = (cur.Message ?? "").ToLowerInvariant();

            if (msg.Contains("este host não é conhecido") || msg.Contains("this host is not known"))
                return true;
            // This check is broad: any message with "host" plus "known" or "conhecido" matches,
            // for example "unknown host".
            if (msg.Contains("host") && (msg.Contains("conhecido") || msg.Contains("known")))
                return true;
            if (msg.Contains("could not resolve") || msg.Contains("name or service not known"))
                return true;
            if (msg.Contains("nodename nor servname") || msg.Contains("getaddrinfo"))
                return true;
            if (msg.Contains("tempo limite") || msg.Contains("timed out") || msg.Contains("time-out"))
                return true;
            // "recusad" also catches both "recusada" and "recusado".
            if (msg.Contains("connection refused") || msg.Contains("conexão recusada") || msg.Contains("recusad"))
                return true;
            if (msg.Contains("network is unreachable") || msg.Contains("rede inacessível"))
                return true;
        }

        // No link in the chain matched.
        return false;
    }
}
