/*
 * Runs the SNGPC message serialization and the SNGPCWS client against ServidorSngpc, a local
 * server that knows one email and password. Each test instance starts its own server on a free
 * loopback port and points the static SNGPCWS.UrlBase at it, and Dispose stops it. xUnit creates a
 * new instance per test and runs tests in one class one after another, so the shared static URL
 * always refers to the server of the running test. The tests cover XML names and ordering, login,
 * upload, lookup by hash, rejected files and the next-period date rule.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using SNGPC.Lib;
using SNGPC.Lib.Models;
using SNGPC.Lib.Models.Operacoes;
using SNGPC.Lib.Models.Tipos;
using SNGPC.Lib.Utils;
using SngpcApi;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// Mensagens SNGPC e o cliente SNGPCWS contra o substituto da API da Anvisa (stubs/SngpcApi),
/// iniciado aqui em 127.0.0.1 numa porta livre.
/// </summary>
public sealed class SngpcTests : IDisposable
{
    private const string Email = "farmacia@teste.com.br";
    private const string Senha = "senha-sngpc";
    private const string Cnpj = "12345678000195";
    private static readonly XNamespace Esquema = "urn:sngpc-schema";
    private readonly ServidorSngpc _servidor;

    public SngpcTests()
    {
        // Binding to port 0 makes the OS choose a free port, which is read and then released so
        // ServidorSngpc can listen on it.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _servidor = new ServidorSngpc(porta, new Dictionary<string, string> { [Email] = Senha });
        // UrlBase is static, so every SNGPCWS call in the class goes to the server created for the
        // current test.
        SNGPCWS.UrlBase = _servidor.Endereco;
    }

    public void Dispose() => _servidor.Dispose();

    /// <summary>
    /// Builds a movement message with a single damaged-medicine loss dated on the start day. Only
    /// the period changes between calls.
    /// </summary>
    private static Movimentacao CriarMovimentacao(DateTime inicio, DateTime fim) => new()
    {
        Cabecalho = new MovimentacaoCabecalho { CnpjEmissor = Cnpj, CpfTransmissor = "12345678909", DataInicio = inicio, DataFim = fim },
        Corpo = new MovimentacaoCorpo
        {
            Medicamentos = new MovimentacaoMedicamentos
            {
                SaidaMedicamentoPerda = new[]
                {
                    new SaidaMedicamentoPerda
                    {
                        MotivoPerdaMedicamento = TipoMotivoPerda.Avaria,
                        MedicamentoPerda = new Medicamento { RegistroMSMedicamento = "1234567890123", NumeroLoteMedicamento = "L1", QuantidadeMedicamento = 1 },
                        DataPerdaMedicamento = inicio
                    }
                }
            }
        }
    };

    [Fact]
    public void MensagensSerializamComOsNomesDoEsquema()
    {
        var movimentacao = XElement.Parse(Serialization.ClassToXml(CriarMovimentacao(new DateTime(2026, 1, 1), new DateTime(2026, 1, 7)), true));
        Assert.Equal(Esquema + "mensagemSNGPC", movimentacao.Name);
        // The root element must carry no xmlns:xsi declaration.
        Assert.Null(movimentacao.Attribute(XNamespace.Xmlns + "xsi"));
        // The header children must appear in this exact order, and dates are written as date only,
        // without a time part.
        Assert.Equal(new[] { "cnpjEmissor", "cpfTransmissor", "dataInicio", "dataFim" },
            movimentacao.Element(Esquema + "cabecalho")!.Elements().Select(e => e.Name.LocalName));
        Assert.Equal("2026-01-07", movimentacao.Element(Esquema + "cabecalho")!.Element(Esquema + "dataFim")!.Value);
        var perda = movimentacao.Element(Esquema + "corpo")!.Element(Esquema + "medicamentos")!.Element(Esquema + "saidaMedicamentoPerda")!;
        Assert.Equal("1234567890123", perda.Element(Esquema + "medicamentoPerda")!.Element(Esquema + "registroMSMedicamento")!.Value);
        // The insumos element is present even though Corpo never sets it.
        Assert.NotNull(movimentacao.Element(Esquema + "corpo")!.Element(Esquema + "insumos"));

        var inventario = XElement.Parse(Serialization.ClassToXml(new Inventario
        {
            Cabecalho = new InventarioCabecalho { CnpjEmissor = Cnpj, CpfTransmissor = "12345678909", Data = new DateTime(2026, 1, 1) },
            Corpo = new InventarioCorpo
            {
                Medicamentos = new[]
                {
                    new MedicamentoInventario
                    {
                        MedicamentoEntrada = new MedicamentoEntrada
                        {
                            ClasseTerapeutica = ClasseTerapeutica.ControleEspecial, RegistroMSMedicamento = "1234567890123",
                            NumeroLoteMedicamento = "L1", QuantidadeMedicamento = 3, UnidadeMedidaMedicamento = UnidadeMedidaMedicamento.Unidade
                        }
                    }
                },
                Insumos = Array.Empty<InsumoInventario>()
            }
        }, true));
        Assert.Equal(Esquema + "mensagemSNGPCInventario", inventario.Name);
        Assert.Equal("2026-01-01", inventario.Element(Esquema + "cabecalho")!.Element(Esquema + "data")!.Value);
        // Each inventory medicine is wrapped in an entradaMedicamentos element that holds the
        // medicamentoEntrada.
        var entrada = inventario.Element(Esquema + "corpo")!.Element(Esquema + "medicamentos")!
            .Element(Esquema + "entradaMedicamentos")!.Element(Esquema + "medicamentoEntrada")!;
        // The enum is written as its number; ControleEspecial comes out as "2" in this test.
        Assert.Equal("2", entrada.Element(Esquema + "classeTerapeutica")!.Value);
        Assert.Equal("3", entrada.Element(Esquema + "quantidadeMedicamento")!.Value);
    }

    [Fact]
    public async Task ValidarUsuarioAceitaCadastradoERecusaOutraSenha()
    {
        Assert.True((await SNGPCWS.ValidarUsuarioApiAsync(Email, Senha)).Success);

        // A wrong password fails, and the error details carry the 401 status. An upload with the
        // same wrong password fails too, and its body has no file hash.
        var recusado = await SNGPCWS.ValidarUsuarioApiAsync(Email, "errada");
        Assert.False(recusado.Success);
        Assert.Contains("401", recusado.ErrorDetails);
        var envio = await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(Email, "errada", "<x/>");
        Assert.False(envio.Success);
        Assert.False(SngpcApiClient.TryExtractFileHash(envio.ResponseBody, out _));
    }

    [Fact]
    public async Task MovimentacaoEnviadaEhConsultadaPeloHashEFixaOProximoPeriodo()
    {
        var xml = Serialization.ClassToXml(CriarMovimentacao(new DateTime(2026, 1, 1), new DateTime(2026, 1, 7)), true);
        var envio = await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(Email, Senha, xml);
        Assert.True(envio.Success);
        // The hash read from the upload response is the key the lookup below uses.
        Assert.True(SngpcApiClient.TryExtractFileHash(envio.ResponseBody, out var hash));

        var consulta = await SNGPCWS.ConsultarArquivoXmlSngpcApiAsync(Email, Senha, Cnpj, hash);
        Assert.True(consulta.Success);
        Assert.Equal(SngpcFileStatus.Accepted, consulta.Status);
        // Once the server has accepted the file, the lookup reports the validated end date as 7
        // January, the dataFim that was sent.
        Assert.Equal(new DateTime(2026, 1, 7), consulta.ValidatedMovementEndDate);
        Assert.True(SngpcApiClient.TryExtractFileHash(consulta.ResponseBody, out var hashConsulta));
        Assert.Equal(hash, hashConsulta);

        // Reenviar o mesmo período falha, e a resposta diz até onde a Anvisa já validou.
        var repetido = await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(Email, Senha,
            Serialization.ClassToXml(CriarMovimentacao(new DateTime(2026, 1, 1), new DateTime(2026, 1, 3)), true));
        Assert.False(repetido.Success);
        Assert.True(SngpcApiClient.TryParseLastValidatedMovementEndDate(repetido.ResponseBody, out var ultimaValidada));
        Assert.Equal(new DateTime(2026, 1, 7), ultimaValidada);

        // Como a janela SNGPC: o próximo período começa no dia seguinte ao validado, e a data fim
        // escolhida fica em até 7 dias contando o início.
        var inicioSeguinte = consulta.ValidatedMovementEndDate!.Value.AddDays(1);
        // The start is 8 January, the day after 7 January, and a requested end of 7 February is
        // cut back to 14 January, seven days counting the start day. The upload of that window is
        // accepted.
        var fimSeguinte = SngpcMovementPeriod.NormalizeEndDate(inicioSeguinte, inicioSeguinte.AddDays(30))!.Value;
        Assert.Equal(new DateTime(2026, 1, 14), fimSeguinte);
        var seguinte = await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(Email, Senha,
            Serialization.ClassToXml(CriarMovimentacao(inicioSeguinte, fimSeguinte), true));
        Assert.True(seguinte.Success);
    }

    [Fact]
    public async Task ArquivoMalFormadoOuSemPeriodoEhRejeitado()
    {
        var semPeriodo = $"<mensagemSNGPC xmlns=\"urn:sngpc-schema\"><cabecalho><cnpjEmissor>{Cnpj}</cnpjEmissor><dataInicio>2026-01-01</dataInicio></cabecalho></mensagemSNGPC>";
        // The first string is cut-off XML. The second is well formed but has no dataFim.
        foreach (var xml in new[] { "<mensagemSNGPC><cabecalho>", semPeriodo })
        {
            var envio = await SNGPCWS.EnviarArquivoXmlSngpcApiAsync(Email, Senha, xml);
            // Both uploads still return a file hash, so the rejection only shows up in the later
            // lookup.
            Assert.True(SngpcApiClient.TryExtractFileHash(envio.ResponseBody, out var hash));
            // The cut-off XML has no CNPJ to match, so it is looked up with an empty one.
            var cnpj = xml == semPeriodo ? Cnpj : "";
            var consulta = await SNGPCWS.ConsultarArquivoXmlSngpcApiAsync(Email, Senha, cnpj, hash);
            Assert.Equal(SngpcFileStatus.Rejected, consulta.Status);
            Assert.Null(consulta.ValidatedMovementEndDate);
            Assert.False(SngpcApiClient.TryParseLastValidatedMovementEndDate(consulta.ResponseBody, out _));
        }

        // A hash the server never issued makes the lookup fail with 404 in the error details.
        var desconhecido = await SNGPCWS.ConsultarArquivoXmlSngpcApiAsync(Email, Senha, Cnpj, "ABC");
        Assert.False(desconhecido.Success);
        Assert.Contains("404", desconhecido.ErrorDetails);
    }
}
