// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// classes do XML da NF-e/NFC-e 4.00 (enviNFe > NFe > infNFe). XmlGerador as escreve com os nomes
// de elemento do leiaute; as que o leiaute escreve em maiúsculas levam [XmlElement].
using System.Xml.Serialization;
using Evvinor.Business.DFe.Servicos;

namespace Evvinor.Business.DFe.Xml.NFe;

/// <summary>Lote enviado à autorização (enviNFe).</summary>
public class EnviNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";
    public string IdLote { get; set; }
    /// <summary>Sim: a SEFAZ responde com o protNFe (104); Não: com o recibo (103) para RetAutorizacao.</summary>
    public SimNao IndSinc { get; set; } = SimNao.Sim;
    [XmlElement("NFe")] public List<NFe> NFe { get; set; } = new();
}

public class NFe
{
    public List<InfNFe> InfNFe { get; set; } = new();
    /// <summary>QR Code da NFC-e; fica fora da assinatura.</summary>
    public InfNFeSupl InfNFeSupl { get; set; }
}

public class InfNFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "4.00";

    /// <summary>"NFe" + chave de acesso (declarado antes de Ide: ler a chave preenche ide/cDV).</summary>
    [XmlAttribute("Id")] public string Id => Chave == null ? null : "NFe" + Chave;

    public Ide Ide { get; set; }
    public Emit Emit { get; set; }
    public Dest Dest { get; set; }
    public List<Det> Det { get; set; } = new();
    public Total Total { get; set; }
    public Transp Transp { get; set; }
    public Pag Pag { get; set; }
    public InfAdic InfAdic { get; set; }
    public InfRespTec InfRespTec { get; set; }

    /// <summary>
    /// Chave de acesso de 44 dígitos (cUF, AAMM de dhEmi, CNPJ/CPF do emitente, mod, série, nNF,
    /// tpEmis, cNF e o dígito verificador módulo 11), calculada de Ide e Emit; também grava o
    /// dígito em Ide.CDV. Nula enquanto faltar Ide ou Emit.
    /// </summary>
    [XmlIgnore]
    public string Chave
    {
        get
        {
            if (Ide == null || Emit == null)
                return null;
            var chave = ChaveAcesso.Montar((int)Ide.CUF, Ide.DhEmi, Emit.CNPJ ?? Emit.CPF, (int)Ide.Mod, Ide.Serie, Ide.NNF, (int)Ide.TpEmis, Ide.CNF);
            Ide.CDV = chave[^1] - '0';
            return chave;
        }
    }
}

/// <summary>Composição da chave de acesso da NF-e e do seu dígito verificador.</summary>
internal static class ChaveAcesso
{
    public static string Montar(int cUF, DateTimeOffset dhEmi, string documento, int mod, int serie, int nNF, int tpEmis, string cNF)
    {
        var sem = $"{cUF:D2}{dhEmi:yyMM}{Digitos(documento).PadLeft(14, '0')}{mod:D2}{serie:D3}{nNF:D9}{tpEmis}{Digitos(cNF).PadLeft(8, '0')}";
        return sem + DigitoVerificador(sem);
    }

