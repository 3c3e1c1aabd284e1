// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// retornos dos web services (o Result de cada serviço), lidos do XML de resposta, e os XML de
// distribuição (procEventoNFe, ProcInutNFe).
using System.Xml;

namespace Evvinor.Business.DFe.Xml.NFe;

/// <summary>cStat e xMotivo de um retorno da SEFAZ.</summary>
public class RetornoSefaz
{
    public int CStat { get; set; }
    public string XMotivo { get; set; }

    internal static T Ler<T>(XmlNode no) where T : RetornoSefaz, new()
    {
        int.TryParse(Filho(no, "cStat"), out var cStat);
        return new T { CStat = cStat, XMotivo = Filho(no, "xMotivo") };
    }

    internal static string Filho(XmlNode no, string nome)
        => no?.SelectSingleNode($"*[local-name()='{nome}']")?.InnerText;
}

/// <summary>retEnviNFe.</summary>
public class RetEnviNFe : RetornoSefaz
{
    /// <summary>Recibo do lote (cStat 103).</summary>
    public InfRec InfRec { get; set; }
}

public class InfRec
{
    public string NRec { get; set; }
}

/// <summary>retConsReciNFe.</summary>
public class RetConsReciNFe : RetornoSefaz
{
}

/// <summary>retConsSitNFe.</summary>
public class RetConsSitNFe : RetornoSefaz
{
}

/// <summary>retConsStatServ.</summary>
public class RetConsStatServ : RetornoSefaz
{
}

/// <summary>retEnvEvento: o lote e um retEvento por evento.</summary>
public class RetEnvEvento : RetornoSefaz
{
    public List<RetEvento> RetEvento { get; set; } = new();
}

public class RetEvento
{
    public RetEventoInfEvento InfEvento { get; set; }
}

public class RetEventoInfEvento : RetornoSefaz
{
    public string NProt { get; set; }
}

/// <summary>retInutNFe.</summary>
public class RetInutNFe
{
    public RetInutNFeInfInut InfInut { get; set; }
}

public class RetInutNFeInfInut : RetornoSefaz
{
    public string NProt { get; set; }
}

/// <summary>retConsCad: os cadastros encontrados (cStat 111).</summary>
public class RetConsCad : RetornoSefaz
{
    public List<InfCad> InfCad { get; set; } = new();
}

public class InfCad
{
    public string IE { get; set; }
    public string CNPJ { get; set; }
    public string CPF { get; set; }
    public string UF { get; set; }
    /// <summary>1 habilitado.</summary>
    public int CSit { get; set; }
    public string XNome { get; set; }
}

/// <summary>procEventoNFe: o evento assinado com o retorno que o registrou.</summary>
public class ProcEventoNFe
{
    private readonly XmlNode _evento;
    private readonly XmlNode _retEvento;

    internal ProcEventoNFe(XmlNode evento, XmlNode retEvento)
    {
        _evento = evento;
        _retEvento = retEvento;
    }

    public XmlDocument GerarXML() => Distribuicao("procEventoNFe", "1.00", _evento, _retEvento);

    internal static XmlDocument Distribuicao(string nome, string versao, XmlNode pedido, XmlNode retorno)
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
        var raiz = doc.CreateElement(nome, XmlGerador.NsNFe);
        raiz.SetAttribute("versao", versao);
        raiz.AppendChild(doc.ImportNode(pedido, true));
        raiz.AppendChild(doc.ImportNode(retorno, true));
        doc.AppendChild(raiz);
        return doc;
    }
}

/// <summary>ProcInutNFe: o pedido de inutilização assinado com o retorno que o homologou.</summary>
public class ProcInutNFe
{
    private readonly XmlNode _inutNFe;
    private readonly XmlNode _retInutNFe;

    internal ProcInutNFe(XmlNode inutNFe, XmlNode retInutNFe)
    {
        _inutNFe = inutNFe;
        _retInutNFe = retInutNFe;
    }

    public XmlDocument GerarXML() => ProcEventoNFe.Distribuicao("ProcInutNFe", "4.00", _inutNFe, _retInutNFe);
}
