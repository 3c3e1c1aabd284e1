/*
 * Defines the coded value sets used by the model XML. Where XmlEnum is present, XmlSerializer
 * writes and reads that text rather than the numeric value. Enums without it are written by member
 * name, so renaming a member changes the XML. Most enums here start at 1, which leaves 0
 * undefined; an unset field of such a type fails to serialize.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models;

public enum ClasseTerapeutica
{
    [XmlEnum("1")] Antimicrobiano = 1,
    [XmlEnum("2")] ControleEspecial
}

/// <summary>
/// Written by member name. The default 0 is CRM, so an unset property silently emits CRM.
/// </summary>
public enum ConselhoProfissional
{
    CRM, CRMV, CRO, CRF, RMS
}

public enum OrgaoExpedidor
{
    CRA, CRE, CREA, CRF, DGPC, DPF, IDAMP, IFP, IN, JUNTA,
    MAER, MEX, MM, OAB, SEJSP, SES, SESP, SJS, SJTC, SSIPT,
    SSP, VACIV, VAMEN, PM, ITB, CRM, CBM, DIC, CFP, CRO,
    COREN, CFN, MRE, CRCI, CRB, CRN, CFE, CRC, CRP, CRQ,
    ANVISA, GOVEST, PREF, CRBM, IPF, CREFITO, CRMV, MTE,
    CRFA, CORECON, SDS, SRF
}

public enum Sexo
{
    [XmlEnum("1")] Masculino = 1,
    [XmlEnum("2")] Feminino
}

/// <summary>
/// The numeric values run 0 to 19 in declaration order, but the wire codes jump. For example,
/// Patente is 7 in code and "8" in the XML, and AutorizacaoEspecial is 2 but "39". Never cast a
/// wire code to this enum; the default 0 emits "1".
/// </summary>
public enum TipoDocumento
{
    [XmlEnum("1")] RegistroProfissional = 0,
    [XmlEnum("2")] Identidade,
    [XmlEnum("39")] AutorizacaoEspecial,
    [XmlEnum("4")] AutorizacaoTrabalho,
    [XmlEnum("5")] CertidaoNascimento,
    [XmlEnum("6")] CertidaoCasamento,
    [XmlEnum("7")] Reservista,
    [XmlEnum("8")] Patente,
    [XmlEnum("38")] AutorizacaoEmpresa,
    [XmlEnum("10")] DispensaIncorporacao,
    [XmlEnum("11")] IdentidadeEstrangeiro,
    [XmlEnum("40")] AutorizacaoEspecialSimplificada,
    [XmlEnum("13")] Passaporte,
    [XmlEnum("14")] ProtocoloPoliciaFederal,
    [XmlEnum("19")] InscricaoEstadual,
    [XmlEnum("20")] InscricaoMunicipal,
    [XmlEnum("21")] LicencaSanitariaMunicipal,
    [XmlEnum("22")] LicencaSanitariaEstadual,
    [XmlEnum("50")] CarteiraTrabalho,
    [XmlEnum("62")] CNPJ
}

public enum TipoMotivoPerda
{
    [XmlEnum("1")] Roubo = 1,
    [XmlEnum("2")] Avaria,
    [XmlEnum("3")] Vencimento,
    [XmlEnum("4")] Apreensao,
    [XmlEnum("5")] PerdaProcesso,
    [XmlEnum("6")] ColetaControleQualidade,
    [XmlEnum("7")] PerdaPortaria344,
    [XmlEnum("8")] DesvioQualidade,
    [XmlEnum("9")] RecolhimentoFabricante,
    [XmlEnum("10")] Devolucao
}

public enum TipoOperacaoNotaFiscal
{
    [XmlEnum("1")] Compra = 1,
    [XmlEnum("2")] Transferencia,
    [XmlEnum("3")] Venda
}

public enum TipoReceituario
{
    [XmlEnum("1")] ReceitaBranca = 1,
    [XmlEnum("2")] NotificacaoAzul,
    [XmlEnum("3")] NotificacaoBranca,
    [XmlEnum("4")] NotificacaoAmarela,
    [XmlEnum("5")] Antimicrobiano
}

public enum TipoUnidadeFarmacotecnica
{
    [XmlEnum("1")] Grama = 1,
    [XmlEnum("2")] Capsula,
    [XmlEnum("3")] Comprimido,
    [XmlEnum("4")] Mililitro
}

public enum TipoUnidadeInsumo
{
    [XmlEnum("1")] Grama = 1,
    [XmlEnum("2")] Mililitro,
    [XmlEnum("3")] Unidade
}

public enum TipoUsoMedicamento
{
    [XmlEnum("1")] Humano = 1,
    [XmlEnum("2")] Veterinario
}

public enum UnidadeIdade
{
    [XmlEnum("1")] Anos = 1,
    [XmlEnum("2")] Meses
}

public enum UnidadeMedidaMedicamento
{
    /// <summary>
    /// The numeric value is one less than the code: default Caixa is 0 and writes "1".
    /// </summary>
    [XmlEnum("1")] Caixa = 0,
    [XmlEnum("2")] Frasco,
    [XmlEnum("3")] Unidade
}

/// <summary>
/// Blank is 0 and carries its own code, so an unset value still serializes.
/// </summary>
public enum SimNaoNull
{
    [XmlEnum("")] Nulo = 0,
    /// <summary>
    /// Sim is numerically 1 and Nao 2, but only the letters are written.
    /// </summary>
    [XmlEnum("S")] Sim,
    [XmlEnum("N")] Nao
}

/// <summary>
/// Written by member name. The default 0 is AC.
/// </summary>
public enum UF
{
    AC, AL, AM, AP, BA, CE, DF, ES, GO, MA, MG, MS, MT, PA,
    PB, PE, PI, PR, RJ, RN, RO, RR, RS, SC, SE, SP, TO
}
