// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// os web services da NF-e/NFC-e. Cada serviço monta o XML do pedido (assinado quando o leiaute
// pede) e Executar() o entrega à SefazSimulada, que responde como a SEFAZ a partir do pedido,
// pois a SEFAZ real não é alcançável daqui. A Autorizacao põe na NFC-e o QR Code (infNFeSupl) com
// o CSC da Configuracao e os endereços do stand-in.
using System.Xml;
using Evvinor.Business.DFe.Xml;
using Evvinor.Business.DFe.Xml.NFe;
using Evvinor.Business.Security;

namespace Evvinor.Business.DFe.Servicos.NFe;

/// <summary>tpEvento.</summary>
public enum TipoEventoNFe
{
    CartaCorrecao = 110110,
    Cancelamento = 110111
}

/// <summary>Forma comum: pedido + configuração no construtor, Executar(), Result e RetornoWSXML.</summary>
public abstract class ServicoSefaz<TResultado> where TResultado : class
{
    private protected ServicoSefaz(XmlDocument conteudoXML, Configuracao configuracao)
    {
        ConteudoXML = conteudoXML;
        Configuracao = configuracao;
    }

    public Configuracao Configuracao { get; }

    /// <summary>XML do pedido, como é transmitido.</summary>
    public XmlDocument ConteudoXML { get; }

    /// <summary>XML devolvido pela SEFAZ.</summary>
    public XmlDocument RetornoWSXML { get; private set; }

    public TResultado Result { get; private set; }

    /// <summary>Transmite o pedido; sem comunicação lança HttpRequestException.</summary>
    public void Executar()
    {
        var retorno = new XmlDocument();
        retorno.LoadXml(SefazSimulada.Atender(ConteudoXML.OuterXml));
        RetornoWSXML = retorno;
        Result = Ler(retorno.DocumentElement);
    }

    private protected abstract TResultado Ler(XmlElement retorno);

    private protected static XmlDocument Assinar(XmlDocument doc, string elementoAssinado, Configuracao configuracao)
    {
        foreach (var el in doc.GetElementsByTagName(elementoAssinado, XmlGerador.NsNFe).Cast<XmlElement>().ToList())
        {
            if (AssinaturaDigital.Localizar(el) == null)
                AssinaturaDigital.Assinar(el, configuracao?.CertificadoDigital);
        }
        return doc;
    }
}

/// <summary>
/// NFeAutorizacao4: envia o lote de NF-e/NFC-e, assinando cada infNFe ainda sem assinatura. A NFC-e
/// (mod 65) sem infNFeSupl recebe o QR Code versão 2 (com o CSC da configuração; em contingência
/// off-line, tpEmis 9, também o dia, o vNF e o DigestValue da assinatura).
/// </summary>
public class Autorizacao : ServicoSefaz<RetEnviNFe>
{
    public Autorizacao(EnviNFe enviNFe, Configuracao configuracao)
        : base(IncluirQrCode(Assinar(XmlGerador.Gerar(enviNFe, "enviNFe"), "infNFe", configuracao), configuracao), configuracao)
    {
    }

    /// <summary>
    /// Reenvio de um XML já montado (por exemplo a NFC-e emitida em contingência): aceita um enviNFe
    /// ou uma NFe, que vai num lote síncrono; a assinatura existente é mantida.
    /// </summary>
    public Autorizacao(string conteudoXML, Configuracao configuracao)
        : base(IncluirQrCode(Assinar(Lote(conteudoXML), "infNFe", configuracao), configuracao), configuracao)
    {
    }

    /// <summary>O enviNFe assinado (o mesmo documento que Executar transmite).</summary>
    public XmlDocument ConteudoXMLAssinado => ConteudoXML;

    private static XmlDocument Lote(string conteudoXML)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(conteudoXML);
        if (doc.DocumentElement!.LocalName == "enviNFe")
            return doc;

