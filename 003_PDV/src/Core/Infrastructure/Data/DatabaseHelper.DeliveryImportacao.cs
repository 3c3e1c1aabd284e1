/*
 * Keeps delivery orders received from a remote API in a local SQLite database, matches API orders
 * to local rows, and creates and replaces survey tables. SalvarOuAtualizarPedidoDeliveryFromApi
 * normalizes dates and payment status, then either updates or inserts the order row and rewrites
 * its items inside one BEGIN IMMEDIATE transaction, rolling back and rethrowing on any exception.
 * BuscarPedidoDeliveryCorrespondenteLocal tries the id, then the sequence number, then the API id
 * read as a sequence number, and finally scans today's orders with PedidoDeliveryCorrespondem. The
 * public query methods open a fresh connection through Conn, while the private existence overload
 * takes an already open connection so it runs inside the caller's transaction. SubstituirEnquetes
 * creates the survey tables if needed before replacing their contents in a transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Delivery: fila local e pedidos espelhados da API; tabelas de enquetes.
    /// </summary>
    public partial class DatabaseHelper
    {
        /// <summary>Já existe item com este tipo na fila (evita duplicar na via de retorno do servidor).</summary>
        public bool DeliveryFilaPossuiTipo(int pedidoId, string tipo)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT COUNT(*) FROM delivery_fila_sync WHERE pedido_id=$id AND tipo=$tipo;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            cmd.Parameters.AddWithValue("$tipo", tipo);
            // COUNT(*) always yields one row, so a missing match gives 0; any count above zero
            // means at least one queue entry of this type exists for the order.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        /// <summary>
        /// True se existe pedido local com este id, independente de origem.
        /// </summary>
        public bool PedidoDeliveryExisteLocal(int pedidoId)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT COUNT(*) FROM pedidos_delivery WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        public bool PedidoDeliveryExistePorNumeroSequencial(int numeroSequencial)
        {
            // Only positive sequence numbers are searched; zero or negative returns false without
            // opening a connection.
            if (numeroSequencial <= 0) return false;
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT COUNT(*) FROM pedidos_delivery WHERE numero_sequencial=$ns;";
            cmd.Parameters.AddWithValue("$ns", numeroSequencial);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }

        /// <summary>
        /// Localiza o pedido local correspondente ao pedido da API: por id, por número sequencial
        /// ou, entre os pedidos do dia, por cliente, valor e horário.
        /// </summary>
        public PedidoDeliveryResumoDto? BuscarPedidoDeliveryCorrespondenteLocal(PedidoDeliveryResumoDto api)
        {
            // The existence check and the summary load are two separate queries, each on its own
            // connection.
            if (api.Id > 0 && PedidoDeliveryExisteLocal(api.Id))
                return BuscarPedidoDeliveryResumoLocal(api.Id);
            if (api.NumeroSequencial is > 0)
            {
                var porSeq = BuscarPedidoDeliveryPorNumeroSequencial(api.NumeroSequencial.Value);
                if (porSeq != null) return porSeq;
            }
            // The API id is also tried as a local sequence number, matching the rule in
            // PedidoDeliveryCorrespondem; for example, API id 57 finds a local row whose
            // numero_sequencial is 57.
            if (api.Id > 0)
            {
                var porSeq = BuscarPedidoDeliveryPorNumeroSequencial(api.Id);
                if (porSeq != null) return porSeq;
            }

            // As a last resort, rows from the today-only listing are scanned in the order that
            // listing returns them, and the first one accepted wins, so the list order decides
            // between several candidates.
            foreach (var local in ListarPedidosDeliveryLocal(null, apenasHoje: true))
            {
                if (PedidoDeliveryCorrespondem(local, api))
                    return local;
            }

            return null;
        }

        public PedidoDeliveryResumoDto? BuscarPedidoDeliveryPorNumeroSequencial(int numeroSequencial)
        {
            // Non-positive numbers return null without querying.
            if (numeroSequencial <= 0) return null;
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // If several rows share the sequence number, ORDER BY id DESC with LIMIT 1 picks the
            // one with the highest id.
            cmd.CommandText = @"
                SELECT id FROM pedidos_delivery
                WHERE numero_sequencial=$ns
                ORDER BY id DESC
                LIMIT 1;";
            cmd.Parameters.AddWithValue("$ns", numeroSequencial);
            var id = cmd.ExecuteScalar();
            // ExecuteScalar returns null when no row matches; DBNull is also treated as not found.
            if (id == null || id is DBNull)
                return null;

            return BuscarPedidoDeliveryResumoLocal(Convert.ToInt32(id));
        }

        public static bool PedidoDeliveryCorrespondem(PedidoDeliveryResumoDto local, PedidoDeliveryResumoDto api)
        {
            // Id equality only counts when the local id is positive.
            if (local.Id > 0 && local.Id == api.Id) return true;
            if (local.NumeroSequencial is > 0
                && api.NumeroSequencial is > 0
                && local.NumeroSequencial.Value == api.NumeroSequencial.Value)
                return true;
            // An API id equal to the local sequence number is treated as the same order.
            if (local.NumeroSequencial is > 0 && api.Id == local.NumeroSequencial.Value) return true;
            // With the same positive client id and totals within 0.02, the decision ends in this
            // branch. For example, totals of 45.00 and 45.01 differ by 0.01 and pass, and times of
            // 12:00 and 12:25 are 25 minutes apart, which is under 30, so the orders match. A
            // 40-minute gap returns false without reaching the checks below.
            if (local.ClienteId is > 0 && api.ClienteId is > 0 && local.ClienteId.Value == api.ClienteId.Value
                && Math.Abs(local.ValorTotal - api.ValorTotal) < 0.02m)
            {
                // This TryParse overload uses the current culture, unlike the pt-BR-then-invariant
                // parsing used when saving.
                if (DateTime.TryParse(local.CreatedAt, out var localCreated)
                    && DateTime.TryParse(api.CreatedAt, out var apiCreated))
                    return Math.Abs((localCreated - apiCreated).TotalMinutes) < 30;
                // If either date fails to parse, matching falls back to trimmed names compared
                // case-insensitively.
                return string.Equals(NormalizarTextoPedido(local.ClienteNome), NormalizarTextoPedido(api.ClienteNome),
                    StringComparison.OrdinalIgnoreCase);
            }

            // Without a shared client id, the totals must still be within 0.02, and if both client
            // ids are set but totals differ, the order is rejected here.
            if (Math.Abs(local.ValorTotal - api.ValorTotal) >= 0.02m) return false;

            if (!string.Equals(NormalizarTextoPedido(local.ClienteNome), NormalizarTextoPedido(api.ClienteNome),
                    StringComparison.OrdinalIgnoreCase))
                return false;

            // This path uses a tighter 5-minute window, and if either date cannot be parsed the
            // orders never match.
            if (DateTime.TryParse(local.CreatedAt, out var criadoLocal) && DateTime.TryParse(api.CreatedAt, out var criadoApi))
                return Math.Abs((criadoLocal - criadoApi).TotalMinutes) < 5;

            return false;
        }

        /// <summary>
        /// Null becomes an empty string, so two orders with no client name compare as equal names.
        /// </summary>
        private static string NormalizarTextoPedido(string? texto)
            => (texto ?? "").Trim();

        /// <summary>Retorna a origem atual do pedido local ("web", "local", etc).</summary>
        public string? ObterOrigemPedidoDelivery(int pedidoId)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT origem FROM pedidos_delivery WHERE id=$id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            var v = cmd.ExecuteScalar();
            // Returns null both when no row has this id and when the stored origem is NULL.
            return v == null || v is DBNull ? null : Convert.ToString(v);
        }

        public void SalvarOuAtualizarPedidoDeliveryFromApi(PedidoDeliveryResumoDto p, string origem = "web")
        {
            // The row is found and written by this id, so orders without a positive id are skipped
            // without any write.
            if (p.Id <= 0) return;

            // Unparsable or missing dates become the current local time in yyyy-MM-dd HH:mm:ss
            // form.
            var dataHora = NormalizarDataHoraPedidoDelivery(p.CreatedAt);
            // A blank Hora is derived from the normalized date; for example, a value ending in
            // 14:05:33 gives 14:05.
            var hora = string.IsNullOrWhiteSpace(p.Hora)
                ? ExtrairHoraPedidoDelivery(dataHora)
                : p.Hora.Trim();
            // Retirada is 1 only when the address text equals this label, ignoring case; null or
            // any other text gives 0.
            bool ret = string.Equals(p.EnderecoResumo, "Retirada no balcão", StringComparison.OrdinalIgnoreCase);
            var statusPagto = PedidoDeliveryResumoDto.ResolverStatusPagamento(p.Estado, p.TipoPagamento, p.TrocoPara, p.ValorTotal);

            // Blank scheduling fields become empty strings here and are bound as NULL below.
            var dataAg = string.IsNullOrWhiteSpace(p.DataAgendamento) ? "" : p.DataAgendamento.Trim();
            var iniAg = string.IsNullOrWhiteSpace(p.InicioAgendamento) ? "" : p.InicioAgendamento.Trim();
            var fimAg = string.IsNullOrWhiteSpace(p.FimAgendamento) ? "" : p.FimAgendamento.Trim();

            using var cn = Conn();
            // IMMEDIATE takes SQLite's write lock up front, so the existence check, number
            // allocation and writes are not interleaved with another writer's.
            Exec(cn, "BEGIN IMMEDIATE;");
            try
            {
                // The connection overload runs the check on the same connection, inside the open
                // transaction.
                if (PedidoDeliveryExisteLocal(cn, p.Id))
                {
                    // The update touches the row with this id whatever its origem, and the origem
                    // column keeps its stored value. Its items below are deleted and rewritten.
                    Exec(cn, @"
                    UPDATE pedidos_delivery SET
                        numero_sequencial=$ns, estado=$e, valor_total=$vt, valor_entrega=$ve,
                        desconto=$desc, pedido_lido=$lido, tipo_pagamento=$tp, status_pagamento=$st,
                        observacao=$obs, cliente_id=$cid, cliente_nome=$cnome, cliente_fone=$cfone,
                        endereco_resumo=$end, endereco_referencia=$ref, retirada=$ret,
                        sincronizado=1, created_at=$criado, hora=$hora, troco_para=$troco, motoboy_id=$mot,
                        data_agendamento=$dataAg, inicio_agendamento=$iniAg, fim_agendamento=$fimAg
                    WHERE id=$id;",
                    ("$ns", p.NumeroSequencial.HasValue ? p.NumeroSequencial.Value : DBNull.Value),
                    ("$e", p.Estado ?? "novo"),
                    ("$vt", p.ValorTotal),
                    ("$ve", p.ValorEntrega),
                    ("$desc", p.Desconto),
                    ("$lido", p.PedidoLido),
                    ("$tp", !string.IsNullOrWhiteSpace(p.TipoPagamento) ? p.TipoPagamento : DBNull.Value),
                    ("$st", statusPagto),
                    ("$obs", p.Observacao ?? ""),
                    ("$cid", p.ClienteId.HasValue ? p.ClienteId.Value : DBNull.Value),
                    ("$cnome", p.ClienteNome ?? ""),
                    ("$cfone", p.ClienteTelefone ?? ""),
                    ("$end", p.EnderecoResumo ?? ""),
                    ("$ref", p.EnderecoReferencia ?? ""),
                    ("$ret", ret ? 1 : 0),
                    ("$criado", dataHora),
                    ("$hora", hora),
                    ("$troco", p.TrocoPara.HasValue ? p.TrocoPara.Value : DBNull.Value),
                    ("$mot", p.MotoboyId.HasValue ? p.MotoboyId.Value : DBNull.Value),
                    ("$dataAg", !string.IsNullOrWhiteSpace(dataAg) ? dataAg : DBNull.Value),
                    ("$iniAg", !string.IsNullOrWhiteSpace(iniAg) ? iniAg : DBNull.Value),
                    ("$fimAg", !string.IsNullOrWhiteSpace(fimAg) ? fimAg : DBNull.Value),
                    ("$id", p.Id));
                }
                else
                {
                    // The local number is taken on the transaction's connection and stored only on
                    // insert; the update above never changes numero_local.
                    var num = ProximoNumeroLocalPedidoDelivery(cn);
                    // New rows get the origem argument, "web" by default, and are marked
                    // sincronizado=1 like updated rows.
                    Exec(cn, @"
                    INSERT INTO pedidos_delivery (
                        id, numero_local, numero_sequencial, estado, valor_total, valor_entrega, desconto,
                        pedido_lido, tipo_pagamento, status_pagamento, observacao,
                        cliente_id, cliente_nome, cliente_fone, endereco_resumo, endereco_referencia,
                        retirada, origem, sincronizado, created_at, hora, troco_para, motoboy_id,
                        data_agendamento, inicio_agendamento, fim_agendamento
                    ) VALUES (
                        $id, $num, $ns, $e, $vt, $ve, $desc,
                        $lido, $tp, $st, $obs,
                        $cid, $cnome, $cfone, $end, $ref,
                        $ret, $orig, 1, $criado, $hora, $troco, $mot,
                        $dataAg, $iniAg, $fimAg
                    );",
                    ("$id", p.Id),
                    ("$num", num),
                    ("$ns", p.NumeroSequencial.HasValue ? p.NumeroSequencial.Value : DBNull.Value),
                    ("$e", p.Estado ?? "novo"),
                    ("$vt", p.ValorTotal),
                    ("$ve", p.ValorEntrega),
                    ("$desc", p.Desconto),
                    ("$lido", p.PedidoLido),
                    ("$tp", !string.IsNullOrWhiteSpace(p.TipoPagamento) ? p.TipoPagamento : DBNull.Value),
                    ("$st", statusPagto),
                    ("$obs", p.Observacao ?? ""),
                    ("$cid", p.ClienteId.HasValue ? p.ClienteId.Value : DBNull.Value),
                    ("$cnome", p.ClienteNome ?? ""),
                    ("$cfone", p.ClienteTelefone ?? ""),
                    ("$end", p.EnderecoResumo ?? ""),
                    ("$ref", p.EnderecoReferencia ?? ""),
                    ("$ret", ret ? 1 : 0),
                    ("$orig", origem),
                    ("$criado", dataHora),
                    ("$hora", hora),
                    ("$troco", p.TrocoPara.HasValue ? p.TrocoPara.Value : DBNull.Value),
                    ("$mot", p.MotoboyId.HasValue ? p.MotoboyId.Value : DBNull.Value),
                    ("$dataAg", !string.IsNullOrWhiteSpace(dataAg) ? dataAg : DBNull.Value),
                    ("$iniAg", !string.IsNullOrWhiteSpace(iniAg) ? iniAg : DBNull.Value),
                    ("$fimAg", !string.IsNullOrWhiteSpace(fimAg) ? fimAg : DBNull.Value));
                }

                // All existing items are deleted first, so items missing from the payload
                // disappear; a null or empty Itens list leaves the order with no items.
                Exec(cn, @"DELETE FROM pedido_delivery_itens WHERE pedido_id=$id;", ("$id", p.Id));

                var idsItens = new HashSet<int>();
                foreach (var it in p.Itens ?? new List<PedidoDeliveryItemDto>())
                {
                    // Items without a positive id are skipped, and a repeated id within the
                    // payload keeps only its first occurrence.
                    if (it.Id <= 0) continue;
                    if (!idsItens.Add(it.Id)) continue;

                    // OR REPLACE makes a key conflict with an existing row replace that row
                    // instead of failing the transaction; Adicionais are stored as JSON only when
                    // the list is non-empty, otherwise NULL.
                    Exec(cn, @"
                    INSERT OR REPLACE INTO pedido_delivery_itens (
                        id, pedido_id, produto_id, variacao_id, produto_nome, quantidade,
                        valor_unitario, sub_total, observacao, estado, adicionais_json
                    ) VALUES ($id, $pid, $pr, $var, $nome, $qtd, $vu, $st, $obs, $est, $ads);",
                        ("$id", it.Id),
                        ("$pid", p.Id),
                        ("$pr", it.ProdutoId.HasValue ? it.ProdutoId.Value : DBNull.Value),
                        ("$var", it.VariacaoId.HasValue ? it.VariacaoId.Value : DBNull.Value),
                        ("$nome", it.Nome ?? ""),
                        ("$qtd", it.Quantidade),
                        ("$vu", it.ValorUnitario),
                        ("$st", it.SubTotal),
                        ("$obs", it.Observacao ?? ""),
                        ("$est", string.IsNullOrWhiteSpace(it.Estado) ? "novo" : it.Estado),
                        ("$ads", it.Adicionais != null && it.Adicionais.Count > 0 ? JsonConvert.SerializeObject(it.Adicionais) : DBNull.Value));
                }

                Exec(cn, "COMMIT;");
            }
            catch
            {
                // Any exception undoes the whole order, including the item deletion, and is then
                // rethrown to the caller.
                Exec(cn, "ROLLBACK;");
                throw;
            }
        }

        /// <summary>
        /// SELECT 1 returns null from ExecuteScalar when no row exists, which is what the null
        /// check relies on.
        /// </summary>
        private static bool PedidoDeliveryExisteLocal(SqliteConnection cn, int pedidoId)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT 1 FROM pedidos_delivery WHERE id=$id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            return cmd.ExecuteScalar() != null;
        }

        private static string NormalizarDataHoraPedidoDelivery(string createdAt)
        {
            // pt-BR is tried first and the invariant culture second, so ISO dates and
            // day/month/year text are both accepted.
            if (DateTime.TryParse(createdAt, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.AssumeLocal, out var dt))
                return dt.ToString("yyyy-MM-dd HH:mm:ss");
            if (DateTime.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                return dt.ToString("yyyy-MM-dd HH:mm:ss");
            // Null or unparsable input returns the current time instead of throwing.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// In the save path the input is already the normalized yyyy-MM-dd HH:mm:ss string, parsed
        /// here with the current culture; failure gives the current time.
        /// </summary>
        private static string ExtrairHoraPedidoDelivery(string createdAt)
        {
            if (DateTime.TryParse(createdAt, out var dt))
                return dt.ToString("HH:mm");
            return DateTime.Now.ToString("HH:mm");
        }

        /// <summary>Indica se o pedido foi criado no dia informado (hoje, por padrão).</summary>
        public static bool PedidoDeliveryEhDoDia(PedidoDeliveryResumoDto p, DateTime? dia = null)
        {
            // Only the date parts are compared, so any time on the given day counts; with no day
            // given, today is used.
            var d = dia ?? DateTime.Today;
            if (string.IsNullOrWhiteSpace(p.CreatedAt))
                return false;

            // The same pt-BR-then-invariant parsing order is used as when saving, so stored dates
            // are read back the same way.
            if (DateTime.TryParse(p.CreatedAt, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.AssumeLocal, out var dt)
                || DateTime.TryParse(p.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                return dt.Date == d.Date;

            // Dates that neither culture can parse are treated as not belonging to the day.
            return false;
        }

        /// <summary>Id do pedido de delivery com este número local ou <c>null</c> se ainda não gravado.</summary>
        public int? BuscarPedidoDeliveryIdPorNumeroLocal(int numeroLocal)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT id FROM pedidos_delivery WHERE numero_local=$n LIMIT 1;";
            cmd.Parameters.AddWithValue("$n", numeroLocal);
            var o = cmd.ExecuteScalar();
            // Null means no row has this local number or its id is NULL.
            if (o == null || o is DBNull) return null;
            return Convert.ToInt32(o);
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so repeated calls leave existing tables and data
        /// untouched. enquete_respondidas keys on survey and user, so each user is recorded once
        /// per survey, and the enviado index supports lookups of responses by send state.
        /// </summary>
        private static void GarantirTabelasEnquetes(SqliteConnection connection)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS enquetes (
                    id              INTEGER PRIMARY KEY,
                    titulo          TEXT    NOT NULL,
                    descricao       TEXT,
                    data_fim        TEXT,
                    atualizado_em   TEXT,
                    sincronizado_em TEXT
                );
                CREATE TABLE IF NOT EXISTS enquete_perguntas (
                    id          INTEGER PRIMARY KEY,
                    enquete_id  INTEGER NOT NULL,
                    ordem       INTEGER NOT NULL DEFAULT 1,
                    texto       TEXT    NOT NULL,
                    tipo        TEXT    NOT NULL,
                    opcoes_json TEXT,
                    obrigatoria INTEGER NOT NULL DEFAULT 1
                );
                CREATE INDEX IF NOT EXISTS idx_enquete_perguntas_enquete ON enquete_perguntas(enquete_id);
                CREATE TABLE IF NOT EXISTS enquete_respondidas (
                    enquete_id INTEGER NOT NULL,
                    usuario_id INTEGER NOT NULL,
                    PRIMARY KEY (enquete_id, usuario_id)
                );
                CREATE TABLE IF NOT EXISTS enquete_respostas (
                    uuid          TEXT    PRIMARY KEY,
                    enquete_id    INTEGER NOT NULL,
                    usuario_id    INTEGER NOT NULL,
                    usuario_nome  TEXT,
                    versao        TEXT,
                    itens_json    TEXT    NOT NULL,
                    respondido_em TEXT    NOT NULL,
                    enviado       INTEGER NOT NULL DEFAULT 0,
                    tentativas    INTEGER NOT NULL DEFAULT 0,
                    enviado_em    TEXT
                );
                CREATE INDEX IF NOT EXISTS idx_enquete_respostas_enviado ON enquete_respostas(enviado);";
            // Microsoft.Data.Sqlite runs every statement in the command text in one
            // ExecuteNonQuery call.
            cmd.ExecuteNonQuery();
        }

        public void SubstituirEnquetes(IEnumerable<PDV.Core.Application.DTOs.Enquetes.EnqueteDto> enquetes)
        {
            using var cn = Conn();
            // Tables are ensured before the transaction begins, so the replacement always finds
            // its target tables.
            GarantirTabelasEnquetes(cn);
            Exec(cn, "BEGIN IMMEDIATE;");

            try
            {
                // The replacement runs on the same connection inside the open transaction; if it
                // throws, the rollback restores the previous survey data before the exception is
                // rethrown.
                SubstituirEnquetesNaTransacao(cn, enquetes);
                Exec(cn, "COMMIT;");
            }
            catch
            {
                Exec(cn, "ROLLBACK;");
                throw;
            }
        }
    }
}
