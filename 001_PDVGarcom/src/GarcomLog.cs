using System.Text;

namespace PDV.Garcom;

/// <summary>
/// Log do servidor do garçom: uma linha por evento em Logs\garcom-AAAAMMDD.log ao lado do
/// executável (a pasta que o PDV abre), pois como serviço não há console. Em sessão interativa a
/// linha também vai para o console.
/// </summary>
public static class GarcomLog
{
    private static readonly object _lock = new();
    private static readonly string _pasta = Path.Combine(AppContext.BaseDirectory, "Logs");

    public static void Info(string mensagem) => Escrever("INFO", mensagem);

    public static void Error(string mensagem, Exception ex) => Escrever("ERROR", $"{mensagem}: {ex}");

    private static void Escrever(string nivel, string mensagem)
    {
        var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {mensagem}";
        if (Environment.UserInteractive)
            Console.WriteLine(linha);
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_pasta);
                File.AppendAllText(Path.Combine(_pasta, $"garcom-{DateTime.Now:yyyyMMdd}.log"), linha + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Pasta sem permissão de escrita: o servidor segue sem log em arquivo.
        }
    }
}
