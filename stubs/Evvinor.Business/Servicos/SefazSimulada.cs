// Stand-in da SEFAZ (os web services da NF-e/NFC-e, que não são alcançáveis daqui), parte do
// stand-in da biblioteca Evvinor.Business. Responde a partir do pedido, com os códigos do leiaute:
// autoriza a NF-e bem formada e assinada (100, com protocolo), rejeita a malformada com código e
// motivo, registra cancelamento, carta de correção e inutilização, e responde às consultas com o
// que registrou (em memória, enquanto o processo vive). O QR Code da NFC-e aponta para endereços
// deste stand-in (UrlQrCode, UrlChave), não para o portal da SEFAZ da UF. Com a variável de ambiente
// EVVINOR_SEFAZ_INACESSIVEL=1, todo serviço falha como sem comunicação (HttpRequestException).
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml;
using Evvinor.Business.DFe.Xml;
using Evvinor.Business.DFe.Xml.NFe;
using Evvinor.Business.Security;

namespace Evvinor.Business.DFe.Servicos;

internal static class SefazSimulada
{
    public const string VariavelInacessivel = "EVVINOR_SEFAZ_INACESSIVEL";
    /// <summary>Endereços de consulta da NFC-e deste stand-in (postos no QR Code; nada os chama).</summary>
    public const string UrlQrCode = "http://127.0.0.1/sefaz-substituta/nfce/qrcode";
    public const string UrlChave = "http://127.0.0.1/sefaz-substituta/nfce/consulta";
    private const string VerAplic = "SEFAZ-STANDIN";
    private const string Ns = XmlGerador.NsNFe;

    private static readonly object Trava = new();
    private static readonly Dictionary<string, Nota> Notas = new();
    private static readonly Dictionary<string, List<XmlElement>> Lotes = new();
    private static readonly List<(string Doc, string Mod, int Serie, int Ini, int Fim)> Inutilizadas = new();
    /// <summary>
    /// Receipt and protocol numbers come from this counter, seeded from the clock rather than from
    /// a SEFAZ sequence, so they mean nothing outside this process.
    /// </summary>
    private static long _sequencia = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100_000_000L * 10;

    private sealed class Nota
    {
        public string Chave, NProt;
        public XmlElement ProtNFe, Emit;
        public bool Cancelada;
        public readonly List<XmlElement> ProcEventos = new();

        public string Doc => Chave.Substring(6, 14);
        public string Mod => Chave.Substring(20, 2);
        public int Serie => int.Parse(Chave.Substring(22, 3));
        public int NNF => int.Parse(Chave.Substring(25, 9));
    }

    public static string Atender(string pedido)
    {
        var inacessivel = Environment.GetEnvironmentVariable(VariavelInacessivel);
        if (!string.IsNullOrEmpty(inacessivel) && inacessivel != "0")
        {
            throw new HttpRequestException("Não foi possível conectar ao web service da SEFAZ.",
                new SocketException((int)SocketError.HostUnreachable));
        }

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(pedido);
        var raiz = doc.DocumentElement!;
        XmlElement resposta;
        lock (Trava)
        {
            resposta = raiz.LocalName switch
            {
                "enviNFe" => Autorizar(raiz),
                "consReciNFe" => ConsultarRecibo(raiz),
                "consSitNFe" => ConsultarSituacao(raiz),
                "consStatServ" => Status(raiz),
                "envEvento" => RegistrarEventos(raiz),
                "inutNFe" => Inutilizar(raiz),
                "ConsCad" => ConsultarCadastro(raiz),
                _ => throw new InvalidOperationException($"Serviço desconhecido para o pedido '{raiz.LocalName}'.")
            };
        }
        return resposta.OuterXml;
    }

