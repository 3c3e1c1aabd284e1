/*
 * Answers the assistant's chat messages locally by keyword. ResponderAsync normalizes the text,
 * and Responder tests keyword groups in a fixed order and returns the first match. A match gives a
 * PlenaResposta with text and optional screen actions, or a flag asking to list polls or notices
 * or to start a rating. The context supplies the user name, the version and whether the store is a
 * pharmacy, which hides the tables topic.
 */
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PDV.Desktop.Wpf;

/// <summary>Cérebro da Plena: recebe o texto do usuário e devolve a resposta.</summary>
public interface IPlenaMotor
{
    Task<PlenaResposta> ResponderAsync(string texto, PlenaContexto contexto, CancellationToken ct);
}

/// <summary>
/// Cérebro local da Plena, por palavras-chave: responde às dúvidas do dia a dia e oferece as
/// telas do painel (as tags são as do <c>Navegar</c> do DashboardWindow).
/// </summary>
public sealed class PlenaMotorMock : IPlenaMotor
{
    /// <summary>
    /// Returns an already completed task; the cancellation token is not looked at.
    /// </summary>
    public Task<PlenaResposta> ResponderAsync(string texto, PlenaContexto contexto, CancellationToken ct)
        => Task.FromResult(Responder(Normalizar(texto), contexto));

