/*
 * Keeps local SQLite data for three jobs: surveys with their questions and per-user "already
 * answered" markers, survey answers recorded on this device and queued for sending, and waiter
 * checkout requests that move through a status cycle; it also creates the price-list tables.
 * Surveys are replaced wholesale by SubstituirEnquetesNaTransacao and read back through
 * CarregarEnquete, which BuscarEnquetesPendentes and BuscarEnquete share. Answers are inserted,
 * fetched while unsent, then marked sent or have their attempt count raised. Checkout rows are
 * listed while pending, claimed with a conditional status update, then either concluded or failed,
 * and a failure returns the row to pending until the attempt limit is reached.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Enquetes;
using PDV.Core.Domain.Entities;
using System.Data.Common;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Makes the local survey tables mirror exactly the incoming list: every existing row is
        /// deleted and only the accepted surveys are written back. All statements run on the
        /// connection passed in, and no transaction is opened or committed in this method.
        /// </summary>
        private static void SubstituirEnquetesNaTransacao(SqliteConnection cn, IEnumerable<EnqueteDto> enquetes)
        {
            // Question and answered-marker rows are deleted before the parent surveys, so no child
            // row is left pointing at a removed survey.
            Exec(cn, "DELETE FROM enquete_perguntas; DELETE FROM enquete_respondidas; DELETE FROM enquetes;");
            // One timestamp is taken for the whole call, so every survey written here gets the
            // same sincronizado_em.
            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A survey with Id 0 or with no questions is skipped entirely, and its RespondidaPor
            // markers are dropped with it.
            foreach (EnqueteDto enq in enquetes.Where(e => e.Id > 0 && e.Perguntas.Count > 0))
            {
                // Optional fields that are null are passed as DBNull so they are stored as SQL
                // NULL rather than failing parameter binding.
                Exec(cn, @"INSERT INTO enquetes (id, titulo, descricao, data_fim, atualizado_em, sincronizado_em)
                           VALUES ($id, $titulo, $descricao, $fim, $atualizado, $agora);",
                    ("$id", enq.Id), ("$titulo", enq.Titulo),
                    ("$descricao", (object?)enq.Descricao ?? DBNull.Value),
                    ("$fim", (object?)enq.DataFim ?? DBNull.Value),
                    ("$atualizado", (object?)enq.AtualizadoEm ?? DBNull.Value),
                    ("$agora", agora));
                // A null Opcoes is stored as an empty JSON array, so CarregarEnquete always finds
                // a list to deserialize.
                foreach (EnquetePerguntaDto p in enq.Perguntas)
                    Exec(cn, @"INSERT OR REPLACE INTO enquete_perguntas (id, enquete_id, ordem, texto, tipo, opcoes_json, obrigatoria)
                               VALUES ($id, $enquete, $ordem, $texto, $tipo, $opcoes, $obrigatoria);",
                        ("$id", p.Id), ("$enquete", enq.Id), ("$ordem", p.Ordem), ("$texto", p.Texto), ("$tipo", p.Tipo),
                        ("$opcoes", JsonConvert.SerializeObject(p.Opcoes ?? new List<string>())),
                        ("$obrigatoria", p.Obrigatoria ? 1 : 0));
                // Distinct removes repeated user ids, and INSERT OR IGNORE skips any row that
                // still conflicts with a key.
                foreach (int uid in enq.RespondidaPor.Distinct())
                    Exec(cn, "INSERT OR IGNORE INTO enquete_respondidas (enquete_id, usuario_id) VALUES ($e, $u);", ("$e", enq.Id), ("$u", uid));
            }
        }

        /// <summary>
        /// Returns the surveys a user still has to answer: those not yet ended and with no row for
        /// that user in either the local answers table or the answered-marker table. On any
        /// exception the error is logged and the surveys gathered before the failure are returned,
        /// possibly none.
        /// </summary>
        public List<EnqueteDto> BuscarEnquetesPendentes(int usuarioId)
        {
            var lista = new List<EnqueteDto>();
            try
            {
                using var cn = Conn();
                GarantirTabelasEnquetes(cn);
                using var cmd = cn.CreateCommand();
                // date() compares only the calendar day in local time, so a survey whose data_fim
                // is today is still listed for the whole day.
                cmd.CommandText = @"
                    SELECT e.id FROM enquetes e
                    WHERE (e.data_fim IS NULL OR date(e.data_fim) >= date('now', 'localtime'))
                      AND NOT EXISTS (SELECT 1 FROM enquete_respostas r WHERE r.enquete_id = e.id AND r.usuario_id = $u)
                      AND NOT EXISTS (SELECT 1 FROM enquete_respondidas d WHERE d.enquete_id = e.id AND d.usuario_id = $u)
                    ORDER BY e.id;";
                cmd.Parameters.AddWithValue("$u", usuarioId);
                List<int> ids = new();
                // The ids are collected and the reader is disposed before CarregarEnquete runs
                // further commands on the same connection.
                using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt32(0));
                foreach (int id in ids)
                {
                    var enq = CarregarEnquete(cn, id);
                    // A survey that now has no question rows is left out, matching the filter
                    // applied when surveys are saved.
                    if (enq != null && enq.Perguntas.Count > 0) lista.Add(enq);
                }
            }
            catch (Exception ex) { Logger.Error("Erro ao ler enquetes pendentes", ex, "DatabaseHelper.BuscarEnquetesPendentes"); }
            return lista;
        }

        /// <summary>
        /// True when either table holds a row for this survey and user; SQLite evaluates the EXISTS
        /// expression to 1 or 0. Unlike BuscarEnquetesPendentes, exceptions are not caught here and
        /// reach the caller.
        /// </summary>
        public bool EnqueteRespondida(int enqueteId, int usuarioId)
        {
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                SELECT EXISTS (SELECT 1 FROM enquete_respostas WHERE enquete_id = $e AND usuario_id = $u)
                    OR EXISTS (SELECT 1 FROM enquete_respondidas WHERE enquete_id = $e AND usuario_id = $u);";
            cmd.Parameters.AddWithValue("$e", enqueteId);
            cmd.Parameters.AddWithValue("$u", usuarioId);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        public EnqueteDto? BuscarEnquete(int enqueteId)
        {
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            return CarregarEnquete(cn, enqueteId);
        }

        /// <summary>
        /// Builds a survey in two queries, first the header row and then its questions, and returns
        /// null when no survey has that id. Questions are sorted by ordem and then id, so questions
        /// that share an ordem keep a stable order.
        /// </summary>
        private static EnqueteDto? CarregarEnquete(SqliteConnection cn, int enqueteId)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT id, titulo, descricao, data_fim, atualizado_em FROM enquetes WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", enqueteId);
            EnqueteDto enq;
            using (var r = cmd.ExecuteReader())
            {
                // Returning inside the using block still disposes the reader.
                if (!r.Read()) return null;
                enq = new EnqueteDto
                {
                    Id = r.GetInt32(0),
                    Titulo = r.GetString(1),
                    Descricao = r.IsDBNull(2) ? null : r.GetString(2),
                    DataFim = r.IsDBNull(3) ? null : r.GetString(3),
                    AtualizadoEm = r.IsDBNull(4) ? null : r.GetString(4),
                };
            }
            using var cmdP = cn.CreateCommand();
            cmdP.CommandText = @"SELECT id, ordem, texto, tipo, opcoes_json, obrigatoria
                               FROM enquete_perguntas WHERE enquete_id = $id ORDER BY ordem, id;";
            cmdP.Parameters.AddWithValue("$id", enqueteId);
            using (var r = cmdP.ExecuteReader())
                while (r.Read())
                {
                    List<string> opcoes;
                    // A NULL, JSON null or malformed opcoes_json gives an empty option list
                    // instead of failing the whole survey.
                    try { opcoes = r.IsDBNull(4) ? new List<string>() : (JsonConvert.DeserializeObject<List<string>>(r.GetString(4)) ?? new()); }
                    catch (JsonException) { opcoes = new(); }
                    // Obrigatoria is stored as 0 or 1, and only exactly 1 reads back as true.
                    enq.Perguntas.Add(new EnquetePerguntaDto
                    {
                        Id = r.GetInt32(0), Ordem = r.GetInt32(1), Texto = r.GetString(2),
                        Tipo = r.GetString(3), Opcoes = opcoes, Obrigatoria = r.GetInt32(5) == 1
                    });
                }
            return enq;
        }

        /// <summary>
        /// Inserts one answer row and reports success as a bool; any failure is logged and returns
        /// false instead of throwing. The enviado and tentativas columns are not set here, so their
        /// values come from the table definition made in GarantirTabelasEnquetes.
        /// </summary>
        public bool SalvarRespostaEnquete(EnqueteRespostaLocal resposta)
        {
            try
            {
                using var cn = Conn();
                GarantirTabelasEnquetes(cn);
                // The items are stored as a JSON array and parsed back in
                // BuscarRespostasEnquetePendentes. The yyyy-MM-dd HH:mm:ss timestamp sorts
                // chronologically as text, which the ORDER BY respondido_em there relies on.
                Exec(cn, @"INSERT INTO enquete_respostas (uuid, enquete_id, usuario_id, usuario_nome, versao, itens_json, respondido_em)
                           VALUES ($uuid, $enquete, $usuario, $nome, $versao, $itens, $em);",
                    ("$uuid", resposta.Uuid), ("$enquete", resposta.EnqueteId), ("$usuario", resposta.UsuarioId),
                    ("$nome", resposta.UsuarioNome), ("$versao", resposta.Versao),
                    ("$itens", JsonConvert.SerializeObject(resposta.Itens)),
                    ("$em", resposta.RespondidoEm.ToString("yyyy-MM-dd HH:mm:ss")));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao gravar resposta de enquete", ex, "DatabaseHelper.SalvarRespostaEnquete");
                return false;
            }
        }

        /// <summary>
        /// Returns up to limite unsent answers, oldest first. In SQLite a negative LIMIT means no
        /// limit at all.
        /// </summary>
        public List<EnqueteRespostaLocal> BuscarRespostasEnquetePendentes(int limite)
        {
            var lista = new List<EnqueteRespostaLocal>();
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT uuid, enquete_id, usuario_id, usuario_nome, versao, itens_json, respondido_em
                                FROM enquete_respostas WHERE enviado = 0 ORDER BY respondido_em LIMIT $limite;";
            cmd.Parameters.AddWithValue("$limite", limite);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                List<EnqueteRespostaItemDto> itens;
                // Malformed itens_json gives an empty item list, so the answer is still returned
                // and can be marked sent or retried.
                try { itens = JsonConvert.DeserializeObject<List<EnqueteRespostaItemDto>>(r.GetString(5)) ?? new(); }
                catch (JsonException) { itens = new(); }
                // When respondido_em cannot be parsed, the current time is used instead.
                lista.Add(new EnqueteRespostaLocal
                {
                    Uuid = r.GetString(0), EnqueteId = r.GetInt32(1), UsuarioId = r.GetInt32(2),
                    UsuarioNome = r.IsDBNull(3) ? "" : r.GetString(3), Versao = r.IsDBNull(4) ? "" : r.GetString(4),
                    Itens = itens, RespondidoEm = DateTime.TryParse(r.GetString(6), out var d) ? d : DateTime.Now
                });
            }
            return lista;
        }

        /// <summary>
        /// Each uuid is updated with its own statement, and all of them share one enviado_em
        /// timestamp; a uuid with no matching row changes nothing.
        /// </summary>
        public void MarcarRespostasEnqueteEnviadas(IEnumerable<string> uuids)
        {
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (string u in uuids)
                Exec(cn, "UPDATE enquete_respostas SET enviado = 1, enviado_em = $agora WHERE uuid = $uuid;", ("$agora", agora), ("$uuid", u));
        }

        /// <summary>
        /// Adds one to tentativas for each listed answer and leaves enviado untouched, so the
        /// answer stays in the unsent queue.
        /// </summary>
        public void IncrementarTentativaRespostaEnquete(IEnumerable<string> uuids)
        {
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            foreach (string u in uuids)
                Exec(cn, "UPDATE enquete_respostas SET tentativas = tentativas + 1 WHERE uuid = $uuid;", ("$uuid", u));
        }

        /// <summary>
        /// Counts unsent answers with the same filter as BuscarRespostasEnquetePendentes but with
        /// no limit.
        /// </summary>
        public int ContarRespostasEnquetePendentes()
        {
            using var cn = Conn();
            GarantirTabelasEnquetes(cn);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM enquete_respostas WHERE enviado = 0;";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Creates the checkout table when it is missing. Rows inserted without a status start as
        /// 'PENDENTE' with tentativas at 0, and both JSON columns are required.
        /// </summary>
        internal static void GarantirTabelaGarcomFinalizacoes(SqliteConnection cn)
        {
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS garcom_finalizacoes (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                comanda_id      INTEGER NOT NULL,
                mesa_nome       TEXT,
                comanda_numero  TEXT,
                cliente_nome    TEXT,
                garcom_id       INTEGER,
                garcom_nome     TEXT,
                itens_json      TEXT NOT NULL,
                subtotal        REAL DEFAULT 0,
                acrescimo       REAL DEFAULT 0,
                desconto        REAL DEFAULT 0,
                taxa            REAL DEFAULT 0,
                total           REAL DEFAULT 0,
                pagamentos_json TEXT NOT NULL,
                troco           REAL DEFAULT 0,
                status          TEXT DEFAULT 'PENDENTE',
                tentativas      INTEGER DEFAULT 0,
                erro            TEXT,
                numero_cupom    TEXT,
                criado_em       TEXT,
                processado_em   TEXT
            );");
        }

        /// <summary>
        /// Reads the rows whose status equals GarcomFinalizacaoPendente, in id order. Unlike the
        /// survey readers, JSON errors are not caught here, so one malformed row makes the whole
        /// call throw.
        /// </summary>
        public List<GarcomFinalizacaoRow> GarcomFinalizacoesPendentes()
        {
            var lista = new List<GarcomFinalizacaoRow>();
            using var cn = Conn();
            GarantirTabelaGarcomFinalizacoes(cn);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            SELECT id, comanda_id, mesa_nome, comanda_numero, cliente_nome, garcom_nome,
                   itens_json, acrescimo, desconto, taxa, total, pagamentos_json, troco
            FROM garcom_finalizacoes WHERE status = $st ORDER BY id;";
            cmd.Parameters.AddWithValue("$st", GarcomFinalizacaoPendente);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var pagJson = r.GetString(11);
                var pags = new List<PagamentoItem>();
                // Payments with a blank Forma or a Valor of zero or less are dropped; for example
                // Dinheiro 50, blank 10 and Pix 0 leave only Dinheiro 50.
                foreach (var p in JsonConvert.DeserializeObject<List<PagamentoJson>>(pagJson) ?? new List<PagamentoJson>())
                {
                    if (string.IsNullOrWhiteSpace(p.Forma) || p.Valor <= 0) continue;
                    pags.Add(new PagamentoItem(p.Forma, p.Valor));
                }
                lista.Add(new GarcomFinalizacaoRow
                {
                    Id = r.GetInt32(0),
                    ComandaId = r.GetInt32(1),
                    MesaNome = r.IsDBNull(2) ? null : r.GetString(2),
                    ComandaNumero = r.IsDBNull(3) ? null : r.GetString(3),
                    ClienteNome = r.IsDBNull(4) ? null : r.GetString(4),
                    GarcomNome = r.IsDBNull(5) ? null : r.GetString(5),
                    Itens = JsonConvert.DeserializeObject<List<ComandaItem>>(r.GetString(6)) ?? new List<ComandaItem>(),
                    Acrescimo = r.IsDBNull(7) ? 0 : r.GetDecimal(7),
                    Desconto = r.IsDBNull(8) ? 0 : r.GetDecimal(8),
                    Taxa = r.IsDBNull(9) ? 0 : r.GetDecimal(9),
                    Total = r.IsDBNull(10) ? 0 : r.GetDecimal(10),
                    Pagamentos = pags,
                    Troco = r.IsDBNull(12) ? 0 : r.GetDecimal(12)
                });
            }
            return lista;
        }

        /// <summary>
        /// Claims a row by moving it from pending to processing only if it is still pending, so
        /// when two callers race on the same id only one sees exactly one row changed and gets
        /// true. It does not create the table, so the table must already exist.
        /// </summary>
        public bool GarcomFinalizacaoReservar(int id)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE garcom_finalizacoes SET status = $proc WHERE id = $id AND status = $pend;";
            cmd.Parameters.AddWithValue("$proc", GarcomFinalizacaoProcessando);
            cmd.Parameters.AddWithValue("$pend", GarcomFinalizacaoPendente);
            cmd.Parameters.AddWithValue("$id", id);
            return cmd.ExecuteNonQuery() == 1;
        }

        /// <summary>
        /// Sets the processed status and receipt number and clears any error left by an earlier
        /// failed attempt; the current status is not checked first.
        /// </summary>
        public void GarcomFinalizacaoConcluir(int id, string numeroCupom)
        {
            using var cn = Conn();
            Exec(cn, "UPDATE garcom_finalizacoes SET status=$st, numero_cupom=$num, erro=NULL, processado_em=$dt WHERE id=$id;",
                ("$st", GarcomFinalizacaoProcessada), ("$num", numeroCupom), ("$dt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$id", id));
        }

        /// <summary>
        /// Counts a failed attempt and stores the error. With maxTentativas 5, a row at 3 attempts
        /// goes to 4 and returns to pending, while a row at 4 goes to 5 and takes the error status.
        /// In SQLite the CASE reads the old tentativas, so tentativas + 1 there equals the new
        /// count.
        /// </summary>
        public void GarcomFinalizacaoFalhar(int id, string erro, int maxTentativas = 5)
        {
            using var cn = Conn();
            Exec(cn, @"
            UPDATE garcom_finalizacoes
            SET tentativas = tentativas + 1,
                erro = $erro,
                status = CASE WHEN tentativas + 1 >= $max THEN $err ELSE $pend END
            WHERE id = $id;",
                ("$erro", erro), ("$max", maxTentativas), ("$err", GarcomFinalizacaoErro),
                ("$pend", GarcomFinalizacaoPendente), ("$id", id));
        }

        /// <summary>
        /// Opens its own connection and passes it to the overload, which does the table creation.
        /// </summary>
        public void CriarTabelasListaPreco()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            CriarTabelasListaPreco(connection);
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so repeated calls are harmless, but an existing
        /// table with different columns is left unchanged.
        /// </summary>
        public void CriarTabelasListaPreco(SqliteConnection connection)
        {
            ExecutarDdlListaPreco(connection, @"
                CREATE TABLE IF NOT EXISTS tabela_preco (
                    id INTEGER PRIMARY KEY NOT NULL,
                    empresa_id INTEGER NOT NULL,
                    nome TEXT,
                    ajuste_sobre TEXT,
                    tipo TEXT,
                    percentual_alteracao TEXT,
                    tipo_pagamento TEXT,
                    funcionario_id INTEGER,
                    created_at TEXT,
                    updated_at TEXT,
                    status INTEGER,
                    valor_alteracao TEXT
                );");

            ExecutarDdlListaPreco(connection, @"
                CREATE TABLE IF NOT EXISTS tabela_preco_itens (
                    id INTEGER PRIMARY KEY NOT NULL,
                    lista_id INTEGER NOT NULL,
                    produto_id INTEGER NOT NULL,
                    valor TEXT NOT NULL,
                    percentual_lucro TEXT,
                    created_at TEXT,
                    updated_at TEXT
                );");

            ExecutarDdlListaPreco(connection, "CREATE INDEX IF NOT EXISTS idx_tabela_preco_empresa ON tabela_preco(empresa_id);");
            ExecutarDdlListaPreco(connection, "CREATE INDEX IF NOT EXISTS idx_tabela_preco_itens_lookup ON tabela_preco_itens(lista_id, produto_id);");
            // CHECK (id = 1) limits this table to a single row, which holds the active price list.
            ExecutarDdlListaPreco(connection, @"
                CREATE TABLE IF NOT EXISTS pdv_lista_preco_ativa (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    lista_id INTEGER,
                    lista_nome TEXT,
                    updated_at TEXT
                );");
        }

        /// <summary>
        /// Runs one SQL statement without parameters and discards the affected-row count.
        /// </summary>
        private static void ExecutarDdlListaPreco(SqliteConnection cn, string sql)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }
}