    private static XmlElement Autorizar(XmlElement lote)
    {
        var nfes = Filhos(lote, "NFe");
        var ide = nfes.Count > 0 ? Caminho(nfes[0], "infNFe/ide") : null;
        var tpAmb = Texto(ide, "tpAmb") ?? "2";
        var cUF = Texto(ide, "cUF") ?? "";

        // Only a fixed list of paths is checked for presence, plus whether serie, nNF and dhEmi
        // parse. The real SEFAZ validates the whole lote against the layout's XSD before answering
        // 225, so a lote it would reject can pass here.
        if (lote.GetAttribute("versao") != "4.00" || Texto(lote, "idLote") == null || nfes.Count is 0 or > 50 || nfes.Any(FaltaCampoObrigatorio))
        {
            return E("retEnviNFe", ("@versao", "4.00"), ("tpAmb", tpAmb), ("verAplic", VerAplic), ("cStat", "225"),
                ("xMotivo", "Rejeição: Falha no Schema XML do lote de NFe"), ("cUF", cUF), ("dhRecbto", Agora()));
        }

        // Each NF-e is judged at once, even when the lote is asynchronous, and its protNFe is
        // stored under the receipt. A later consReciNFe therefore finds the lote either processed
        // (104) or missing (106), and never gets cStat 105 (lote em processamento) as it can from
        // the real SEFAZ.
        var prots = nfes.Select(Processar).ToList();
        if (Texto(lote, "indSinc") == "1")
        {
            return E("retEnviNFe", ("@versao", "4.00"), ("tpAmb", tpAmb), ("verAplic", VerAplic), ("cStat", "104"),
                ("xMotivo", "Lote processado"), ("cUF", cUF), ("dhRecbto", Agora()), prots);
        }

        var nRec = $"{cUF}{Interlocked.Increment(ref _sequencia):D13}";
        Lotes[nRec] = prots;
        return E("retEnviNFe", ("@versao", "4.00"), ("tpAmb", tpAmb), ("verAplic", VerAplic), ("cStat", "103"),
            ("xMotivo", "Lote recebido com sucesso"), ("cUF", cUF), ("dhRecbto", Agora()),
            E("infRec", ("nRec", nRec), ("tMed", "1")));
    }

