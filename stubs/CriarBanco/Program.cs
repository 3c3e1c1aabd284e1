// Cria (ou atualiza) um banco SQLite com o esquema do PDV chamando DatabaseHelper.CriarTabelas do 003.
// Uso: dotnet run --project stubs/CriarBanco -- <arquivo.sqlite>
using PDV.Core.Infrastructure.Data;

var caminho = Path.GetFullPath(args.Length > 0 ? args[0] : "Banco.sqlite");
new DatabaseHelper(caminho).CriarTabelas();
Console.WriteLine("Banco criado com o esquema do PDV: " + caminho);
