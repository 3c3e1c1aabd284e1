/*
 * XML model of the SNGPC movement message. The header holds the emitter CNPJ, the transmitter CPF
 * and the period dates. The body holds one medicine group and one ingredient group, each with a
 * nullable array per operation type. Each array is written as repeated sibling elements with no
 * wrapper.
 */
using SNGPC.Lib.Models.Operacoes;
using System.Xml.Serialization;

namespace SNGPC.Lib.Models;

/// <summary>
/// Mensagem de movimentação do SNGPC (elemento mensagemSNGPC): o período no cabeçalho e, no
/// corpo, as operações de medicamentos e de insumos desse período.
/// </summary>
[XmlRoot("mensagemSNGPC", Namespace = "urn:sngpc-schema")]
public class Movimentacao
{
    [XmlElement("cabecalho")]
    public required MovimentacaoCabecalho Cabecalho { get; set; }

    [XmlElement("corpo")]
    public required MovimentacaoCorpo Corpo { get; set; }
}

public class MovimentacaoCabecalho
{
    [XmlElement("cnpjEmissor")]
    public required string CnpjEmissor { get; set; }

    [XmlElement("cpfTransmissor")]
    public required string CpfTransmissor { get; set; }

    /// <summary>
    /// DataType date writes only the date part, so any time of day in the value is lost.
    /// </summary>
    [XmlElement("dataInicio", DataType = "date")]
    public DateTime DataInicio { get; set; }

    /// <summary>
    /// SngpcMovementPeriod.NormalizeEndDate gives the allowed end: no earlier than the start, at
    /// most seven days counting the start, and never after today.
    /// </summary>
    [XmlElement("dataFim", DataType = "date")]
    public DateTime DataFim { get; set; }
}

/// <summary>
/// Um período sem movimentação tem os dois grupos vazios.
/// </summary>
public class MovimentacaoCorpo
{
    /// <summary>
    /// Both groups start as empty instances, so a body built without them still writes medicamentos
    /// and insumos elements.
    /// </summary>
    [XmlElement("medicamentos")]
    public MovimentacaoMedicamentos Medicamentos { get; set; } = new();

    [XmlElement("insumos")]
    public MovimentacaoInsumos Insumos { get; set; } = new();
}

/// <summary>
/// Cada operação repete o seu elemento, sem envoltório; listas nulas não são escritas.
/// </summary>
public class MovimentacaoMedicamentos
{
    /// <summary>
    /// XmlSerializer writes members in declaration order, so reordering these properties reorders
    /// the elements in the XML. A null array writes nothing.
    /// </summary>
    [XmlElement("entradaMedicamentos")]
    public EntradaMedicamento[]? EntradaMedicamentos { get; set; }

    [XmlElement("saidaMedicamentoVendaAoConsumidor")]
    public SaidaMedicamentoVendaAoConsumidor[]? SaidaMedicamentoVendaAoConsumidor { get; set; }

    [XmlElement("saidaMedicamentoTransferencia")]
    public SaidaMedicamentoTransferencia[]? SaidaMedicamentoTransferencia { get; set; }

    [XmlElement("saidaMedicamentoPerda")]
    public SaidaMedicamentoPerda[]? SaidaMedicamentoPerda { get; set; }

    [XmlElement("entradaMedicamentoTransformacao")]
    public EntradaMedicamentoTransformacao[]? EntradaMedicamentoTransformacao { get; set; }

    [XmlElement("saidaMedicamentoTransformacaoVendaAoConsumidor")]
    public SaidaMedicamentoTransformacaoVendaAoConsumidor[]? SaidaMedicamentoTransformacaoVendaAoConsumidor { get; set; }

    [XmlElement("saidaMedicamentoTransformacaoPerda")]
    public SaidaMedicamentoTransformacaoPerda[]? SaidaMedicamentoTransformacaoPerda { get; set; }
}

public class MovimentacaoInsumos
{
    [XmlElement("entradaInsumos")]
    public EntradaInsumo[]? EntradaInsumos { get; set; }

    /// <summary>
    /// The element name follows the property, not the SaidaInsumoVenda type name.
    /// </summary>
    [XmlElement("saidaInsumoVendaAoConsumidor")]
    public SaidaInsumoVenda[]? SaidaInsumoVendaAoConsumidor { get; set; }

    [XmlElement("saidaInsumoTransferencia")]
    public SaidaInsumoTransferencia[]? SaidaInsumoTransferencia { get; set; }

    [XmlElement("saidaInsumoPerda")]
    public SaidaInsumoPerda[]? SaidaInsumoPerda { get; set; }
}
