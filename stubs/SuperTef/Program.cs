// Substituto da API SuperTEF, como programa:
//   dotnet run --project stubs/SuperTef -- <porta> [token]
// Aponte Tef:SuperTef:BaseUrl para http://127.0.0.1:<porta>/api. Com token, exige esse Bearer.
using PDV.Stubs;
using PDV.Stubs.SuperTef;

var porta = args.Length > 0 ? int.Parse(args[0]) : 5083;

using var servidor = new ServidorSuperTef(args.Length > 1 ? args[1] : null);
servidor.Iniciar(porta);
Console.WriteLine($"SuperTEF (substituto) em http://127.0.0.1:{porta}/api. Ctrl+C encerra.");

await ServidorHttp.EsperarCtrlC();
