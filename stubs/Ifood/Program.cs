// Substituto da API de merchants do iFood, como programa:
//   dotnet run --project stubs/Ifood -- <porta> [dados.json]
// Sem arquivo, usa ifood.exemplo.json (copiado ao lado do executável).
using PDV.Stubs;
using PDV.Stubs.Ifood;

var porta = args.Length > 0 ? int.Parse(args[0]) : 5082;
var dados = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "ifood.exemplo.json");

using var servidor = ServidorIfood.DeArquivo(dados);
servidor.Iniciar(porta);
Console.WriteLine($"iFood (substituto) em http://127.0.0.1:{porta} com {dados}. Ctrl+C encerra.");

await ServidorHttp.EsperarCtrlC();
