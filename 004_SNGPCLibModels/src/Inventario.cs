using System.Xml.Serialization;

namespace SNGPC.Lib.Models;

/// <summary>
/// Mensagem de inventário do SNGPC (elemento mensagemSNGPCInventario): o estoque inicial de
/// medicamentos e insumos controlados na data do cabeçalho.
/// </summary>
[XmlRoot("mensagemSNGPCInventario", Namespace = "urn:sngpc-schema")]
public class Inventario
{
    [XmlElement("cabecalho")]
    public required InventarioCabecalho Cabecalho { get; set; }

    [XmlElement("corpo")]
    public required InventarioCorpo Corpo { get; set; }
}

public class InventarioCabecalho
{
    [XmlElement("cnpjEmissor")]
    public required string CnpjEmissor { get; set; }

    [XmlElement("cpfTransmissor")]
    public required string CpfTransmissor { get; set; }

    [XmlElement("data", DataType = "date")]
    public DateTime Data { get; set; }
}

/// <summary>
/// Cada item fica num entradaMedicamentos (ou entradaInsumos) dentro do grupo medicamentos (ou
/// insumos).
/// </summary>
public class InventarioCorpo
{
    [XmlArray("medicamentos"), XmlArrayItem("entradaMedicamentos")]
    public required MedicamentoInventario[] Medicamentos { get; set; }

    [XmlArray("insumos"), XmlArrayItem("entradaInsumos")]
    public required InsumoInventario[] Insumos { get; set; }
}

public class MedicamentoInventario
{
    [XmlElement("medicamentoEntrada")]
    public required Tipos.MedicamentoEntrada MedicamentoEntrada { get; set; }
}

public class InsumoInventario
{
    [XmlElement("insumoEntrada")]
    public required Tipos.InsumoBasicoEntrada InsumoEntrada { get; set; }
}
