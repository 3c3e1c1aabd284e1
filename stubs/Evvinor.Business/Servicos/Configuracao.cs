// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// configuração dos serviços e enumerações do leiaute, com os códigos da NF-e.
using System.Security.Cryptography.X509Certificates;

namespace Evvinor.Business.DFe.Servicos;

/// <summary>Configuração passada a cada serviço: o certificado assina os XML enviados.</summary>
public class Configuracao
{
    public TipoDFe TipoDFe { get; set; }

    public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;

    public X509Certificate2 CertificadoDigital { get; set; }

    /// <summary>CSC (código de segurança do contribuinte) que assina o QR Code da NFC-e.</summary>
    public string CSC { get; set; }

    /// <summary>Identificador do CSC (cIdToken) no QR Code da NFC-e.</summary>
    public int CSCIDToken { get; set; }
}

public enum TipoDFe
{
    NFe,
    NFCe
}

/// <summary>tpEmis.</summary>
public enum TipoEmissao
{
    Normal = 1,
    ContingenciaOffLine = 9
}

/// <summary>tpAmb.</summary>
public enum TipoAmbiente
{
    Producao = 1,
    Homologacao = 2
}

/// <summary>mod.</summary>
public enum ModeloDFe
{
    NFe = 55,
    NFCe = 65
}

/// <summary>indSinc.</summary>
public enum SimNao
{
    Nao = 0,
    Sim = 1
}

/// <summary>UF pelo código do IBGE (cUF, cOrgao).</summary>
public enum UFBrasil
{
    RO = 11, AC = 12, AM = 13, RR = 14, PA = 15, AP = 16, TO = 17,
    MA = 21, PI = 22, CE = 23, RN = 24, PB = 25, PE = 26, AL = 27, SE = 28, BA = 29,
    MG = 31, ES = 32, RJ = 33, SP = 35,
    PR = 41, SC = 42, RS = 43,
    MS = 50, MT = 51, GO = 52, DF = 53
}

/// <summary>orig do ICMS.</summary>
public enum OrigemMercadoria
{
    Nacional = 0,
    Estrangeira = 1,
    EstrangeiraAdquiridaMercadoInterno = 2,
    NacionalImportacaoSuperior40 = 3,
    NacionalProcessosBasicos = 4,
    NacionalImportacaoAte40 = 5,
    EstrangeiraSemSimilar = 6,
    EstrangeiraMercadoInternoSemSimilar = 7,
    NacionalImportacaoSuperior70 = 8
}

/// <summary>modBC do ICMS.</summary>
public enum ModalidadeBaseCalculoICMS
{
    MargemValorAgregado = 0,
    Pauta = 1,
    PrecoTabelado = 2,
    ValorOperacao = 3
}
