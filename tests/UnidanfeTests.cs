/*
 * Drives the DANFE library's services, which run an external console program and turn its result
 * into return values or exceptions. Each test gets its own temporary folder, which Dispose deletes
 * recursively. The tests cover writing a DANFE text file from an authorized XML, reading a large
 * e-mail account list without blocking on the console's output, and the exception raised when the
 * console fails.
 */
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Exceptions;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// DANFE pela biblioteca 002 (UnidanfeServices.Execute), que inicia o programa de console
/// (stand-in em stubs/Unidanfe.Console) a partir da pasta Evvinor_EXE da saída.
/// </summary>
public class UnidanfeTests : IDisposable
{
    /// <summary>
    /// The key appears in the infNFe Id after the "NFe" prefix, in chNFe, and in the expected
    /// output file name.
    /// </summary>
    private const string Chave = "35240112345678000195550010000000421234567891";

    private readonly string _pasta = Directory.CreateTempSubdirectory("unidanfe-").FullName;

    public void Dispose() => Directory.Delete(_pasta, true);

    [Fact]
    public void Execute_GravaDanfeDoXmlNaPastaDeSaida()
    {
        var xml = Path.Combine(_pasta, "nota.xml");
        File.WriteAllText(xml,
            "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe versao=\"4.00\" Id=\"NFe" + Chave + "\">"
            + "<ide><mod>55</mod><serie>1</serie><nNF>42</nNF><tpEmis>1</tpEmis><tpAmb>2</tpAmb></ide>"
            + "<emit><CNPJ>12345678000195</CNPJ><xNome>Mercado Exemplo Ltda</xNome></emit>"
            + "<det nItem=\"1\"><prod><cProd>7</cProd><xProd>Arroz 5kg</xProd><qCom>2.0000</qCom><uCom>UN</uCom><vUnCom>25.0000</vUnCom><vProd>50.00</vProd></prod></det>"
            + "<total><ICMSTot><vProd>50.00</vProd><vNF>50.00</vNF></ICMSTot></total></infNFe></NFe>"
            + "<protNFe versao=\"4.00\"><infProt><chNFe>" + Chave + "</chNFe><nProt>135240000000001</nProt></infProt></protNFe></nfeProc>");

        // PastaConfiguracao is the temporary folder, and the DANFE is expected under its DANFE
        // subfolder as the key plus "-danfe.txt".
        UnidanfeServices.Execute(new UnidanfeConfiguration { Arquivo = xml, PastaConfiguracao = _pasta, Imprimir = true });

        var danfe = File.ReadAllText(Path.Combine(_pasta, "DANFE", Chave + "-danfe.txt"));
        // The key is expected in the DANFE grouped in blocks of four digits.
        Assert.Contains("3524 0112 3456 7800 0195 5500 1000 0000 4212 3456 7891", danfe);
        Assert.Contains("Mercado Exemplo Ltda", danfe);
        Assert.Contains("Arroz 5kg", danfe);
        Assert.Contains("Valor total: 50.00", danfe);
        Assert.Contains("135240000000001", danfe);
    }

    [Fact]
    public void GetEmailAccounts_LeTodasAsContasMesmoQuandoASaidaPassaDoBufferDoPipe()
    {
        // Sem pasta de configuração, o console lê contas_email.xml da própria pasta.
        var contas = Path.Combine(Evvinor.Unidanfe.Utility.EmbeddedAssembly.CurrentDirectory, "contas_email.xml");
        // A thousand accounts make the console's output larger than one pipe buffer.
        File.WriteAllText(contas, "<info>" + string.Concat(Enumerable.Range(1, 1000).Select(i =>
            $"<contaEmail><apelido>Loja {i}</apelido><conta>loja{i}@exemplo.com.br</conta><autenticarSMTP>1</autenticarSMTP></contaEmail>")) + "</info>");
        try
        {
            // Task.Run with a 60-second wait turns a hung read into a failed assertion instead of
            // a test that never ends.
            var leitura = Task.Run(UnidanfeServices.GetEmailAccounts);
            Assert.True(leitura.Wait(TimeSpan.FromSeconds(60)), "o console ficou preso com a saída cheia");
            Assert.Equal(1000, leitura.Result.Count);
        }
        finally
        {
            File.Delete(contas);
        }
    }

    [Fact]
    public void Execute_ConsoleQueFalhaLevantaUnidanfeException()
    {
        // The XML path does not exist, so the console is expected to fail.
        var config = new UnidanfeConfiguration { Arquivo = Path.Combine(_pasta, "inexistente.xml"), PastaConfiguracao = _pasta };

        var ex = Assert.Throws<UnidanfeException>(() => UnidanfeServices.Execute(config));

        // The exception message carries both the file name and the console's error code.
        Assert.Contains("inexistente.xml", ex.Message);
        Assert.Contains("ErrorCode:3", ex.Message);
    }
}
