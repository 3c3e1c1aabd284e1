/*
 * Wipes transactional rows for a fresh sync, counts rows while tolerating missing tables, and
 * creates, reads and writes the SNGPC tables: registrations, credentials, inventory header and
 * items, the end date of the last movement file, and a history of sends. Each SNGPC method opens
 * its own connection from _connectionString and disposes it on return, so the methods share no
 * state except the database. The single-row tables are limited to id = 1 and written with INSERT
 * ... ON CONFLICT(id) DO UPDATE, so each save replaces that row. CriarTabelasSngpc has to run
 * before the other SNGPC methods, because they assume the tables and columns exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using PDV.Desktop.Wpf;

namespace PDV.Core.Infrastructure.Data;

public partial class DatabaseHelper
{
    /// <summary>
    /// Remove todas as linhas de dados transacionais sem recriar o banco (preserva config_servidor e meta).
    /// Tabelas inexistentes no esquema atual são ignoradas com segurança.
    /// </summary>
    public void LimparParaSincronizacaoDoZero()
    {
        // ORDER: arestas filhas primeiro.
        string[] tabelasOrdenadas =
        {
            "delivery_fila_sync", "pedido_delivery_itens", "pedidos_delivery",
            "delivery_bairros_cache", "mesas_fila_sync", "tickets_cozinha",
            "pagamentos_parciais", "comanda_itens", "comandas_conjuntas", "comandas",
            "tef_transacao", "cupom_pagamento", "cupom_itens",
            "historico_nfce", "cupom", "fatura_orcamentos", "item_orcamentos", "orcamentos",
            "nao_fiscal", "caixa", "faturas_clientes", "venda_crediario_pendente",
            "produto_variacoes", "produto_adicionais", "adicionais", "produtos",
            "clientes", "cidades", "tipos_pagamento", "tabela_preco_itens", "tabela_preco",
            "pdv_lista_preco_ativa",
            "garcons", "impressoras_producao", "mesas"
        };

        // The deletes run between BeginTransaction and Commit. If an exception escapes before
        // Commit, disposing tx at the end of the method rolls back the uncommitted work.
        using var cn = Conn();
        using var tx = cn.BeginTransaction();

        // Foreign key enforcement is switched off for the deletes and switched back on before
        // Commit.
        Exec(cn, "PRAGMA foreign_keys=OFF;");
        // Tables are emptied in the listed order, and missing tables are skipped by
        // LimparTabelaSeExistir. Tables not in the list, including all sngpc_ tables, keep their
        // rows.
        foreach (var tab in tabelasOrdenadas)
            LimparTabelaSeExistir(cn, tab);
        // For a table that uses AUTOINCREMENT, deleting its row from sqlite_sequence resets
        // SQLite's counter. The next insert then gets id 1 instead of continuing after the largest
        // id ever issued.
        foreach (var seqTab in new[] { "delivery_fila_sync", "mesas_fila_sync", "cupom", "orcamentos" })
        {
            // SQLite creates sqlite_sequence only after some AUTOINCREMENT table exists. The bare
            // catch swallows every error from this statement, not just that case.
            try { Exec(cn, "DELETE FROM sqlite_sequence WHERE name=$n;", ("$n", seqTab)); }
            catch { /* sqlite_sequence pode não existir */ }
        }
        Exec(cn, "PRAGMA foreign_keys=ON;");

        tx.Commit();
    }

    /// <summary>
    /// Counts a table with no filter, with the same rule that an error yields 0.
    /// </summary>
    private static int ContarTabela(SqliteConnection cn, string tabela) => ContarRegistros(cn, tabela, null);

    /// <summary>COUNT seguro; devolve 0 se a tabela não existir (bancos antigos).</summary>
    private static int ContarRegistros(SqliteConnection cn, string tabela, string? where)
    {
        try
        {
            using var cmd = cn.CreateCommand();
            // The table name and where are pasted into the SQL text as given. For example,
            // ("cupom", "enviado='N'") builds SELECT COUNT(*) FROM cupom WHERE enviado='N';. A
            // null or blank where gives an unfiltered count.
            cmd.CommandText = string.IsNullOrWhiteSpace(where)
                ? "SELECT COUNT(*) FROM " + tabela + ";"
                : $"SELECT COUNT(*) FROM {tabela} WHERE {where};";
            // COUNT(*) comes back as a 64-bit integer and is converted to int with the invariant
            // culture.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (SqliteException)
        {
            // Any SqliteException, including a bad where clause, returns 0. Callers cannot tell an
            // empty table from a missing one.
            return 0;
        }
    }

    /// <summary>
    /// Gives the same result as ContarRegistros(cn, "cupom", "enviado='N'"): 0 when the cupom table
    /// or the enviado column is missing.
    /// </summary>
    private static int ContarCuponsNaoEnviados(SqliteConnection cn)
    {
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM cupom WHERE enviado='N';";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    private static void LimparTabelaSeExistir(SqliteConnection cn, string tabela)
    {
        // Every SqliteException is swallowed, not only "no such table". A delete that fails for
        // another reason therefore passes silently as well.
        try { Exec(cn, "DELETE FROM " + tabela + ";"); }
        catch (SqliteException) { /* Tabela inexistente em builds antigos (ex.: comandas). */ }
    }

    // ============================================================
    // SNGPC — Schema e CRUD
    // ============================================================

    /// <summary>Cria tabelas SNGPC se não existirem.</summary>
    public void CriarTabelasSngpc()
    {
        // Opens a dedicated connection, so this can run before any other SNGPC method.
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // All CREATE statements run as one multi-statement command. IF NOT EXISTS leaves existing
        // tables untouched, so a column added to this text reaches only new databases. That is why
        // the column checks follow. Tables with CHECK (id = 1) can hold at most one row.
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS sngpc_cadastros (
                    registro TEXT PRIMARY KEY,
                    nome TEXT NOT NULL,
                    classe TEXT NOT NULL,
                    ativo INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sngpc_credenciais (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    email TEXT NOT NULL,
                    senha_protegida TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sngpc_movimentacoes (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    tipo TEXT NOT NULL,
                    data TEXT NOT NULL,
                    codigo TEXT,
                    lote TEXT,
                    quantidade REAL NOT NULL DEFAULT 0,
                    status TEXT NOT NULL DEFAULT 'Pendente',
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sngpc_inventario_cabecalho (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    cnpj_emissor TEXT NOT NULL DEFAULT '',
                    cpf_transmissor TEXT NOT NULL DEFAULT '',
                    data_inventario TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sngpc_inventario_itens (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    registro TEXT NOT NULL,
                    lote TEXT NOT NULL,
                    quantidade REAL NOT NULL,
                    classe TEXT NOT NULL DEFAULT ''
                );

                CREATE TABLE IF NOT EXISTS sngpc_movimentacao_periodo (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    data_fim_ultimo_arquivo TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sngpc_envios (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    tipo TEXT NOT NULL,
                    status TEXT NOT NULL,
                    caminho_arquivo TEXT,
                    resposta TEXT,
                    requisicao_xml TEXT,
                    erro_detalhado TEXT,
                    cnpj_emissor TEXT,
                    hash_identificacao TEXT,
                    consulta_resposta TEXT,
                    consulta_erro TEXT,
                    consulta_em TEXT,
                    created_at TEXT NOT NULL
                );";
        cmd.ExecuteNonQuery();

        // Migração: colunas que possam faltar em bases já criadas.
        GarantirColunaEnviosSngpc(cn, "requisicao_xml");
        GarantirColunaEnviosSngpc(cn, "erro_detalhado");
        GarantirColunaEnviosSngpc(cn, "cnpj_emissor");
        GarantirColunaEnviosSngpc(cn, "hash_identificacao");
        GarantirColunaEnviosSngpc(cn, "consulta_resposta");
        GarantirColunaEnviosSngpc(cn, "consulta_erro");
        GarantirColunaEnviosSngpc(cn, "consulta_em");
    }

    private static void GarantirColunaEnviosSngpc(SqliteConnection cn, string coluna)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(sngpc_envios);";
        using var rd = cmd.ExecuteReader();
        var existe = false;
        while (rd.Read())
        {
            if (string.Equals(rd.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
            {
                existe = true;
                break;
            }
        }
        // The reader is closed before the ALTER runs on the same connection.
        rd.Close();
        if (existe) return;
        using var alter = cn.CreateCommand();
        // The column name is concatenated into the statement as given.
        alter.CommandText = "ALTER TABLE sngpc_envios ADD COLUMN " + coluna + " TEXT;";
        alter.ExecuteNonQuery();
    }

    public bool TentarBuscarDataFimUltimoArquivoSngpc(out DateTime dataFim)
    {
        // Returns false when there is no row (the scalar is null) or when the stored text is not
        // exactly yyyy-MM-dd. On failure TryParseExact leaves dataFim at DateTime.MinValue.
        dataFim = DateTime.MinValue;
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT data_fim_ultimo_arquivo FROM sngpc_movimentacao_periodo WHERE id = 1;";
        return DateTime.TryParseExact(
            cmd.ExecuteScalar() as string,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out dataFim);
    }

    public void SalvarDataFimUltimoArquivoSngpc(DateTime dataFim)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO sngpc_movimentacao_periodo (id, data_fim_ultimo_arquivo, updated_at)
                VALUES (1, $data_fim, $updated_at)
                ON CONFLICT(id) DO UPDATE SET
                    data_fim_ultimo_arquivo = excluded.data_fim_ultimo_arquivo,
                    updated_at = excluded.updated_at;";
        // Only the date part is stored. A value at 18:30 is saved as that day with no time, which
        // matches the format the reader parses.
        cmd.Parameters.AddWithValue("$data_fim", dataFim.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The updated_at timestamp is informational and is never read back by this class.
        cmd.Parameters.AddWithValue("$updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    // ---------- Inventário ----------

    public bool TentarBuscarInventarioSngpc(out string cnpj, out string cpf, out DateTime data)
    {
        // These defaults are what callers get when the method returns false.
        cnpj = string.Empty;
        cpf = string.Empty;
        // If a header row exists but data_inventario does not parse as yyyy-MM-dd, data stays
        // today and the method still returns true.
        data = DateTime.Today;
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT cnpj_emissor, cpf_transmissor, data_inventario FROM sngpc_inventario_cabecalho WHERE id = 1";
        using var rd = cmd.ExecuteReader();
        // Returns false only when no header row exists. A header with zero items still returns
        // true.
        if (!rd.Read()) return false;
        cnpj = rd.GetString(0);
        cpf = rd.GetString(1);
        if (DateTime.TryParseExact(rd.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            data = d;
        return true;
    }

    public List<SngpcInventarioLinha> BuscarItensInventarioSngpc()
    {
        var itens = new List<SngpcInventarioLinha>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Ordering by id returns items in the order SalvarInventarioSngpc inserted them, because
        // that method empties the table first. The REAL quantidade is read back with GetDecimal.
        cmd.CommandText = "SELECT registro, lote, quantidade, classe FROM sngpc_inventario_itens ORDER BY id";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            itens.Add(new SngpcInventarioLinha
            {
                Registro = rd.GetString(0),
                Lote = rd.GetString(1),
                Quantidade = rd.GetDecimal(2),
                Classe = rd.GetString(3)
            });
        return itens;
    }

    public void SalvarInventarioSngpc(string cnpj, string cpf, DateTime data, IEnumerable<SngpcInventarioLinha> itens)
    {
        // Replaces the whole inventory in one transaction: upsert the header, delete every item,
        // insert the given items. Nothing becomes visible until Commit. An exception before that
        // rolls back, leaving the previous inventory intact.
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var tx = cn.BeginTransaction();

        using (var up = cn.CreateCommand())
        {
            up.Transaction = tx;
            up.CommandText = @"
                    INSERT INTO sngpc_inventario_cabecalho (id, cnpj_emissor, cpf_transmissor, data_inventario, updated_at)
                    VALUES (1, $cnpj, $cpf, $data, $updated_at)
                    ON CONFLICT(id) DO UPDATE SET
                        cnpj_emissor = excluded.cnpj_emissor,
                        cpf_transmissor = excluded.cpf_transmissor,
                        data_inventario = excluded.data_inventario,
                        updated_at = excluded.updated_at;";
            // cnpj and cpf are trimmed before storage. The time part of data is dropped by the
            // yyyy-MM-dd format.
            up.Parameters.AddWithValue("$cnpj", cnpj.Trim());
            up.Parameters.AddWithValue("$cpf", cpf.Trim());
            up.Parameters.AddWithValue("$data", data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            up.Parameters.AddWithValue("$updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            up.ExecuteNonQuery();
        }

        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            // Old items are removed unconditionally. An empty itens leaves a header with no items.
            del.CommandText = "DELETE FROM sngpc_inventario_itens";
            del.ExecuteNonQuery();
        }

        using (var ins = cn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = @"
                    INSERT INTO sngpc_inventario_itens (registro, lote, quantidade, classe)
                    VALUES ($registro, $lote, $quantidade, $classe);";
            // The four parameters are created once and the statement is prepared once. Each item
            // then only rebinds values and executes.
            var pReg = ins.Parameters.Add("$registro", SqliteType.Text);
            var pLote = ins.Parameters.Add("$lote", SqliteType.Text);
            var pQtd = ins.Parameters.Add("$quantidade", SqliteType.Real);
            var pCls = ins.Parameters.Add("$classe", SqliteType.Text);
            ins.Prepare();
            // itens is enumerated once, inside the open transaction. Quantidade goes to a REAL
            // parameter, so the stored value is floating point.
            foreach (var item in itens)
            {
                pReg.Value = item.Registro;
                pLote.Value = item.Lote;
                pQtd.Value = item.Quantidade;
                pCls.Value = item.Classe;
                ins.ExecuteNonQuery();
            }
        }

        tx.Commit();
    }

    // ---------- Credenciais ----------

    [SupportedOSPlatform("windows")]
    public bool TentarBuscarCredenciaisSngpc(out string email, out string senha)
    {
        email = string.Empty;
        senha = string.Empty;
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT email, senha_protegida FROM sngpc_credenciais WHERE id = 1";
        using var rd = cmd.ExecuteReader();
        // With no credentials row, both outputs stay empty and the method returns false.
        if (!rd.Read()) return false;
        try
        {
            // The stored value is Base64 of a DPAPI blob protected for the current Windows user.
            // Bad Base64 raises FormatException. Data protected under another user, or corrupted,
            // raises CryptographicException. Both cases return false.
            var protegida = Convert.FromBase64String(rd.GetString(1));
            var bytes = ProtectedData.Unprotect(protegida, null, DataProtectionScope.CurrentUser);
            // email is assigned only after decryption succeeds, so on false both outputs remain
            // empty.
            email = rd.GetString(0);
            senha = Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Windows-only because DPAPI ProtectedData is used. Only the same user account can read the
    /// password back through TentarBuscarCredenciaisSngpc.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void SalvarCredenciaisSngpc(string email, string senha)
    {
        // The password is encrypted before the database is opened and is not trimmed, while the
        // email is. No extra entropy is passed, matching the null used when unprotecting.
        var protegida = ProtectedData.Protect(Encoding.UTF8.GetBytes(senha), null, DataProtectionScope.CurrentUser);
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO sngpc_credenciais (id, email, senha_protegida, updated_at)
                VALUES (1, $email, $senha, $updated_at)
                ON CONFLICT(id) DO UPDATE SET
                    email = excluded.email,
                    senha_protegida = excluded.senha_protegida,
                    updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$email", email.Trim());
        cmd.Parameters.AddWithValue("$senha", Convert.ToBase64String(protegida));
        cmd.Parameters.AddWithValue("$updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.ExecuteNonQuery();
    }

    // ---------- Cadastros SNGPC ----------

    public List<SngpcCadastroLinha> BuscarCadastrosSngpc()
    {
        var lista = new List<SngpcCadastroLinha>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Only rows with ativo = 1 are returned, sorted by nome.
        cmd.CommandText = "SELECT registro, nome, classe FROM sngpc_cadastros WHERE ativo = 1 ORDER BY nome";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new SngpcCadastroLinha
            {
                Registro = rd.GetString(0),
                Nome = rd.GetString(1),
                Classe = rd.GetString(2)
            });
        return lista;
    }

    public void SalvarCadastroSngpc(string registro, string nome, string classe)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Upserts on registro. A repeat save overwrites nome and classe and sets ativo back to 1.
        // created_at keeps the first insert's value because the update clause does not touch it.
        cmd.CommandText = @"
                INSERT INTO sngpc_cadastros (registro, nome, classe, ativo, created_at)
                VALUES ($registro, $nome, $classe, 1, $created_at)
                ON CONFLICT(registro) DO UPDATE SET
                    nome = excluded.nome,
                    classe = excluded.classe,
                    ativo = 1;";
        cmd.Parameters.AddWithValue("$registro", registro);
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$classe", classe);
        cmd.Parameters.AddWithValue("$created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.ExecuteNonQuery();
    }

    // ---------- Histórico de envios ----------

    public List<SngpcEnvioLinha> BuscarEnviosSngpc(int limite = 30)
    {
        var lista = new List<SngpcEnvioLinha>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
                SELECT id, created_at, tipo, status, caminho_arquivo, resposta, requisicao_xml,
                       erro_detalhado, cnpj_emissor, hash_identificacao, consulta_resposta,
                       consulta_erro, consulta_em
                FROM sngpc_envios ORDER BY id DESC LIMIT $limite;";
        // The limit is clamped to 1..200. For example, 0 becomes 1 and 500 becomes 200. Rows come
        // newest first by id.
        cmd.Parameters.AddWithValue("$limite", Math.Clamp(limite, 1, 200));
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var dt = rd.GetString(1);
            string dataFmt;
            // created_at values in yyyy-MM-dd HH:mm:ss are shown as dd/MM/yyyy HH:mm. Text in any
            // other shape is shown unchanged.
            if (DateTime.TryParseExact(dt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed))
                dataFmt = parsed.ToString("dd/MM/yyyy HH:mm");
            else
                dataFmt = dt;
            // Nullable columns map to null. The consulta_ columns stay null until
            // AtualizarConsultaEnvioSngpc writes them.
            lista.Add(new SngpcEnvioLinha
            {
                Id = rd.GetInt64(0),
                Data = dataFmt,
                Tipo = rd.GetString(2),
                Status = rd.GetString(3),
                CaminhoArquivo = rd.IsDBNull(4) ? null : rd.GetString(4),
                Resposta = rd.IsDBNull(5) ? null : rd.GetString(5),
                RequisicaoXml = rd.IsDBNull(6) ? null : rd.GetString(6),
                ErroDetalhado = rd.IsDBNull(7) ? null : rd.GetString(7),
                Cnpj = rd.IsDBNull(8) ? null : rd.GetString(8),
                Hash = rd.IsDBNull(9) ? null : rd.GetString(9),
                ConsultaResposta = rd.IsDBNull(10) ? null : rd.GetString(10),
                ConsultaErro = rd.IsDBNull(11) ? null : rd.GetString(11),
                ConsultaEm = rd.IsDBNull(12) ? null : rd.GetString(12)
            });
        }
        return lista;
    }

    /// <summary>Grava envio e devolve o id interno (usado para consultar depois).</summary>
    public long SalvarEnvioSngpc(
        string tipo, string status, string? caminhoArquivo,
        string? requisicaoXml = null, string? resposta = null,
        string? erroDetalhado = null, string? cnpj = null, string? hash = null)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // The INSERT and SELECT last_insert_rowid() run on the same connection in one command.
        // ExecuteScalar therefore returns the new row's id, which callers pass later to
        // AtualizarConsultaEnvioSngpc.
        cmd.CommandText = @"
                INSERT INTO sngpc_envios
                    (tipo, status, caminho_arquivo, resposta, requisicao_xml, erro_detalhado,
                     cnpj_emissor, hash_identificacao, created_at)
                VALUES ($tipo, $status, $caminho, $resposta, $requisicao_xml, $erro_detalhado,
                        $cnpj, $hash, $created_at);
                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$tipo", tipo);
        cmd.Parameters.AddWithValue("$status", status);
        // A null argument is bound as DBNull.Value so the column is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$caminho", caminhoArquivo ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$resposta", resposta ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$requisicao_xml", requisicaoXml ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$erro_detalhado", erroDetalhado ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$cnpj", cnpj ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$hash", hash ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Grava resultado da consulta ao webservice no envio correspondente.</summary>
    public void AtualizarConsultaEnvioSngpc(long id, string status, string? resposta, string? erro)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Overwrites status and replaces all three consulta fields; a null resposta or erro clears
        // the stored value. An id with no matching row updates nothing and raises no error.
        cmd.CommandText = @"
                UPDATE sngpc_envios
                SET status = $status,
                    consulta_resposta = $resposta,
                    consulta_erro = $erro,
                    consulta_em = $consulta_em
                WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$resposta", resposta ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$erro", erro ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$consulta_em", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }
}
