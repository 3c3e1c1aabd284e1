// Stand-in do programa externo Evvinor.Unidanfe.Console.exe (o renderizador de DANFE que a
// biblioteca 002_EvvinorUnidanfe inicia). Não é o programa real: não desenha nem imprime.
// Recebe o que UnidanfeServices.Execute passa: "<arquivo de configuração .json>" <ação>.
// - dfe: lê o XML indicado em Arquivo (NF-e/NFC-e, procNFe ou procEventoNFe) e grava um DANFE em
//   texto (chave, emitente, itens, total) na pasta de saída: PastaPDF, ou
//   <PastaConfiguracao>/DANFE (sem PastaConfiguracao, a pasta deste programa).
// - infocontasemail: responde <UnidanfeResult> com o <info> de contas_email.xml da pasta de
//   configuração (um <info/> vazio quando não há contas).
// - configurar, emails, licencas: telas do programa real; aqui não há tela.
// - emailext, envia_email: o stand-in não envia e-mail e termina com erro.
// Entrada inválida: mensagem em stderr e código de saída diferente de zero.
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Evvinor.Unidanfe.Console;

/// <summary>
/// Main reads the JSON configuration once and keeps a cloned root so it outlives the disposed
/// JsonDocument. It then resolves the configuration folder and dispatches on the action name
/// regardless of case. For dfe, GerarDanfe loads the XML and prefers an infNFe node over an event
/// when both exist. It builds the text through EscreverNota or inline event lines, appends copies,
/// printer and Powered, and writes UTF-8 without BOM to a file named from the access key. Texto,
/// Inteiro and Logico treat a missing key or a value of another JSON kind as absent. Texto also
/// treats an empty string as absent, so an empty PastaPDF falls back to the DANFE folder. Exit
/// codes are 1 for usage or an unknown action, 2 for unreadable configuration, 3 for document
/// problems and 4 for e-mail.
/// </summary>
internal static class Program
{
    private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";

