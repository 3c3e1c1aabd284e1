/*
 * Checks that a fresh database has its main tables, all empty, and that running CriarTabelas again
 * leaves the schema unchanged. It does this by comparing a text snapshot of sqlite_master taken
 * before and after the call.
 */
using Xunit;

namespace PDV.Tests;

public class SchemaTests
{
    private static string Schema(BancoTemporario banco)
    {
        using var cn = banco.Abrir();
        using var cmd = cn.CreateCommand();
        // Builds one string from the type, name and SQL of every schema object, sorted by name and
        // separated by newlines, so two snapshots can be compared as plain strings.
        cmd.CommandText = "SELECT group_concat(type || ':' || name || ':' || ifnull(sql, ''), char(10)) FROM (SELECT * FROM sqlite_master ORDER BY name)";
        return (string)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void CriarTabelasMontaOSchemaESegundaExecucaoNaoMudaNada()
    {
        using var banco = new BancoTemporario();
        // garcons nasce na sincronização dos garçons (e no servidor dos garçons), não aqui.
        foreach (var tabela in new[] { "clientes", "produtos", "emitente", "cupom", "nfe" })
            Assert.Equal(0L, banco.Escalar($"SELECT COUNT(*) FROM {tabela}"));

        // If CriarTabelas added, dropped or redefined anything on a database that already has its
        // tables, this snapshot would differ from the one taken after the call.
        var antes = Schema(banco);
        banco.Db.CriarTabelas();
        Assert.Equal(antes, Schema(banco));
    }
}
