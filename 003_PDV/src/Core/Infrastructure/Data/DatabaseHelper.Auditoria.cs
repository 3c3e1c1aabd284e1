/*
 * Keeps a local SQLite queue of cash-register audit events. SalvarAuditoria inserts rows with
 * enviado = 0, BuscarAuditoriaPendente reads them oldest first, and MarcarAuditoriaEnviada or
 * IncrementarTentativaAuditoria update them by uuid. CriarTabelaAuditoria must have run before the
 * others so that the table and its indexes exist, and each run also purges old delivered rows.
 * Timestamps are stored as invariant "yyyy-MM-dd HH:mm:ss" text, so string comparison matches
 * chronological order for the range query and the purge. Each method opens and disposes its own
 * connection from _connectionString, so no connection state is shared between calls.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;  
using System.Collections.Generic; // Adicionado para List<>  
using System.Buffers;  
using Microsoft.Data.Sqlite;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {

        #region Auditoria do caixa (anti-fraude)

        /// <summary>Garante a tabela de auditoria (caso a migração inicial não a tenha criado).</summary>
        public void CriarTabelaAuditoria()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The unique uuid constraint is what lets SalvarAuditoria skip duplicates. The
            // (enviado, id) index serves the pending scan and the ocorrido_em index serves the
            // date range query. The final DELETE drops only delivered rows whose ocorrido_em is
            // more than 365 days before the local current time, while pending rows are kept
            // however old they are.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS auditoria (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    uuid TEXT NOT NULL UNIQUE,
                    tipo TEXT NOT NULL,
                    descricao TEXT NOT NULL,
                    caixa_id INTEGER,
                    usuario_id INTEGER NOT NULL DEFAULT 0,
                    usuario_nome TEXT,
                    autorizacao TEXT,
                    motivo TEXT,
                    referencia TEXT,
                    produto_id INTEGER,
                    produto_nome TEXT,
                    quantidade REAL,
                    valor REAL,
                    valor_anterior REAL,
                    dados_json TEXT,
                    terminal TEXT,
                    ocorrido_em TEXT NOT NULL,
                    enviado INTEGER NOT NULL DEFAULT 0,
                    tentativas INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_auditoria_enviado ON auditoria(enviado, id);
                CREATE INDEX IF NOT EXISTS idx_auditoria_ocorrido ON auditoria(ocorrido_em);
                DELETE FROM auditoria WHERE enviado = 1 AND ocorrido_em < datetime('now', 'localtime', '-365 days');";
            cmd.ExecuteNonQuery();
        }

        public void SalvarAuditoria(EventoAuditoria e)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE plus the unique uuid makes saving the same event twice a no-op: the
            // second call inserts nothing and raises no error. enviado and tentativas are left to
            // their column defaults of 0, so every new row starts pending.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO auditoria (
                    uuid, tipo, descricao, caixa_id, usuario_id, usuario_nome, autorizacao, motivo, referencia,
                    produto_id, produto_nome, quantidade, valor, valor_anterior, dados_json, terminal, ocorrido_em
                ) VALUES (
                    $uuid, $tipo, $descricao, $caixa_id, $usuario_id, $usuario_nome, $autorizacao, $motivo, $referencia,
                    $produto_id, $produto_nome, $quantidade, $valor, $valor_anterior, $dados_json, $terminal, $ocorrido_em
                )";
            cmd.Parameters.AddWithValue("$uuid", e.Uuid);
            cmd.Parameters.AddWithValue("$tipo", e.Tipo);
            cmd.Parameters.AddWithValue("$descricao", e.Descricao);
            // Optional properties are sent as DBNull when null so the column stores SQL NULL.
            // LerAuditoria maps those back to null, except usuario_nome and terminal, which come
            // back as empty strings.
            cmd.Parameters.AddWithValue("$caixa_id", (object?)e.CaixaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$usuario_id", e.UsuarioId);
            cmd.Parameters.AddWithValue("$usuario_nome", (object?)e.UsuarioNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$autorizacao", (object?)e.Autorizacao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$motivo", (object?)e.Motivo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$referencia", (object?)e.Referencia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$produto_id", (object?)e.ProdutoId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$produto_nome", (object?)e.ProdutoNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$quantidade", (object?)e.Quantidade ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$valor", (object?)e.Valor ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$valor_anterior", (object?)e.ValorAnterior ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dados_json", (object?)e.DadosJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$terminal", (object?)e.Terminal ?? DBNull.Value);
            // Invariant culture keeps the stored text in one fixed format on any machine. That
            // format matches the exact parse in LerAuditoria and the text comparisons in
            // ListarAuditoria and the purge.
            cmd.Parameters.AddWithValue("$ocorrido_em", e.OcorridoEm.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns up to limite undelivered events (enviado = 0) in id order, so the oldest are
        /// handed out first. Repeated calls return the same rows until they are marked delivered,
        /// whatever their tentativas count.
        /// </summary>
        public List<EventoAuditoria> BuscarAuditoriaPendente(int limite = 200)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, uuid, tipo, descricao, caixa_id, usuario_id, usuario_nome, autorizacao, motivo, referencia,
                       produto_id, produto_nome, quantidade, valor, valor_anterior, dados_json, terminal, ocorrido_em, tentativas, enviado
                FROM auditoria WHERE enviado = 0 ORDER BY id LIMIT $limite";
            cmd.Parameters.AddWithValue("$limite", limite);
            return LerAuditoria(cmd);
        }

        /// <summary>Eventos em um intervalo (para relatório gerencial).</summary>
        public List<EventoAuditoria> ListarAuditoria(DateTime inicio, DateTime fim, int limite = 5000)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // BETWEEN is inclusive at both ends and compares formatted text, which works only
            // because both bounds use the stored column's format. A fim at midnight therefore
            // includes only events stamped exactly 00:00:00 on that day. Newest events come first,
            // with id breaking ties within the same second, and at most limite rows are returned.
            cmd.CommandText = @"
                SELECT id, uuid, tipo, descricao, caixa_id, usuario_id, usuario_nome, autorizacao, motivo, referencia,
                       produto_id, produto_nome, quantidade, valor, valor_anterior, dados_json, terminal, ocorrido_em, tentativas, enviado
                FROM auditoria WHERE ocorrido_em BETWEEN $ini AND $fim ORDER BY ocorrido_em DESC, id DESC LIMIT $limite";
            cmd.Parameters.AddWithValue("$ini", inicio.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$fim", fim.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$limite", limite);
            return LerAuditoria(cmd);
        }

        /// <summary>
        /// Any exception, such as a missing table, yields 0, so callers cannot tell an empty queue
        /// from a failed count.
        /// </summary>
        public int ContarAuditoriaPendente()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM auditoria WHERE enviado = 0";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch { return 0; }
        }

        /// <summary>
        /// Maps rows from both SELECTs in this region by column position, so both queries must list
        /// the same 20 columns in the same order: ocorrido_em is ordinal 17, tentativas 18 and
        /// enviado 19. The command's connection must still be open, which is why callers invoke
        /// this inside their own using scope.
        /// </summary>
        private static List<EventoAuditoria> LerAuditoria(SqliteCommand cmd)
        {
            var lista = new List<EventoAuditoria>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A NULL or unparsable ocorrido_em leaves oc at DateTime's default value. The
                // mapping below then substitutes the current local time instead of failing the
                // whole read.
                DateTime.TryParseExact(reader.IsDBNull(17) ? null : reader.GetString(17), "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var oc);
                // Enviado is true only when the stored value is exactly 1. Nullable numeric
                // columns become null, while usuario_nome and terminal become empty strings.
                lista.Add(new EventoAuditoria
                {
                    Id = reader.GetInt64(0),
                    Uuid = reader.GetString(1),
                    Tipo = reader.GetString(2),
                    Descricao = reader.GetString(3),
                    CaixaId = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4),
                    UsuarioId = reader.GetInt32(5),
                    UsuarioNome = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    Autorizacao = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Motivo = reader.IsDBNull(8) ? null : reader.GetString(8),
                    Referencia = reader.IsDBNull(9) ? null : reader.GetString(9),
                    ProdutoId = reader.IsDBNull(10) ? (int?)null : reader.GetInt32(10),
                    ProdutoNome = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Quantidade = reader.IsDBNull(12) ? (decimal?)null : reader.GetDecimal(12),
                    Valor = reader.IsDBNull(13) ? (decimal?)null : reader.GetDecimal(13),
                    ValorAnterior = reader.IsDBNull(14) ? (decimal?)null : reader.GetDecimal(14),
                    DadosJson = reader.IsDBNull(15) ? null : reader.GetString(15),
                    Terminal = reader.IsDBNull(16) ? string.Empty : reader.GetString(16),
                    OcorridoEm = oc == default ? DateTime.Now : oc,
                    Tentativas = reader.GetInt32(18),
                    Enviado = reader.GetInt32(19) == 1
                });
            }
            return lista;
        }

        /// <summary>
        /// Sets enviado = 1 for each given uuid, and a uuid with no matching row changes nothing
        /// and raises no error. All updates share one transaction, so either every update is
        /// committed or, if one throws, disposing the uncommitted transaction rolls them all back.
        /// </summary>
        public void MarcarAuditoriaEnviada(IEnumerable<string> uuids)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE auditoria SET enviado = 1 WHERE uuid = $uuid";
            // The parameter is created once and only its Value changes per uuid, so the same
            // command is reused for each row.
            var p = cmd.Parameters.Add("$uuid", SqliteType.Text);
            foreach (var u in uuids) { p.Value = u; cmd.ExecuteNonQuery(); }
            tx.Commit();
        }

        /// <summary>
        /// Adds one to tentativas for each uuid in a single transaction, so a uuid listed twice is
        /// incremented twice. enviado is not touched, so the events stay in the pending set
        /// returned by BuscarAuditoriaPendente.
        /// </summary>
        public void IncrementarTentativaAuditoria(IEnumerable<string> uuids)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE auditoria SET tentativas = tentativas + 1 WHERE uuid = $uuid";
            var p = cmd.Parameters.Add("$uuid", SqliteType.Text);
            foreach (var u in uuids) { p.Value = u; cmd.ExecuteNonQuery(); }
            tx.Commit();
        }

        /// <summary>Atualiza o id de caixa dos eventos ainda pendentes (quando uma sincronização remapeia os caixas).</summary>
        public void AtualizarCaixaAuditoria(int idAntigo, int idNovo)
        {
            // Equal ids would make the update change nothing, so the connection is skipped
            // entirely.
            if (idAntigo == idNovo) return;
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Only pending rows are remapped; events already delivered keep the caixa_id they
                // had. Failures are logged and swallowed, so the caller continues even when the
                // update did not happen.
                cmd.CommandText = "UPDATE auditoria SET caixa_id = $novo WHERE caixa_id = $antigo AND enviado = 0";
                cmd.Parameters.AddWithValue("$novo", idNovo);
                cmd.Parameters.AddWithValue("$antigo", idAntigo);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Error("Falha ao atualizar caixa dos eventos de auditoria", ex, "Auditoria"); }
        }

        /// <summary>
        /// Id do caixa aberto do usuário.</summary>
        public int? ObterCaixaAbertoIdAuditoria(int usuarioId)
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Picks the caixa row with status 1 for this user, taking the most recent by
                // created_at when there are several.
                cmd.CommandText = "SELECT id FROM caixa WHERE usuario_id = $u AND status = 1 ORDER BY created_at DESC LIMIT 1";
                cmd.Parameters.AddWithValue("$u", usuarioId);
                var o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches. That case, a DBNull id and any
                // exception all produce null.
                return (o != null && o != DBNull.Value) ? Convert.ToInt32(o) : (int?)null;
            }
            catch { return null; }
        }

        #endregion

    }
}
