/*
 * Serializes one entry record: an invoice, then InsumoBasicoEntrada items, then a receipt date.
 * The array has no wrapper element, so each item becomes its own insumoEntrada element.
 */
using System.Xml.Serialization;

namespace SNGPC.Lib.Models.Operacoes;

public class EntradaInsumo
{
    [XmlElement("notaFiscalEntradaInsumo")]
    public required Tipos.NotaFiscal NotaFiscalEntradaInsumo { get; set; }

    [XmlElement("insumoEntrada")]
    public required Tipos.InsumoBasicoEntrada[] InsumoEntrada { get; set; }

    /// <summary>
    /// DataType date writes only the day part, so any time of day is dropped.
    /// </summary>
    [XmlElement("dataRecebimentoInsumo", DataType = "date")]
    public DateTime DataRecebimentoInsumo { get; set; }
}
