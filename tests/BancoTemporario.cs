using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared.Constants;
using Xunit;

// Os testes dividem estado do processo (Sessao, a pasta de dados, o banco do programa).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDV.Tests;

/// <summary>
/// Banco SQLite novo com o schema do PDV (DatabaseHelper.CriarTabelas): numa pasta temporária, ou
/// no caminho do banco do programa (ApplicationConstants.GetCaminhoBanco), que os serviços
/// estáticos (auditoria) abrem sozinhos.
/// </summary>
public sealed class BancoTemporario : IDisposable
{
    public string Pasta { get; } = Directory.CreateTempSubdirectory("pdv-testes-").FullName;
    public string Caminho { get; }
    public DatabaseHelper Db { get; }

    public BancoTemporario(bool criarTabelas = true, bool bancoDoPrograma = false)
    {
        Caminho = Path.Combine(Pasta, "Banco.sqlite");
        if (bancoDoPrograma)
        {
            Caminho = ApplicationConstants.GetCaminhoBanco();
            Directory.CreateDirectory(Path.GetDirectoryName(Caminho)!);
            SqliteConnection.ClearAllPools();
            File.Delete(Caminho);
        }
        Db = new DatabaseHelper(Caminho);
        if (criarTabelas) Db.CriarTabelas();
    }

    public SqliteConnection Abrir()
    {
        var cn = new SqliteConnection($"Data Source={Caminho}");
        cn.Open();
        return cn;
    }

    public object? Escalar(string sql, params (string nome, object valor)[] ps)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, valor) in ps) cmd.Parameters.AddWithValue(nome, valor);
        return cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}

public static class Configuracao
{
    /// <summary>Uma porta de 127.0.0.1 livre no momento (nada escuta nela).</summary>
    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>appsettings com a API da nuvem num endereço de 127.0.0.1 (sem servidor, se nenhum for dado).</summary>
    public static IConfiguration Api(string? baseUrl = null, params (string chave, string valor)[] extras)
    {
        var valores = new Dictionary<string, string?>
        {
            ["API:Ambiente"] = "Personalizado",
            ["API:BaseUrl"] = baseUrl ?? $"http://127.0.0.1:{PortaLivre()}",
        };
        foreach (var (chave, valor) in extras) valores[chave] = valor;
        return new ConfigurationBuilder().AddInMemoryCollection(valores).Build();
    }
}

/// <summary>
/// appsettings.json de teste na pasta de dados do PDV (onde AppSettingsManager o lê), em JSON puro;
/// o arquivo anterior volta no Dispose. Com Fiscal:Preview, a impressão ESC/POS vira um arquivo em
/// Preview/ (lido por <see cref="UltimaImpressao"/>).
/// </summary>
public sealed class AppSettingsDeTeste : IDisposable
{
    private readonly string _caminho = Path.Combine(ApplicationConstants.GetDataDirectory(), "appsettings.json");
    private readonly string? _anterior;
    public string PastaPreview { get; } = Path.Combine(ApplicationConstants.GetDataDirectory(), "Preview");

    public AppSettingsDeTeste(string json)
    {
        // EscPos grava em CP850, como o programa registra ao criar o CupomNaoFiscalService.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        Directory.CreateDirectory(Path.GetDirectoryName(_caminho)!);
        _anterior = File.Exists(_caminho) ? File.ReadAllText(_caminho) : null;
        File.WriteAllText(_caminho, json);
        if (Directory.Exists(PastaPreview)) Directory.Delete(PastaPreview, true);
    }

    public string UltimaImpressao()
    {
        var arquivo = Directory.GetFiles(PastaPreview, "preview_*.txt").OrderBy(f => f).Last();
        return File.ReadAllText(arquivo, System.Text.Encoding.GetEncoding(850));
    }

    public void Dispose()
    {
        if (_anterior != null) File.WriteAllText(_caminho, _anterior); else File.Delete(_caminho);
    }
}