        var lote = XmlGerador.Gerar(new EnviNFe { IdLote = DateTime.Now.ToString("yyyyMMddHHmmss") }, "enviNFe");
        var nfe = doc.GetElementsByTagName("NFe", XmlGerador.NsNFe).Cast<XmlNode>().FirstOrDefault()
            ?? throw new ArgumentException("O XML não contém o elemento NFe.", nameof(conteudoXML));
        lote.DocumentElement!.AppendChild(lote.ImportNode(nfe, true));
        return XmlGerador.Reler(lote);
    }

    private static XmlDocument IncluirQrCode(XmlDocument doc, Configuracao configuracao)
    {
        foreach (var nfe in doc.GetElementsByTagName("NFe", XmlGerador.NsNFe).Cast<XmlElement>().ToList())
        {
            string Texto(string caminho) => nfe.SelectSingleNode(
                string.Join("/", caminho.Split('/').Select(n => $"*[local-name()='{n}']")))?.InnerText;
            if (Texto("infNFe/ide/mod") != "65" || Texto("infNFeSupl") != null)
                continue;

            var chave = ((XmlElement)nfe.SelectSingleNode("*[local-name()='infNFe']")!).GetAttribute("Id")[3..];
            var p = $"{chave}|2|{Texto("infNFe/ide/tpAmb")}";
            if (Texto("infNFe/ide/tpEmis") == "9")
            {
                var dia = DateTimeOffset.Parse(Texto("infNFe/ide/dhEmi"), System.Globalization.CultureInfo.InvariantCulture).ToString("dd");
                var digest = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(Texto("Signature/SignedInfo/Reference/DigestValue") ?? "")).ToLowerInvariant();
                p += $"|{dia}|{Texto("infNFe/total/ICMSTot/vNF")}|{digest}";
            }
            p += $"|{configuracao?.CSCIDToken ?? 0}";
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(p + configuracao?.CSC)));

            var supl = doc.CreateElement("infNFeSupl", XmlGerador.NsNFe);
            supl.AppendChild(doc.CreateElement("qrCode", XmlGerador.NsNFe)).InnerText = $"{SefazSimulada.UrlQrCode}?p={p}|{hash}";
            supl.AppendChild(doc.CreateElement("urlChave", XmlGerador.NsNFe)).InnerText = SefazSimulada.UrlChave;
            nfe.InsertAfter(supl, nfe.SelectSingleNode("*[local-name()='infNFe']"));
        }
        return doc;
    }

    private protected override RetEnviNFe Ler(XmlElement retorno)
    {
        var ret = RetornoSefaz.Ler<RetEnviNFe>(retorno);
        var nRec = RetornoSefaz.Filho(retorno.SelectSingleNode("*[local-name()='infRec']"), "nRec");
        ret.InfRec = nRec == null ? null : new InfRec { NRec = nRec };
        return ret;
    }
}

/// <summary>NFeRetAutorizacao4: resultado do lote pelo recibo.</summary>
public class RetAutorizacao : ServicoSefaz<RetConsReciNFe>
{
    public RetAutorizacao(ConsReciNFe consReciNFe, Configuracao configuracao)
        : base(XmlGerador.Gerar(consReciNFe, "consReciNFe"), configuracao)
    {
    }

    private protected override RetConsReciNFe Ler(XmlElement retorno) => RetornoSefaz.Ler<RetConsReciNFe>(retorno);
}

/// <summary>NFeConsultaProtocolo4: situação da chave, com protNFe e eventos registrados.</summary>
public class ConsultaProtocolo : ServicoSefaz<RetConsSitNFe>
{
    public ConsultaProtocolo(ConsSitNFe consSitNFe, Configuracao configuracao)
        : base(XmlGerador.Gerar(consSitNFe, "consSitNFe"), configuracao)
    {
    }

    private protected override RetConsSitNFe Ler(XmlElement retorno) => RetornoSefaz.Ler<RetConsSitNFe>(retorno);
}

/// <summary>NFeStatusServico4.</summary>
public class StatusServico : ServicoSefaz<RetConsStatServ>
{
    public StatusServico(ConsStatServ consStatServ, Configuracao configuracao)
        : base(XmlGerador.Gerar(consStatServ, "consStatServ"), configuracao)
    {
    }

    private protected override RetConsStatServ Ler(XmlElement retorno) => RetornoSefaz.Ler<RetConsStatServ>(retorno);
}

/// <summary>CadConsultaCadastro4.</summary>
public class ConsultaCadastro : ServicoSefaz<RetConsCad>
{
    public ConsultaCadastro(ConsCad consCad, Configuracao configuracao)
        : base(XmlGerador.Gerar(consCad, "ConsCad"), configuracao)
    {
    }

