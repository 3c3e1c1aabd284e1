using Microsoft.Data.Sqlite;
using PDV.Core.Infrastructure.Data;

namespace PDV.Tests;

/// <summary>
/// Banco SQLite novo numa pasta temporária, com o schema do PDV (DatabaseHelper.CriarTabelas).
/// </summary>
public sealed class BancoTemporario : IDisposable
{
    public string Pasta { get; } = Directory.CreateTempSubdirectory("pdv-testes-").FullName;
    public string Caminho { get; }
    public DatabaseHelper Db { get; }

    public BancoTemporario(bool criarTabelas = true)
    {
        Caminho = Path.Combine(Pasta, "Banco.sqlite");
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
