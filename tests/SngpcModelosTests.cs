/*
 * Serializes SNGPC model objects with XmlSerializer and inspects the resulting XML. It checks that
 * an enum property left unset is written as an empty element, and that ClasseTerapeutica is
 * written as the first child of InsumoBasicoEntrada.
 */
using System.Xml.Linq;
using System.Xml.Serialization;
using SNGPC.Lib.Models;
using SNGPC.Lib.Models.Tipos;
using Xunit;

namespace PDV.Tests;

public class SngpcModelosTests
{
    private static XElement Serializar<T>(T valor)
    {
        // Serializes to text and parses it back into an XElement, so the assertions can read child
        // elements by name.
        var sw = new StringWriter();
        new XmlSerializer(typeof(T)).Serialize(sw, valor);
        return XElement.Parse(sw.ToString());
    }

    [Fact]
    public void EnumSemValorInformadoSerializaVazio()
    {
        var venda = new MedicamentoVenda { RegistroMSMedicamento = "1", NumeroLoteMedicamento = "L" };
        // UsoProlongado is never set, yet the element is still written, with empty content.
        Assert.Equal("", Serializar(venda).Element("usoProlongado")!.Value);
        var entrada = new InsumoBasicoEntrada
        {
            ClasseTerapeutica = ClasseTerapeutica.Antimicrobiano, CodigoInsumo = "01234", NumeroLoteInsumo = "L", InsumoCNPJFornecedor = "1",
            TipoUnidade = TipoUnidadeInsumo.Grama
        };
        // Element order matters here: classeTerapeutica must come before every other child of the
        // insumo entry.
        Assert.Equal("classeTerapeutica", Serializar(entrada).Elements().First().Name.LocalName);
    }
}
