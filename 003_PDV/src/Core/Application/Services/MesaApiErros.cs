/*
 * Turns back-office (retaguarda) API failures on table accounts into short operator messages and
 * classifies error texts. FormatarErroRespostaHttp builds the text from the status code and body.
 * The predicates search such texts by lowercase substring to tell apart an unreachable back
 * office, a network failure, and an order already missing on the server. ErroPermanenteFila is
 * true only when RetaguardaIndisponivel is true and the text also mentions 404, not found or HTML,
 * so a refused connection or timeout is still retried. ResultadoCupomMesa and
 * MensagemFecharContaLocal describe how closing a table ended.
 */
using Newtonsoft.Json.Linq;

namespace PDV.Core.Application.Services;

/// <summary>Mensagens e limpeza de erros da API em contas de mesa.</summary>
public static class MesaApiErros
{
    public const string AvisoNfceNaoTransmitida =
        "NFC-e não transmitida à SEFAZ. Reenvie pelo Histórico NFC-e quando possível.";

    public const string AvisoCupomNaoEmitido =
        "Pagamento recebido. Cupom fiscal não foi emitido — verifique o histórico de vendas.";

    public const string AvisoVendaNaoRegistrada =
        "A venda não foi registrada no caixa, por isso a conta continua aberta. Feche a conta de novo.";

    public const string AvisoCaixaFechadoMesa =
        "O caixa está fechado. A conta continua aberta: abra o caixa e feche a conta de novo para o pagamento entrar no caixa.";

    /// <summary>Converte resposta HTTP em texto curto para o operador (sem stack HTML).</summary>
    public static string FormatarErroRespostaHttp(int statusCode, string body)
    {
        // Status checks run before the body is read, so a 503 whose body is {"message":"x"} still
        // yields the generic server text. Its "HTTP 503" wording is what the "http 5" checks below
        // match.
        if (statusCode is >= 500 and < 600)
            return $"Erro no servidor da retaguarda (HTTP {statusCode}). Tente novamente em instantes.";

        if (statusCode == 404)
            return "Serviço de mesas não encontrado na retaguarda (HTTP 404). A mesa será liberada no PDV; use F5 para sincronizar depois.";

        if (statusCode is 401 or 403)
            return $"Não autorizado na retaguarda (HTTP {statusCode}). Verifique o token da API.";

        // Only for other codes, such as 400 or 422, does a JSON message from the body take
        // priority.
        var msg = ExtrairMensagemJson(body);
        if (!string.IsNullOrWhiteSpace(msg))
            return msg;

        if (string.IsNullOrWhiteSpace(body))
            return $"Erro na retaguarda (HTTP {statusCode}).";

        // The wording "página HTML" is matched by RetaguardaIndisponivel and contains "HTML", so
        // an HTML reply also counts as a permanent queue error.
        if (body.TrimStart().StartsWith("<", StringComparison.Ordinal))
            return $"Resposta inválida da retaguarda (HTTP {statusCode} — esperado JSON, recebida página HTML).";

        // A 300-character body becomes its first 280 characters plus "…", 281 in all.
        return body.Length <= 280 ? body : body[..280] + "…";
    }