    /// <summary>
    /// Minúsculas, sem acentos e sem pontuação, com um espaço só entre as palavras:
    /// "  Não! " vira "nao".
    /// </summary>
    public static string Normalizar(string texto)
    {
        var sb = new StringBuilder();
        // A null text counts as empty. FormD splits an accented letter into its base letter plus a
        // combining mark, so "ã" becomes "a" and a tilde.
        foreach (var c in (texto ?? string.Empty).Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            // Dropping the combining marks leaves the bare letters, which is what turns "Não" into
            // "nao".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            // Any other character becomes a space, so "NFC-e" ends up as "nfc e", the form the
            // keyword lists use.
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        // Removing empty entries collapses runs of spaces and trims both ends.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The first group that matches wins. "quero a nota fiscal do cliente" fails every earlier
    /// group, matches "nota fiscal" here, and never reaches the clients group. Terms match at the
    /// start of a word, so "obrigad" also matches "obrigado" and "obrigada".
    /// </summary>
    private static PlenaResposta Responder(string t, PlenaContexto ctx)
    {
        // Polls and notices are answered by flags alone, with no text, so the caller decides how
        // to list them.
        if (Tem(t, "enquete", "pesquisa"))
            return new PlenaResposta { ListarEnquetes = true };
        if (Tem(t, "aviso", "alerta", "pendencia"))
            return new PlenaResposta { ListarAvisos = true };
        if (Tem(t, "avaliar", "avaliacao", "nota do sistema", "estrela"))
            return new PlenaResposta { IniciarAvaliacao = true, Texto = "De 1 a 5 estrelas, como está sua experiência com o sistema?" };

        // For a pharmacy the M shortcut is left out, consistent with the tables group below being
        // skipped in that case.
        if (Tem(t, "atalho", "teclado", "tecla"))
            return Texto("No painel: Enter abre o PDV, F2 Clientes, F3 Histórico de NFC-e, F4 Orçamentos, "
                + "F5 Vendas sem fiscal, F6 Recebimento de contas, F7 Configurações"
                + (ctx.EhFarmacia ? "" : ", M Mesas/Comandas") + " e Esc ou F12 para sair.\n"
                + "Dentro do PDV, F1 mostra todos os atalhos da venda.");
        // The plain "caixa" term already covers the longer phrases in this group.
        if (Tem(t, "fechamento", "fechar caixa", "abrir caixa", "sangria", "suprimento", "caixa"))
            return Texto("O caixa abre com o valor inicial do troco. No fechamento você confere os valores por forma "
                + "de pagamento, o sistema mostra a diferença e imprime o resumo do turno. Sangria (F10) e "
                + "suprimento (F11) ficam dentro do PDV.", new PlenaAcao("Abrir ou fechar o caixa", "caixa"));
        if (Tem(t, "nfc e", "nfce", "nota fiscal", "cupom fiscal", "contingencia"))
            return Texto("As NFC-e emitidas ficam no Histórico de NFC-e (F3): lá dá para reimprimir, consultar e "
                + "transmitir as emitidas em contingência.", new PlenaAcao("Abrir Histórico de NFC-e", "historico"));
        // Checked after the NFC-e group, so a text with "nota fiscal" gets the NFC-e answer even
        // when it also names NF-e.
        if (Tem(t, "nf e", "nfe", "nota de 55", "danfe"))
            return Texto("As NF-e (modelo 55) ficam na tela de NF-e.", new PlenaAcao("Abrir NF-e", "nfe"));
        if (Tem(t, "sem fiscal", "dav"))
            return Texto("As vendas sem cupom fiscal ficam em Vendas sem fiscal (F5), de onde podem virar NFC-e.",
                new PlenaAcao("Abrir Vendas sem fiscal", "vendasSF"));
        if (Tem(t, "delivery", "entrega", "ifood"))
            return Texto("Os pedidos de entrega ficam em Pedidos Delivery.", new PlenaAcao("Abrir Pedidos Delivery", "pedidosDelivery"));
        // In a pharmacy, a question about tables falls through to the later groups or to the
        // fallback.
        if (!ctx.EhFarmacia && Tem(t, "mesa", "comanda", "garcom"))
            return Texto("Mesas e comandas ficam em Mesas/Comandas (tecla M).", new PlenaAcao("Abrir Mesas/Comandas", "mesas"));
        if (Tem(t, "cliente", "crediario", "fiado", "receber", "recebimento"))
            return Texto("O cadastro de clientes fica em Clientes (F2) e as contas a receber em Recebimento (F6).",
                new PlenaAcao("Abrir Clientes", "clientes"), new PlenaAcao("Abrir Recebimento", "recebimento"));
        if (Tem(t, "orcamento"))
            return Texto("Os orçamentos ficam em Orçamentos (F4) e podem ser convertidos em venda.", new PlenaAcao("Abrir Orçamentos", "orcamentos"));
        if (Tem(t, "produto", "estoque", "preco"))
            return Texto("Os produtos e preços vêm da retaguarda na sincronização.", new PlenaAcao("Abrir Produtos", "produtos"));
        // Comes before the version group, so "atualizar dados" is handled as a sync request.
        if (Tem(t, "sincroniz", "atualizar dados"))
            return Texto("A sincronização roda sozinha em segundo plano, mas você pode pedir uma agora.", new PlenaAcao("Sincronizar agora", "sincronizar"));
        if (Tem(t, "versao", "novidade", "atualizacao"))
            return Texto("Você está na versão " + ctx.Versao + ".", new PlenaAcao("Ver Novidades", "novidades"));
        if (Tem(t, "obrigad", "valeu"))
            return Texto("Por nada, " + ctx.NomeUsuario + "! Estou por aqui.");
        if (Tem(t, "oi", "ola", "bom dia", "boa tarde", "boa noite"))
            return Texto("Oi, " + ctx.NomeUsuario + "! Em que posso ajudar?");

        // Fallback when no group matched; it carries no actions.
        return Texto("Ainda não sei responder isso. Tente perguntar sobre caixa, NFC-e, atalhos, delivery ou clientes.");
    }

    /// <summary>Palavra ou trecho presente no texto já normalizado (palavra inteira no começo).</summary>
    private static bool Tem(string texto, params string[] termos)
        => termos.Any(termo => (" " + texto).Contains(" " + termo, StringComparison.Ordinal));

    /// <summary>
    /// Acoes receives the params array, which is empty when no action is passed.
    /// </summary>
    private static PlenaResposta Texto(string texto, params PlenaAcao[] acoes)
        => new() { Texto = texto, Acoes = acoes };
}