    private protected override RetConsCad Ler(XmlElement retorno)
    {
        var infCons = retorno.SelectSingleNode("*[local-name()='infCons']");
        var ret = RetornoSefaz.Ler<RetConsCad>(infCons);
        foreach (XmlNode cad in infCons!.SelectNodes("*[local-name()='infCad']")!)
        {
            int.TryParse(RetornoSefaz.Filho(cad, "cSit"), out var cSit);
            ret.InfCad.Add(new InfCad
            {
                IE = RetornoSefaz.Filho(cad, "IE"),
                CNPJ = RetornoSefaz.Filho(cad, "CNPJ"),
                CPF = RetornoSefaz.Filho(cad, "CPF"),
                UF = RetornoSefaz.Filho(cad, "UF"),
                CSit = cSit,
                XNome = RetornoSefaz.Filho(cad, "xNome")
            });
        }
        return ret;
    }
}

/// <summary>NFeRecepcaoEvento4: assina e envia os eventos do lote.</summary>
public class RecepcaoEvento : ServicoSefaz<RetEnvEvento>
{
    public RecepcaoEvento(EnvEvento envEvento, Configuracao configuracao)
        : base(Assinar(XmlGerador.Gerar(envEvento, "envEvento"), "infEvento", configuracao), configuracao)
    {
    }

    /// <summary>Um procEventoNFe por evento registrado (cStat 135, 136 ou 155).</summary>
    public List<ProcEventoNFe> ProcEventoNFeResult
    {
        get
        {
            if (RetornoWSXML == null)
                return null;

            var lista = new List<ProcEventoNFe>();
            foreach (XmlElement ret in RetornoWSXML.GetElementsByTagName("retEvento", XmlGerador.NsNFe))
            {
                var inf = ret.SelectSingleNode("*[local-name()='infEvento']");
                if (RetornoSefaz.Filho(inf, "cStat") is not ("135" or "136" or "155"))
                    continue;

                var evento = ConteudoXML.GetElementsByTagName("evento", XmlGerador.NsNFe).Cast<XmlElement>().FirstOrDefault(e =>
                {
                    var infEvento = e.SelectSingleNode("*[local-name()='infEvento']");
                    return RetornoSefaz.Filho(infEvento, "chNFe") == RetornoSefaz.Filho(inf, "chNFe")
                        && RetornoSefaz.Filho(infEvento, "tpEvento") == RetornoSefaz.Filho(inf, "tpEvento")
                        && RetornoSefaz.Filho(infEvento, "nSeqEvento") == RetornoSefaz.Filho(inf, "nSeqEvento");
                });
                if (evento != null)
                    lista.Add(new ProcEventoNFe(evento, ret));
            }
            return lista;
        }
    }

    private protected override RetEnvEvento Ler(XmlElement retorno)
    {
        var ret = RetornoSefaz.Ler<RetEnvEvento>(retorno);
        foreach (XmlNode inf in retorno.SelectNodes("*[local-name()='retEvento']/*[local-name()='infEvento']")!)
        {
            var infEvento = RetornoSefaz.Ler<RetEventoInfEvento>(inf);
            infEvento.NProt = RetornoSefaz.Filho(inf, "nProt");
            ret.RetEvento.Add(new RetEvento { InfEvento = infEvento });
        }
        return ret;
    }
}

/// <summary>NFeInutilizacao4: assina e envia a inutilização da faixa.</summary>
public class Inutilizacao : ServicoSefaz<RetInutNFe>
{
    public Inutilizacao(InutNFe inutNFe, Configuracao configuracao)
        : base(Assinar(XmlGerador.Gerar(inutNFe, "inutNFe"), "infInut", configuracao), configuracao)
    {
    }

    /// <summary>O ProcInutNFe quando a inutilização foi homologada (cStat 102); senão nulo.</summary>
    public ProcInutNFe ProcInutNFeResult => Result?.InfInut?.CStat == 102
        ? new ProcInutNFe(ConteudoXML.DocumentElement, RetornoWSXML.DocumentElement)
        : null;

    private protected override RetInutNFe Ler(XmlElement retorno)
    {
        var inf = retorno.SelectSingleNode("*[local-name()='infInut']");
        var infInut = RetornoSefaz.Ler<RetInutNFeInfInut>(inf);
        infInut.NProt = RetornoSefaz.Filho(inf, "nProt");
        return new RetInutNFe { InfInut = infInut };
    }
}
