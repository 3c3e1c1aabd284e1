// Exemplo: imprime o DANFE de um XML de NF-e pela biblioteca 002 (UnidanfeServices.Execute), que
// inicia o programa de console Unidanfe (aqui o stand-in de stubs/Unidanfe.Console).
// Uso: dotnet run --project examples/DanfeExemplo -- [arquivo.xml] [pasta de configuração]
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;

var xml = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "nfe-exemplo-procNFe.xml"));
var pasta = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "danfe-exemplo"));

UnidanfeServices.Execute(new UnidanfeConfiguration
{
    Arquivo = xml,
    PastaConfiguracao = pasta,
    Imprimir = true,
    Powered = "SISTEMA PDV"
});

// O console grava o DANFE em <pasta de configuração>/DANFE.
foreach (var danfe in Directory.GetFiles(Path.Combine(pasta, "DANFE")).OrderBy(File.GetLastWriteTime).TakeLast(1))
{
    Console.WriteLine(danfe);
    Console.WriteLine(File.ReadAllText(danfe));
}
