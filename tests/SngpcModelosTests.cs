using System.Xml.Linq;
using System.Xml.Serialization;
using SNGPC.Lib.Models;
using SNGPC.Lib.Models.Envelopes;
using SNGPC.Lib.Models.Operacoes;
using SNGPC.Lib.Models.Tipos;
using Xunit;

namespace PDV.Tests;

public class SngpcModelosTests
{
    private static XElement Serializar<T>(T valor)
    {
        var sw = new StringWriter();
        new XmlSerializer(typeof(T)).Serialize(sw, valor);
        return XElement.Parse(sw.ToString());
    }

    [Fact]
    public void OperacaoSerializaComOsNomesDoEsquema()
    {
        var perda = new SaidaMedicamentoPerda
        {
            MotivoPerdaMedicamento = TipoMotivoPerda.Vencimento,
            MedicamentoPerda = new Medicamento
            {
                RegistroMSMedicamento = "1234567890123",
                NumeroLoteMedicamento = "L01",
                QuantidadeMedicamento = 2,
                UnidadeMedidaMedicamento = UnidadeMedidaMedicamento.Frasco
            },
            DataPerdaMedicamento = new DateTime(2026, 1, 5)
        };

        var xml = Serializar(perda);
        var med = xml.Element("medicamentoPerda")!;
        Assert.Equal("3", xml.Element("motivoPerdaMedicamento")!.Value);
        Assert.Equal(new[] { "registroMSMedicamento", "numeroLoteMedicamento", "quantidadeMedicamento", "unidadeMedidaMedicamento" },
            med.Elements().Select(e => e.Name.LocalName));
        Assert.Equal("2", med.Element("unidadeMedidaMedicamento")!.Value);
        Assert.Equal("2026-01-05", xml.Element("dataPerdaMedicamento")!.Value);
    }

    [Fact]
    public void EnvelopeDeConsultaUsaElementoDoServico()
    {
        var corpo = new BodyConsultarArquivoSNGPC
        {
            ConsultarArquivoSNGPC = new ConsultarArquivoSNGPC { Email = "a@b.c", Senha = "s", CNPJ = "1", Hash = "h" }
        };
        var xml = Serializar(corpo);
        XNamespace tempuri = "http://tempuri.org/";
        var op = xml.Element(tempuri + "ConsultaDadosArquivoSNGPC")!;
        Assert.Equal("h", op.Element(tempuri + "Hash")!.Value);
    }

    [Fact]
    public void EnumSemValorInformadoSerializaVazio()
    {
        var venda = new MedicamentoVenda { RegistroMSMedicamento = "1", NumeroLoteMedicamento = "L" };
        Assert.Equal("", Serializar(venda).Element("usoProlongado")!.Value);
        var entrada = new InsumoBasicoEntrada
        {
            ClasseTerapeutica = ClasseTerapeutica.Antimicrobiano, CodigoInsumo = "01234", NumeroLoteInsumo = "L", InsumoCNPJFornecedor = "1",
            TipoUnidade = TipoUnidadeInsumo.Grama
        };
        Assert.Equal("classeTerapeutica", Serializar(entrada).Elements().First().Name.LocalName);
    }
}