    /// <summary>Indica retaguarda inacessível ou endpoint ausente (404).</summary>
    public static bool RetaguardaIndisponivel(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro))
            return false;

        // Lowercased once, then ordinal substring checks. Any text containing "http 5", such as
        // "HTTP 502", counts as unavailable.
        var e = erro.ToLowerInvariant();
        return e.Contains("http 404")
            || e.Contains("404 |")
            || e.Contains("not found")
            || e.Contains("não encontrado")
            || e.Contains("nao encontrado")
            || e.Contains("endpoint não encontrado")
            || e.Contains("endpoint nao encontrado")
            || e.Contains("página html")
            || e.Contains("pagina html")
            || e.Contains("nenhuma conexão")
            || e.Contains("actively refused")
            || e.Contains("conexão recusou")
            || e.Contains("connection refused")
            || e.Contains("host desconhecido")
            || e.Contains("name or service not known")
            || e.Contains("timeout")
            || e.Contains("timed out")
            || e.Contains("forcibly closed")
            || e.Contains("no such host")
            || e.Contains("network is unreachable")
            || e.Contains("http 5");
    }

    /// <summary>Falha de rede (conexão recusada, host desconhecido, timeout, HTTP 5xx).</summary>
    public static bool ErroDeConexao(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro))
            return false;

        var e = erro.ToLowerInvariant();
        // Unlike RetaguardaIndisponivel, this also matches canceled-task texts and omits 404,
        // not-found and HTML markers.
        return e.Contains("nenhuma conexão")
            || e.Contains("actively refused")
            || e.Contains("conexão recusou")
            || e.Contains("connection refused")
            || e.Contains("host desconhecido")
            || e.Contains("name or service not known")
            || e.Contains("no such host")
            || e.Contains("network is unreachable")
            || e.Contains("forcibly closed")
            || e.Contains("timeout")
            || e.Contains("timed out")
            || e.Contains("tarefa foi cancelada")
            || e.Contains("task was canceled")
            || e.Contains("http 5");
    }

    /// <summary>Erro da fila que não deve retentar para sempre (mesa ficaria presa).</summary>
    public static bool ErroPermanenteFila(string? erro)
        => RetaguardaIndisponivel(erro)
           && (erro!.Contains("404", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("não encontrado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || erro.Contains("HTML", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Comanda já não existe na retaguarda (PHP: No query results for model [App\Models\Pedido]).
    /// </summary>
    public static bool PedidoJaInexistenteNoServidor(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro))
            return false;

        // The last clause uses the stem "encontrad" so both "encontrado" and "encontrada" match.
        // For example, "Pedido 12 não encontrado" is true, but "Mesa não encontrada" is false
        // because "pedido" is absent.
        var e = erro.ToLowerInvariant();
        return e.Contains("no query results for model")
               || e.Contains("app\\models\\pedido")
               || e.Contains("app/models/pedido")
               || e.Contains("comanda já inexistente")
               || e.Contains("comanda ja inexistente")
               || e.Contains("já estava fechada")
               || e.Contains("ja estava fechada")
               || e.Contains("comanda nao encontrada")
               || e.Contains("comanda não encontrada")
               || (e.Contains("pedido")
                   && (e.Contains("não encontrad")
                       || e.Contains("nao encontrad")
                       || e.Contains("not found")));
    }

    public static string MensagemFecharContaLocal(bool cupomEmitido, bool retaguardaOk, string? avisoExtra = null)
    {
        // When the back office failed, the message adds a hint to sync with F5; the cupom flag
        // only chooses the opening sentence.
        var core = retaguardaOk
            ? (cupomEmitido ? "Cupom emitido e mesa liberada com sucesso." : "Conta encerrada com sucesso.")
            : (cupomEmitido
                ? "Cupom emitido e mesa liberada com sucesso.\n\nUse F5 para sincronizar com a retaguarda quando possível."
                : "Conta encerrada com sucesso.\n\nUse F5 para sincronizar com a retaguarda quando possível.");

        // An extra warning is trimmed and set after a blank line; a blank one is ignored.
        return string.IsNullOrWhiteSpace(avisoExtra) ? core : $"{core}\n\n{avisoExtra.Trim()}";
    }

    /// <summary>
    /// A default-constructed value (false, false, null) behaves like BloquearPagamento with no
    /// warning, keeping the table open.
    /// </summary>
    public readonly struct ResultadoCupomMesa
    {
        public bool FecharMesa { get; init; }
        public bool CupomEmitido { get; init; }
        public string? Aviso { get; init; }

        /// <summary>Bloqueia fechamento (ex.: venda não registrada). Mesa continua aberta.</summary>
        public static ResultadoCupomMesa BloquearPagamento(string? aviso = null) => new()
        {
            FecharMesa = false,
            CupomEmitido = false,
            Aviso = aviso,
        };

        /// <summary>Libera a mesa; cupom pode ter sido emitido ou não.</summary>
        public static ResultadoCupomMesa LiberarMesa(bool cupomEmitido, string? aviso = null) => new()
        {
            FecharMesa = true,
            CupomEmitido = cupomEmitido,
            Aviso = aviso,
        };
    }

    private static string? ExtrairMensagemJson(string json)
    {
        // Blank or HTML bodies skip parsing and return null, so the caller falls back to its own
        // texts.
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart().StartsWith("<", StringComparison.Ordinal))
            return null;

        try
        {
            // A JSON array or primitive yields null. For an object, the first present field among
            // message, erro and error wins.
            var j = JToken.Parse(json);
            if (j is not JObject obj)
                return null;

            return obj["message"]?.ToString() ?? obj["erro"]?.ToString() ?? obj["error"]?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