    private static int Main(string[] args)
    {
        if (args.Length < 2)
            return Erro(1, "Uso: Evvinor.Unidanfe.Console \"<configuracao.json>\" <acao>");

        JsonElement config;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(args[0]));
            config = json.RootElement.Clone();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Erro(2, $"Arquivo de configuração inválido '{args[0]}': {ex.Message}");
        }

        var pastaConfiguracao = Texto(config, "PastaConfiguracao") ?? AppContext.BaseDirectory;

        switch (args[1].ToLowerInvariant())
        {
            case "dfe":
                return GerarDanfe(config, pastaConfiguracao);
            case "infocontasemail":
                var contas = Path.Combine(pastaConfiguracao, "contas_email.xml");
                var info = File.Exists(contas) ? File.ReadAllText(contas).Trim() : "<info />";
                System.Console.WriteLine("<UnidanfeResult>");
                System.Console.WriteLine(info);
                System.Console.WriteLine("</UnidanfeResult>");
                return 0;
            case "configurar":
            case "emails":
            case "licencas":
                System.Console.WriteLine($"Ação '{args[1]}': este stand-in não tem tela.");
                return 0;
            case "emailext":
            case "envia_email":
                return Erro(4, "Envio de e-mail indisponível neste stand-in do Unidanfe.");
            default:
                return Erro(1, $"Ação desconhecida: '{args[1]}'.");
        }
    }

    private static int GerarDanfe(JsonElement config, string pastaConfiguracao)
    {
        var arquivo = Texto(config, "Arquivo");
        if (string.IsNullOrWhiteSpace(arquivo))
            return Erro(3, "Arquivo (XML do documento) não informado.");
        if (!File.Exists(arquivo))
            return Erro(3, $"Arquivo XML não encontrado: {arquivo}");

        var doc = new XmlDocument();
        try
        {
            doc.Load(arquivo);
        }
        catch (XmlException ex)
        {
            return Erro(3, $"XML inválido em {arquivo}: {ex.Message}");
        }

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("n", NsNFe);
        var infNFe = doc.SelectSingleNode("//n:infNFe", ns);
        var infEvento = doc.SelectSingleNode("//n:evento/n:infEvento", ns);

        string nome;
        var sb = new StringBuilder();
        if (infNFe != null)
        {
            var chave = (infNFe.Attributes?["Id"]?.Value ?? "").Replace("NFe", "");
            nome = $"{chave}-danfe.txt";
            EscreverNota(sb, doc, infNFe, ns, chave, Logico(config, "Cancelada"));
        }
        else if (infEvento != null)
        {
            var chave = Valor(infEvento, "n:chNFe", ns);
            var tpEvento = Valor(infEvento, "n:tpEvento", ns);
            var seq = Valor(infEvento, "n:nSeqEvento", ns);
            nome = $"{chave}-{tpEvento}-{seq}-evento.txt";
            sb.AppendLine("EVENTO DA NF-e");
            sb.AppendLine($"Chave de acesso: {chave}");
            sb.AppendLine($"Evento: {tpEvento} - {Valor(infEvento, "n:detEvento/n:descEvento", ns)}  Sequência: {seq}");
            sb.AppendLine($"Data do evento: {Valor(infEvento, "n:dhEvento", ns)}");
            var texto = Valor(infEvento, "n:detEvento/n:xJust", ns) + Valor(infEvento, "n:detEvento/n:xCorrecao", ns);
            sb.AppendLine($"Texto: {texto}");
            var nProt = doc.SelectSingleNode("//n:retEvento/n:infEvento/n:nProt", ns)?.InnerText;
            sb.AppendLine($"Protocolo: {nProt ?? "SEM PROTOCOLO"}");
        }
        else
        {
            return Erro(3, $"O XML não é NF-e, NFC-e nem evento: {arquivo}");
        }

        sb.AppendLine($"Cópias: {Inteiro(config, "Copias") ?? 1}  Impressora: {Texto(config, "Impressora") ?? "padrão"}");
        var powered = Texto(config, "Powered");
        if (!string.IsNullOrWhiteSpace(powered))
            sb.AppendLine(powered);

        var pastaSaida = Texto(config, "PastaPDF") ?? Path.Combine(pastaConfiguracao, "DANFE");
        Directory.CreateDirectory(pastaSaida);
        var saida = Path.Combine(pastaSaida, nome);
        File.WriteAllText(saida, sb.ToString(), new UTF8Encoding(false));
        System.Console.WriteLine($"DANFE gerado: {saida}");
        return 0;
    }

    private static void EscreverNota(StringBuilder sb, XmlDocument doc, XmlNode infNFe, XmlNamespaceManager ns, string chave, bool cancelada)
    {
        var modelo = Valor(infNFe, "n:ide/n:mod", ns);
        sb.AppendLine(modelo == "65"
            ? "DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica"
            : "DANFE - Documento Auxiliar da Nota Fiscal Eletrônica");
        if (cancelada)
            sb.AppendLine("*** NF-e CANCELADA ***");
        if (Valor(infNFe, "n:ide/n:tpAmb", ns) == "2")
            sb.AppendLine("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");

        var emitDoc = Valor(infNFe, "n:emit/n:CNPJ", ns) ?? Valor(infNFe, "n:emit/n:CPF", ns);
        sb.AppendLine($"Emitente: {Valor(infNFe, "n:emit/n:xNome", ns)}  CNPJ/CPF: {emitDoc}  IE: {Valor(infNFe, "n:emit/n:IE", ns)}");
        sb.AppendLine($"Endereço: {Valor(infNFe, "n:emit/n:enderEmit/n:xLgr", ns)}, {Valor(infNFe, "n:emit/n:enderEmit/n:nro", ns)} - "
            + $"{Valor(infNFe, "n:emit/n:enderEmit/n:xMun", ns)}/{Valor(infNFe, "n:emit/n:enderEmit/n:UF", ns)}");
        sb.AppendLine($"Número: {Valor(infNFe, "n:ide/n:nNF", ns)}  Série: {Valor(infNFe, "n:ide/n:serie", ns)}  Emissão: {Valor(infNFe, "n:ide/n:dhEmi", ns)}");
        sb.AppendLine($"Chave de acesso: {string.Join(" ", chave.Chunk(4).Select(c => new string(c)))}");

        var infProt = doc.SelectSingleNode("//n:protNFe/n:infProt", ns);
        sb.AppendLine(infProt != null
            ? $"Protocolo de autorização: {Valor(infProt, "n:nProt", ns)} {Valor(infProt, "n:dhRecbto", ns)}"
            : Valor(infNFe, "n:ide/n:tpEmis", ns) == "1"
                ? "SEM PROTOCOLO DE AUTORIZAÇÃO"
                : "EMITIDA EM CONTINGÊNCIA");

        var dest = infNFe.SelectSingleNode("n:dest", ns);
        if (dest != null)
            sb.AppendLine($"Destinatário: {Valor(dest, "n:xNome", ns)}  CNPJ/CPF: {Valor(dest, "n:CNPJ", ns) ?? Valor(dest, "n:CPF", ns)}");

        sb.AppendLine("Itens:");
        foreach (XmlNode det in infNFe.SelectNodes("n:det", ns)!)
        {
            sb.AppendLine($"  {det.Attributes?["nItem"]?.Value,3} {Valor(det, "n:prod/n:cProd", ns)} {Valor(det, "n:prod/n:xProd", ns)}  "
                + $"{Valor(det, "n:prod/n:qCom", ns)} {Valor(det, "n:prod/n:uCom", ns)} x {Valor(det, "n:prod/n:vUnCom", ns)} = {Valor(det, "n:prod/n:vProd", ns)}");
        }

        sb.AppendLine($"Valor dos produtos: {Valor(infNFe, "n:total/n:ICMSTot/n:vProd", ns)}  Desconto: {Valor(infNFe, "n:total/n:ICMSTot/n:vDesc", ns)}");
        sb.AppendLine($"Valor total: {Valor(infNFe, "n:total/n:ICMSTot/n:vNF", ns)}");
        foreach (XmlNode pag in infNFe.SelectNodes("n:pag/n:detPag", ns)!)
            sb.AppendLine($"Pagamento {Valor(pag, "n:tPag", ns)}: {Valor(pag, "n:vPag", ns)}");

        var qrCode = doc.SelectSingleNode("//n:infNFeSupl/n:qrCode", ns)?.InnerText;
        if (!string.IsNullOrEmpty(qrCode))
            sb.AppendLine($"QR Code: {qrCode}");
    }

    private static int Erro(int codigo, string mensagem)
    {
        System.Console.Error.WriteLine(mensagem);
        return codigo;
    }

    private static string? Valor(XmlNode no, string caminho, XmlNamespaceManager ns) => no.SelectSingleNode(caminho, ns)?.InnerText;

    private static string? Texto(JsonElement config, string nome)
        => config.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0 ? v.GetString() : null;

    private static int? Inteiro(JsonElement config, string nome)
        => config.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static bool Logico(JsonElement config, string nome)
        => config.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.True;
}