    /// <summary>Módulo 11 com pesos 2 a 9 da direita para a esquerda; resto 0 ou 1 dá 0.</summary>
    public static int DigitoVerificador(string chaveSemDigito)
    {
        int soma = 0, peso = 2;
        for (var i = chaveSemDigito.Length - 1; i >= 0; i--)
        {
            soma += (chaveSemDigito[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    private static string Digitos(string valor) => new((valor ?? "").Where(char.IsDigit).ToArray());
}

public class Ide
{
    public UFBrasil CUF { get; set; }
    public string CNF { get; set; }
    public string NatOp { get; set; }
    public ModeloDFe Mod { get; set; } = ModeloDFe.NFe;
    public int Serie { get; set; }
    public int NNF { get; set; }
    public DateTimeOffset DhEmi { get; set; }
    public DateTimeOffset? DhSaiEnt { get; set; }
    /// <summary>0 entrada, 1 saída.</summary>
    public int TpNF { get; set; } = 1;
    public int IdDest { get; set; } = 1;
    public string CMunFG { get; set; }
    /// <summary>1 DANFE retrato, 4 DANFE NFC-e.</summary>
    public int TpImp { get; set; } = 1;
    public TipoEmissao TpEmis { get; set; } = TipoEmissao.Normal;
    public int CDV { get; set; }
    public TipoAmbiente TpAmb { get; set; } = TipoAmbiente.Homologacao;
    public int FinNFe { get; set; } = 1;
    public int IndFinal { get; set; }
    public int IndPres { get; set; } = 1;
    public int ProcEmi { get; set; }
    public string VerProc { get; set; }
    /// <summary>Entrada em contingência (com XJust).</summary>
    public DateTimeOffset? DhCont { get; set; }
    public string XJust { get; set; }
}

public class Emit
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    public string XNome { get; set; }
    public string XFant { get; set; }
    public Endereco EnderEmit { get; set; }
    [XmlElement("IE")] public string IE { get; set; }
    [XmlElement("IM")] public string IM { get; set; }
    [XmlElement("CNAE")] public string CNAE { get; set; }
    [XmlElement("CRT")] public int CRT { get; set; } = 1;
}

/// <summary>enderEmit / enderDest.</summary>
public class Endereco
{
    public string XLgr { get; set; }
    public string Nro { get; set; }
    public string XCpl { get; set; }
    public string XBairro { get; set; }
    public string CMun { get; set; }
    public string XMun { get; set; }
    [XmlElement("UF")] public string UF { get; set; }
    [XmlElement("CEP")] public string CEP { get; set; }
    public string CPais { get; set; } = "1058";
    public string XPais { get; set; } = "BRASIL";
    public string Fone { get; set; }
}

public class Dest
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    public string XNome { get; set; }
    public Endereco EnderDest { get; set; }
    /// <summary>1 contribuinte, 2 isento, 9 não contribuinte.</summary>
    public int IndIEDest { get; set; } = 9;
    [XmlElement("IE")] public string IE { get; set; }
    public string Email { get; set; }
}

public class Det
{
    [XmlAttribute("nItem")] public int NItem { get; set; }
    public Prod Prod { get; set; }
    public Imposto Imposto { get; set; }
    public string InfAdProd { get; set; }
}

public class Prod
{
    public string CProd { get; set; }
    public string CEAN { get; set; } = "SEM GTIN";
    public string XProd { get; set; }
    [XmlElement("NCM")] public string NCM { get; set; }
    [XmlElement("CEST")] public string CEST { get; set; }
    [XmlElement("CFOP")] public string CFOP { get; set; }
    public string UCom { get; set; }
    public double QCom { get; set; }
    public double VUnCom { get; set; }
    public double VProd { get; set; }
    public string CEANTrib { get; set; } = "SEM GTIN";
    public string UTrib { get; set; }
    public double QTrib { get; set; }
    public double VUnTrib { get; set; }
    public double? VFrete { get; set; }
    public double? VDesc { get; set; }
    public double? VOutro { get; set; }
    /// <summary>1: o valor do item compõe o total da nota.</summary>
    public int IndTot { get; set; } = 1;
}

public class Imposto
{
    [XmlElement("ICMS")] public ICMS ICMS { get; set; }
    [XmlElement("IPI")] public IPI IPI { get; set; }
    [XmlElement("PIS")] public PIS PIS { get; set; }
    [XmlElement("COFINS")] public COFINS COFINS { get; set; }
}

/// <summary>Um só dos grupos é preenchido.</summary>
public class ICMS
{
    [XmlElement("ICMSSN101")] public ICMSSN101 ICMSSN101 { get; set; }
    [XmlElement("ICMSSN102")] public ICMSSN102 ICMSSN102 { get; set; }
    [XmlElement("ICMSSN500")] public ICMSSN500 ICMSSN500 { get; set; }
    [XmlElement("ICMSSN900")] public ICMSSN900 ICMSSN900 { get; set; }
}

public class ICMSSN101
{
    public OrigemMercadoria Orig { get; set; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; }
    public double PCredSN { get; set; }
    public double VCredICMSSN { get; set; }
}

public class ICMSSN102
{
    public OrigemMercadoria Orig { get; set; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; }
}

public class ICMSSN500
{
    public OrigemMercadoria Orig { get; set; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; }
}

public class ICMSSN900
{
    public OrigemMercadoria Orig { get; set; }
    [XmlElement("CSOSN")] public string CSOSN { get; set; }
    public ModalidadeBaseCalculoICMS? ModBC { get; set; }
    public double? VBC { get; set; }
    public double? PICMS { get; set; }
    public double? VICMS { get; set; }
}

public class PIS
{
    [XmlElement("PISAliq")] public PISAliq PISAliq { get; set; }
    [XmlElement("PISNT")] public PISNT PISNT { get; set; }
    [XmlElement("PISOutr")] public PISOutr PISOutr { get; set; }
}

public class PISAliq
{
    [XmlElement("CST")] public string CST { get; set; }
    public double VBC { get; set; }
    public double PPIS { get; set; }
    public double VPIS { get; set; }
}

public class PISNT
{
    [XmlElement("CST")] public string CST { get; set; }
}

public class PISOutr : PISAliq
{
}

public class COFINS
{
    [XmlElement("COFINSAliq")] public COFINSAliq COFINSAliq { get; set; }
    [XmlElement("COFINSNT")] public COFINSNT COFINSNT { get; set; }
    [XmlElement("COFINSOutr")] public COFINSOutr COFINSOutr { get; set; }
}

public class COFINSAliq
{
    [XmlElement("CST")] public string CST { get; set; }
    public double VBC { get; set; }
    public double PCOFINS { get; set; }
    public double VCOFINS { get; set; }
}

public class COFINSNT
{
    [XmlElement("CST")] public string CST { get; set; }
}

public class COFINSOutr : COFINSAliq
{
}

public class IPI
{
    public string CEnq { get; set; } = "999";
    [XmlElement("IPITrib")] public IPITrib IPITrib { get; set; }
    [XmlElement("IPINT")] public IPINT IPINT { get; set; }
}

public class IPITrib
{
    [XmlElement("CST")] public string CST { get; set; }
    public double VBC { get; set; }
    public double PIPI { get; set; }
    public double VIPI { get; set; }
}

public class IPINT
{
    [XmlElement("CST")] public string CST { get; set; }
}

public class Total
{
    [XmlElement("ICMSTot")] public ICMSTot ICMSTot { get; set; }
}

public class ICMSTot
{
    public double VBC { get; set; }
    public double VICMS { get; set; }
    public double VICMSDeson { get; set; }
    public double VFCP { get; set; }
    public double VBCST { get; set; }
    public double VST { get; set; }
    public double VFCPST { get; set; }
    public double VFCPSTRet { get; set; }
    public double VProd { get; set; }
    public double VFrete { get; set; }
    public double VSeg { get; set; }
    public double VDesc { get; set; }
    public double VII { get; set; }
    public double VIPI { get; set; }
    public double VIPIDevol { get; set; }
    public double VPIS { get; set; }
    public double VCOFINS { get; set; }
    public double VOutro { get; set; }
    public double VNF { get; set; }
}

public class Transp
{
    /// <summary>9: sem frete.</summary>
    public int ModFrete { get; set; } = 9;
}

public class Pag
{
    public List<DetPag> DetPag { get; set; } = new();
    public double? VTroco { get; set; }
}

public class DetPag
{
    /// <summary>Código do meio de pagamento: "01" dinheiro, "03" crédito, "04" débito, "17" PIX...</summary>
    public string TPag { get; set; }
    public string XPag { get; set; }
    public double VPag { get; set; }
    public Card Card { get; set; }
}

public class Card
{
    /// <summary>1 integrado ao sistema (TEF), 2 não integrado (POS).</summary>
    public int TpIntegra { get; set; } = 2;
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    public string CAut { get; set; }
}

public class InfAdic
{
    public string InfCpl { get; set; }
}

public class InfRespTec
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    public string XContato { get; set; }
    public string Email { get; set; }
    public string Fone { get; set; }
}

public class InfNFeSupl
{
    public string QrCode { get; set; }
    public string UrlChave { get; set; }
}
