// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// pedidos aos web services da NF-e (consultas, eventos, inutilização), escritos por XmlGerador
// com os nomes de elemento do leiaute.
using System.Xml.Serialization;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFe;

namespace Evvinor.Business.DFe.Xml.NFe;

/// <summary>consReciNFe: resultado de um lote enviado sem indSinc.</summary>
public class ConsReciNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    public TipoAmbiente TpAmb { get; set; }
    public string NRec { get; set; }
}

/// <summary>consSitNFe: situação de uma chave.</summary>
public class ConsSitNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    public TipoAmbiente TpAmb { get; set; }
    public string XServ { get; set; } = "CONSULTAR";
    public string ChNFe { get; set; }
}

/// <summary>consStatServ: status do serviço.</summary>
public class ConsStatServ
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    public TipoAmbiente TpAmb { get; set; }
    public UFBrasil CUF { get; set; }
    public string XServ { get; set; } = "STATUS";
}

/// <summary>ConsCad: cadastro de contribuintes por CNPJ, CPF ou IE.</summary>
public class ConsCad
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "2.00";
    public InfCons InfCons { get; set; } = new();
}

public class InfCons
{
    public string XServ { get; set; } = "CONS-CAD";
    /// <summary>Sigla da UF consultada.</summary>
    [XmlElement("UF")] public string UF { get; set; }
    [XmlElement("IE")] public string IE { get; set; }
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
}

/// <summary>envEvento: lote de eventos (cancelamento, carta de correção).</summary>
public class EnvEvento
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.00";
    public string IdLote { get; set; }
    public List<Evento> Evento { get; set; } = new();
}

public class Evento
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "1.00";
    public InfEvento InfEvento { get; set; }
}

public class InfEvento
{
    public InfEvento(EventoDetalhe detEvento)
    {
        DetEvento = detEvento;
    }

    /// <summary>"ID" + tpEvento + chave + sequência com 2 dígitos.</summary>
    [XmlAttribute("Id")] public string Id => $"ID{(int)TpEvento}{ChNFe}{NSeqEvento:D2}";

    public UFBrasil COrgao { get; set; }
    public TipoAmbiente TpAmb { get; set; }
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    public string ChNFe { get; set; }
    public DateTimeOffset DhEvento { get; set; }
    public TipoEventoNFe TpEvento { get; set; }
    public int NSeqEvento { get; set; } = 1;
    public string VerEvento { get; set; } = "1.00";
    public EventoDetalhe DetEvento { get; set; }
}

/// <summary>detEvento: cada tipo de evento traz a sua descrição e os seus campos.</summary>
public abstract class EventoDetalhe
{
    protected EventoDetalhe(string descEvento)
    {
        DescEvento = descEvento;
    }

    [XmlAttribute("versao")] public string Versao { get; set; } = "1.00";
    public string DescEvento { get; }
}

public class DetEventoCanc : EventoDetalhe
{
    public DetEventoCanc() : base("Cancelamento")
    {
    }

    public string NProt { get; set; }
    public string XJust { get; set; }
}

public class DetEventoCCE : EventoDetalhe
{
    public DetEventoCCE() : base("Carta de Correcao")
    {
    }

    public string XCorrecao { get; set; }

    /// <summary>Condição de uso da CC-e, texto fixo do leiaute.</summary>
    public string XCondUso => "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 "
        + "e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja "
        + "relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de "
        + "preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do "
        + "remetente ou do destinatario; III - a data de emissao ou de saida.";
}

/// <summary>inutNFe: inutilização de uma faixa de números.</summary>
public class InutNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    public InutNFeInfInut InfInut { get; set; }
}

public class InutNFeInfInut
{
    /// <summary>"ID" + cUF + ano + CNPJ/CPF + mod + série (3) + número inicial (9) + final (9).</summary>
    [XmlAttribute("Id")] public string Id => $"ID{(int)CUF:D2}{Ano}{CNPJ ?? CPF}{(int)Mod:D2}{Serie:D3}{NNFIni:D9}{NNFFin:D9}";

    public TipoAmbiente TpAmb { get; set; }
    public string XServ { get; set; } = "INUTILIZAR";
    public UFBrasil CUF { get; set; }
    /// <summary>Ano com 2 dígitos.</summary>
    public string Ano { get; set; }
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    public ModeloDFe Mod { get; set; }
    public int Serie { get; set; }
    public int NNFIni { get; set; }
    public int NNFFin { get; set; }
    public string XJust { get; set; }
}
