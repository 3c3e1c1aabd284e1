// Substituto da retaguarda na nuvem do produto, como programa:
//   dotnet run --project stubs/Retaguarda -- <porta> [dados.json]
// Sem arquivo, usa retaguarda.exemplo.json (copiado ao lado do executável).
using PDV.Stubs;
using PDV.Stubs.Retaguarda;

var porta = args.Length > 0 ? int.Parse(args[0]) : 5081;
var dados = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "retaguarda.exemplo.json");

using var servidor = ServidorRetaguarda.DeArquivo(dados);
servidor.Iniciar(porta);
Console.WriteLine($"Retaguarda (substituto) em http://127.0.0.1:{porta} com {dados}. Ctrl+C encerra.");

await ServidorHttp.EsperarCtrlC();