    private static bool FaltaCampoObrigatorio(XmlElement nfe)
    {
        string[] obrigatorios =
        {
            "infNFe/ide/cUF", "infNFe/ide/cNF", "infNFe/ide/natOp", "infNFe/ide/mod", "infNFe/ide/serie", "infNFe/ide/nNF",
            "infNFe/ide/dhEmi", "infNFe/ide/tpEmis", "infNFe/ide/cDV", "infNFe/ide/tpAmb", "infNFe/emit/xNome",
            "infNFe/emit/enderEmit", "infNFe/emit/CRT", "infNFe/det/prod/vProd", "infNFe/det/imposto",
            "infNFe/total/ICMSTot/vProd", "infNFe/total/ICMSTot/vNF", "infNFe/transp/modFrete", "infNFe/pag/detPag/vPag"
        };
        var inf = Caminho(nfe, "infNFe");
        return inf == null || !inf.HasAttribute("Id")
            || obrigatorios.Any(c => Caminho(nfe, c) == null)
            || Caminho(nfe, "infNFe/emit/CNPJ") == null && Caminho(nfe, "infNFe/emit/CPF") == null
            || !int.TryParse(Texto(nfe, "infNFe/ide/serie"), out _) || !int.TryParse(Texto(nfe, "infNFe/ide/nNF"), out _)
            || !DateTimeOffset.TryParse(Texto(nfe, "infNFe/ide/dhEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>Valida uma NF-e do lote e devolve o seu protNFe (autorizada ou rejeitada).</summary>
    private static XmlElement Processar(XmlElement nfe)
    {
        var inf = Caminho(nfe, "infNFe")!;
        var id = inf.GetAttribute("Id");
        var chave = id.StartsWith("NFe") ? id[3..] : id;
        var tpAmb = Texto(inf, "ide/tpAmb");
        var digVal = Texto(AssinaturaDigital.Localizar(inf), "SignedInfo/Reference/DigestValue");

        XmlElement Prot(string cStat, string xMotivo, string nProt = null) =>
            E("protNFe", ("@versao", "4.00"),
                E("infProt", ("@Id", nProt == null ? null : "ID" + nProt), ("tpAmb", tpAmb), ("verAplic", VerAplic), ("chNFe", chave),
                    ("dhRecbto", Agora()), ("nProt", nProt), ("digVal", digVal), ("cStat", cStat), ("xMotivo", xMotivo)));

        // Before code 100, only the checks that follow are applied: the signature against the
        // KeyInfo certificate, the key and its check digit, two totals, duplicity and
        // inutilização. The real SEFAZ applies many more rejection rules before authorizing.
        if (!AssinaturaDigital.Verificar(inf))
            return Prot("297", "Rejeição: Assinatura difere do calculado");

        var composta = ChaveAcesso.Montar(
            Inteiro(inf, "ide/cUF"), DateTimeOffset.Parse(Texto(inf, "ide/dhEmi"), CultureInfo.InvariantCulture),
            Texto(inf, "emit/CNPJ") ?? Texto(inf, "emit/CPF"), Inteiro(inf, "ide/mod"), Inteiro(inf, "ide/serie"),
            Inteiro(inf, "ide/nNF"), Inteiro(inf, "ide/tpEmis"), Texto(inf, "ide/cNF"));
        if (chave.Length != 44 || chave[..43] != composta[..43])
            return Prot("502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        if (chave[43] != composta[43] || Texto(inf, "ide/cDV") != chave[43..])
            return Prot("253", "Rejeição: Digito Verificador da chave de acesso composta inválida");

        var somaItens = Filhos(inf, "det").Where(d => Texto(d, "prod/indTot") != "0").Sum(d => Valor(d, "prod/vProd"));
        if (Math.Abs(somaItens - Valor(inf, "total/ICMSTot/vProd")) > 0.005m)
            return Prot("564", "Rejeição: Total do Produto / Serviço difere do somatório dos itens");

        var t = Caminho(inf, "total/ICMSTot");
        var vNF = Valor(t, "vProd") - Valor(t, "vDesc") - Valor(t, "vICMSDeson") + Valor(t, "vST") + Valor(t, "vFCPST")
            + Valor(t, "vFrete") + Valor(t, "vSeg") + Valor(t, "vOutro") + Valor(t, "vII") + Valor(t, "vIPI") + Valor(t, "vIPIDevol");
        if (Math.Abs(vNF - Valor(t, "vNF")) > 0.005m)
            return Prot("610", "Rejeição: Total da NF difere do somatório dos Valores compõe o valor Total da NF");

        if (Notas.TryGetValue(chave, out var existente))
            return Prot("204", $"Rejeição: Duplicidade de NF-e [nProt:{existente.NProt}]");

        var nova = new Nota { Chave = chave };
        var mesmoNumero = Notas.Values.FirstOrDefault(n => n.Doc == nova.Doc && n.Mod == nova.Mod && n.Serie == nova.Serie && n.NNF == nova.NNF);
        if (mesmoNumero != null)
            return Prot("539", $"Rejeição: Duplicidade de NF-e com diferença na Chave de Acesso [chNFe:{mesmoNumero.Chave}]");

        if (Inutilizadas.Any(i => i.Doc == nova.Doc && i.Mod == nova.Mod && i.Serie == nova.Serie && nova.NNF >= i.Ini && nova.NNF <= i.Fim))
            return Prot("206", "Rejeição: NF-e já está inutilizada na Base de dados da SEFAZ");

        nova.NProt = Protocolo(chave[..2]);
        nova.ProtNFe = Prot("100", "Autorizado o uso da NF-e", nova.NProt);
        nova.Emit = Caminho(inf, "emit");
        Notas[chave] = nova;
        return nova.ProtNFe;
    }

    private static XmlElement ConsultarRecibo(XmlElement pedido)
    {
        var nRec = Texto(pedido, "nRec") ?? "";
        var achou = Lotes.TryGetValue(nRec, out var prots);
        return E("retConsReciNFe", ("@versao", "4.00"), ("tpAmb", Texto(pedido, "tpAmb")), ("verAplic", VerAplic), ("nRec", nRec),
            ("cStat", achou ? "104" : "106"), ("xMotivo", achou ? "Lote processado" : "Lote não localizado"),
            ("cUF", nRec.Length >= 2 ? nRec[..2] : null), ("dhRecbto", Agora()), prots);
    }

    private static XmlElement ConsultarSituacao(XmlElement pedido)
    {
        var chave = Texto(pedido, "chNFe") ?? "";
        string cStat, xMotivo;
        Notas.TryGetValue(chave, out var nota);
        if (chave.Length != 44 || !chave.All(char.IsDigit))
            (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML");
        else if (ChaveAcesso.DigitoVerificador(chave[..43]) != chave[43] - '0')
            (cStat, xMotivo) = ("236", "Rejeição: Chave de Acesso com dígito verificador inválido");
        else if (nota == null)
            (cStat, xMotivo) = ("217", "Rejeição: NF-e não consta na base de dados da SEFAZ");
        else if (nota.Cancelada)
            (cStat, xMotivo) = ("101", "Cancelamento de NF-e homologado");
        else
            (cStat, xMotivo) = ("100", "Autorizado o uso da NF-e");

        return E("retConsSitNFe", ("@versao", "4.00"), ("tpAmb", Texto(pedido, "tpAmb")), ("verAplic", VerAplic),
            ("cStat", cStat), ("xMotivo", xMotivo), ("cUF", chave.Length >= 2 ? chave[..2] : null), ("dhRecbto", Agora()),
            ("chNFe", chave), nota?.ProtNFe, nota?.ProcEventos);
    }

    /// <summary>
    /// This always answers 107. The real service can also answer 108 or 109 when it is paralysed,
    /// and this stub never produces those codes; the environment variable makes it throw instead.
    /// </summary>
    private static XmlElement Status(XmlElement pedido)
        => E("retConsStatServ", ("@versao", "4.00"), ("tpAmb", Texto(pedido, "tpAmb")), ("verAplic", VerAplic), ("cStat", "107"),
            ("xMotivo", "Serviço em Operação"), ("cUF", Texto(pedido, "cUF")), ("dhRecbto", Agora()), ("tMed", "1"));

    private static XmlElement RegistrarEventos(XmlElement lote)
    {
        var eventos = Filhos(lote, "evento");
        var cOrgao = Texto(lote, "evento/infEvento/cOrgao");
        var tpAmb = Texto(lote, "evento/infEvento/tpAmb");
        if (Texto(lote, "idLote") == null || eventos.Count is 0 or > 20)
        {
            return E("retEnvEvento", ("@versao", "1.00"), ("idLote", Texto(lote, "idLote")), ("tpAmb", tpAmb), ("verAplic", VerAplic),
                ("cOrgao", cOrgao), ("cStat", "215"), ("xMotivo", "Rejeição: Falha no schema XML"));
        }

        return E("retEnvEvento", ("@versao", "1.00"), ("idLote", Texto(lote, "idLote")), ("tpAmb", tpAmb), ("verAplic", VerAplic),
            ("cOrgao", cOrgao), ("cStat", "128"), ("xMotivo", "Lote de Evento Processado"), eventos.Select(RegistrarEvento).ToList());
    }

    /// <summary>Valida um evento contra a NF-e registrada; registrado, guarda o procEventoNFe na nota.</summary>
    private static XmlElement RegistrarEvento(XmlElement evento)
    {
        var inf = Caminho(evento, "infEvento");
        var chave = Texto(inf, "chNFe") ?? "";
        var tpEvento = Texto(inf, "tpEvento");
        var seq = Texto(inf, "nSeqEvento");

        XmlElement Ret(string cStat, string xMotivo, string nProt = null) =>
            E("retEvento", ("@versao", "1.00"),
                E("infEvento", ("@Id", nProt == null ? null : "ID" + nProt), ("tpAmb", Texto(inf, "tpAmb")), ("verAplic", VerAplic),
                    ("cOrgao", Texto(inf, "cOrgao")), ("cStat", cStat), ("xMotivo", xMotivo), ("chNFe", chave), ("tpEvento", tpEvento),
                    ("xEvento", Texto(inf, "detEvento/descEvento")), ("nSeqEvento", seq), ("dhRegEvento", Agora()), ("nProt", nProt)));

        if (inf == null || !AssinaturaDigital.Verificar(inf))
            return Ret("297", "Rejeição: Assinatura difere do calculado");
        if (!Notas.TryGetValue(chave, out var nota))
            return Ret("494", "Rejeição: Chave de Acesso inexistente");
        if ((Texto(inf, "CNPJ") ?? Texto(inf, "CPF") ?? "").PadLeft(14, '0') != nota.Doc)
            return Ret("574", "Rejeição: O autor do evento diverge do emissor da NF-e");
        if (nota.ProcEventos.Any(p => Texto(p, "evento/infEvento/tpEvento") == tpEvento && Texto(p, "evento/infEvento/nSeqEvento") == seq))
            return Ret("573", "Rejeição: Duplicidade de evento");

        var cancelamento = tpEvento == ((int)NFe.TipoEventoNFe.Cancelamento).ToString();
        // No deadline is checked here, so a cancellation is accepted at any time after
        // authorization. The real SEFAZ rejects a cancellation requested after the legal term.
        if (cancelamento && Texto(inf, "detEvento/nProt") != nota.NProt)
            return Ret("222", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
        if (nota.Cancelada)
            return Ret("218", "Rejeição: NF-e já está cancelada na base de dados da SEFAZ");
        // Only cancellation and carta de correção are registered here. Any other tpEvento of the
        // layout gets 490, even where the real SEFAZ would register it.
        if (!cancelamento && tpEvento != ((int)NFe.TipoEventoNFe.CartaCorrecao).ToString())
            return Ret("490", "Rejeição: Tipo do evento não previsto");

        var ret = Ret("135", "Evento registrado e vinculado a NF-e", Protocolo(chave[..2]));
        nota.ProcEventos.Add(ProcEventoNFe.Distribuicao("procEventoNFe", "1.00", evento, ret).DocumentElement);
        nota.Cancelada |= cancelamento;
        return ret;
    }

    private static XmlElement Inutilizar(XmlElement pedido)
    {
        var inf = Caminho(pedido, "infInut");
        var doc = (Texto(inf, "CNPJ") ?? Texto(inf, "CPF") ?? "").PadLeft(14, '0');
        var mod = Texto(inf, "mod");
        int.TryParse(Texto(inf, "serie"), out var serie);
        int.TryParse(Texto(inf, "nNFIni"), out var ini);
        int.TryParse(Texto(inf, "nNFFin"), out var fim);

        XmlElement Ret(string cStat, string xMotivo, string nProt = null) =>
            E("retInutNFe", ("@versao", "4.00"),
                E("infInut", ("@Id", nProt == null ? null : "ID" + nProt), ("tpAmb", Texto(inf, "tpAmb")), ("verAplic", VerAplic),
                    ("cStat", cStat), ("xMotivo", xMotivo), ("cUF", Texto(inf, "cUF")), ("ano", Texto(inf, "ano")),
                    ("CNPJ", Texto(inf, "CNPJ")), ("CPF", Texto(inf, "CPF")), ("mod", mod), ("serie", Texto(inf, "serie")),
                    ("nNFIni", Texto(inf, "nNFIni")), ("nNFFin", Texto(inf, "nNFFin")), ("dhRecbto", Agora()), ("nProt", nProt)));

        if (inf == null || !AssinaturaDigital.Verificar(inf))
            return Ret("297", "Rejeição: Assinatura difere do calculado");
        if (ini <= 0 || fim < ini)
            return Ret("215", "Rejeição: Falha no schema XML");
        if (Notas.Values.Any(n => n.Doc == doc && n.Mod == mod && n.Serie == serie && n.NNF >= ini && n.NNF <= fim))
            return Ret("241", "Rejeição: Um número da faixa já foi utilizado");
        if (Inutilizadas.Any(i => i.Doc == doc && i.Mod == mod && i.Serie == serie && ini <= i.Fim && fim >= i.Ini))
            return Ret("256", "Rejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ");

        Inutilizadas.Add((doc, mod, serie, ini, fim));
        return Ret("102", "Inutilização de número homologado", Protocolo(Texto(inf, "cUF")));
    }

    /// <summary>O cadastro conhecido é o dos emitentes das NF-e que esta SEFAZ autorizou.</summary>
    private static XmlElement ConsultarCadastro(XmlElement pedido)
    {
        var inf = Caminho(pedido, "infCons");
        var uf = Texto(inf, "UF");
        var cnpj = Texto(inf, "CNPJ");
        var cpf = Texto(inf, "CPF");
        var ie = Texto(inf, "IE");
        var emit = Notas.Values.Select(n => n.Emit).FirstOrDefault(e =>
            Texto(e, "enderEmit/UF") == uf
            && (cnpj != null && Texto(e, "CNPJ") == cnpj || cpf != null && Texto(e, "CPF") == cpf || ie != null && Texto(e, "IE") == ie));

        var infCad = emit == null ? null : E("infCad", ("IE", Texto(emit, "IE")), ("CNPJ", Texto(emit, "CNPJ")), ("CPF", Texto(emit, "CPF")),
            ("UF", uf), ("cSit", "1"), ("indCredNFe", "1"), ("indCredCTe", "4"), ("xNome", Texto(emit, "xNome")), ("xFant", Texto(emit, "xFant")));
        return E("retConsCad", ("@versao", "2.00"),
            E("infCons", ("verAplic", VerAplic), ("cStat", emit == null ? "259" : "111"),
                ("xMotivo", emit == null ? "Rejeição: CNPJ da consulta não cadastrado como contribuinte na UF" : "Consulta cadastro com uma ocorrência"),
                ("UF", uf), ("IE", ie), ("CNPJ", cnpj), ("CPF", cpf), ("dhCons", Agora()), ("cUF", Enum.TryParse<UFBrasil>(uf, out var cUF) ? ((int)cUF).ToString() : null),
                infCad));
    }

    /// <summary>Protocolo de 15 dígitos: tipo do autorizador (1), cUF, ano e sequência.</summary>
    private static string Protocolo(string cUF) => $"1{cUF}{DateTime.Now:yy}{Interlocked.Increment(ref _sequencia) % 10_000_000_000L:D10}";

    private static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Elemento no namespace da NF-e. Conteúdo: ("nome", valor) vira filho com texto (nulo fica de
    /// fora), ("@nome", valor) vira atributo, e nós ou listas de nós são copiados.
    /// </summary>
    private static XmlElement E(string nome, params object[] conteudo)
    {
        var doc = new XmlDocument();
        var el = doc.CreateElement(nome, Ns);
        doc.AppendChild(el);
        foreach (var item in conteudo)
        {
            switch (item)
            {
                case ValueTuple<string, string> (_, null):
                    break;
                case ValueTuple<string, string> (var n, var v) when n.StartsWith('@'):
                    el.SetAttribute(n[1..], v);
                    break;
                case ValueTuple<string, string> (var n, var v):
                    el.AppendChild(doc.CreateElement(n, Ns)).InnerText = v;
                    break;
                case XmlNode no:
                    el.AppendChild(doc.ImportNode(no, true));
                    break;
                case IEnumerable<XmlElement> nos:
                    foreach (var no in nos)
                        el.AppendChild(doc.ImportNode(no, true));
                    break;
            }
        }
        return el;
    }

    private static XmlElement Caminho(XmlNode no, string caminho)
        => no?.SelectSingleNode(string.Join("/", caminho.Split('/').Select(p => $"*[local-name()='{p}']"))) as XmlElement;

    private static string Texto(XmlNode no, string caminho) => Caminho(no, caminho)?.InnerText;

    private static int Inteiro(XmlNode no, string caminho) => int.TryParse(Texto(no, caminho), out var v) ? v : 0;

    private static decimal Valor(XmlNode no, string caminho)
        => decimal.TryParse(Texto(no, caminho), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    private static List<XmlElement> Filhos(XmlNode no, string nome)
        => no.SelectNodes($"*[local-name()='{nome}']")!.Cast<XmlElement>().ToList();
}
