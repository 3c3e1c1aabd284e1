/*
 * Keeps order tabs ("comandas") in a local SQLite database, with the rows that hang off them:
 * items, partial payments, kitchen tickets, merged-tab records and the fee and print settings in
 * config_mesas. A tab opened locally gets a negative temporary id and an ABRIR_COMANDA entry in
 * mesas_fila_sync. AtualizarIdComandaLocal later swaps that temporary id for the real one in every
 * table that refers to it. It also records the pair in comandas_remap so that ResolverIdComanda
 * can still translate a stale temporary id. Each public method opens its own connection through
 * Conn(), and the multi-row writes run inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns one of three outcomes: the newly created tab, the id of a tab already open for
        /// the same table or card, or an error message. The other two slots are null in each case.
        /// </summary>
        public AberturaComandaLocal AbrirComandaLocal(
            int? numeroCartao, Mesa? mesa, string? clienteNome, string? clienteFone,
            decimal percentualTaxa, bool taxaAtiva)
        {
            using var cn = Conn();
            // BEGIN IMMEDIATE takes SQLite's write lock before the duplicate check, so two
            // connections cannot both find no open tab and then both insert one.
            Exec(cn, "BEGIN IMMEDIATE;");
            try
            {
                using var cmdCheck = cn.CreateCommand();
                if (mesa != null)
                {
                    cmdCheck.CommandText =
                        "SELECT id FROM comandas WHERE mesa_id=$mid AND status=1 AND em_atendimento=1 LIMIT 1;";
                    cmdCheck.Parameters.AddWithValue("$mid", mesa.Id);
                }
                else
                {
                    // Card tabs need a number from 1 to MaiorNumeroCartaoComanda. A null or
                    // out-of-range value rolls back and returns the message without writing
                    // anything.
                    if (numeroCartao is not int numCartao
                        || numCartao < 1
                        || numCartao > MaiorNumeroCartaoComanda)
                    {
                        Exec(cn, "ROLLBACK;");
                        return new AberturaComandaLocal(
                            null, null,
                            $"Informe o número do cartão da comanda (1 a {MaiorNumeroCartaoComanda}).");
                    }

                    // GLOB '[0-9]*' only lets through numbers whose first character is a digit
                    // before the CAST. A card tab stored as "007" therefore matches $n = 7.
                    cmdCheck.CommandText =
                        @"SELECT id FROM comandas WHERE status=1 AND em_atendimento=1
                        AND comanda_numero GLOB '[0-9]*' AND CAST(comanda_numero AS INTEGER)=$n LIMIT 1;";
                    cmdCheck.Parameters.AddWithValue("$n", numCartao);
                }

                var existing = cmdCheck.ExecuteScalar();
                // SQLite returns integers as long, so a match comes back as a long and is passed
                // back as the existing tab's id instead of opening a duplicate.
                if (existing is long existId)
                {
                    Exec(cn, "ROLLBACK;");
                    return new AberturaComandaLocal(null, (int)existId, null);
                }

                // Table tabs get a generated number, while card tabs store the card zero-padded to
                // three digits (card 7 becomes "007"). That is why the lookup above compares by
                // CAST rather than by string.
                string num = mesa != null
                    ? GerarNumeroComandaMesa(cn)
                    : numeroCartao!.Value.ToString("D3");

                // The temporary id is negative and below every temporary id still in use. It keeps
                // the tab addressable locally until the server assigns a real one.
                int tempId = ProximoTempComandaId(cn);
                string now = DateTime.UtcNow.ToString("o");

                // New tabs start with zero totals and with status=1 and em_atendimento=1, which
                // are the flags the duplicate checks above search on.
                Exec(cn, @"
                    INSERT INTO comandas
                        (id, mesa_id, mesa_nome, comanda_numero, total, acrescimo, desconto,
                         taxa, percentual_taxa, taxa_ativa, cliente_nome, cliente_fone,
                         em_atendimento, status, updated_at, aberto_em, confirma_mesa)
                    VALUES ($id,$mid,$mn,$num,0,0,0,0,$ptxa,$txa,$cnome,$cfone,1,1,$upd,$abe,0);",
                    ("$id", tempId),
                    ("$mid", mesa?.Id is int mid ? mid : (object)DBNull.Value),
                    ("$mn", mesa?.Nome ?? (object)DBNull.Value),
                    ("$num", num),
                    ("$ptxa", percentualTaxa),
                    ("$txa", taxaAtiva ? 1 : 0),
                    ("$cnome", clienteNome ?? (object)DBNull.Value),
                    ("$cfone", clienteFone ?? (object)DBNull.Value),
                    ("$upd", now), ("$abe", now));

                if (mesa != null)
                    Exec(cn, "UPDATE mesas SET ocupada=1 WHERE id=$id;",
                        ("$id", mesa.Id));

                // The queued ABRIR_COMANDA entry is keyed by the temporary id.
                // AtualizarIdComandaLocal later rewrites pedido_id to the server id.
                Exec(cn, "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($pid,$tipo,NULL,$pay);",
                    ("$pid", tempId),
                    ("$tipo", "ABRIR_COMANDA"),
                    ("$pay", JsonConvert.SerializeObject(
                        new { numeroComanda = num, mesaId = mesa?.Id, mesaNome = mesa?.Nome,
                              clienteNome, clienteFone })));

                Exec(cn, "COMMIT;");
                // The tab is read back only after COMMIT, so the returned object reflects the
                // stored row.
                return new AberturaComandaLocal(BuscarComandaPorId(tempId), null, null);
            }
            catch
            {
                // Any failure after BEGIN rolls back the table flag, the tab and the queue entry
                // together, then rethrows.
                Exec(cn, "ROLLBACK;");
                throw;
            }
        }

        /// <summary>
        /// Takes the highest numeric comanda_numero among open tabs at or above
        /// PrimeiroNumeroComandaMesa and uses it only if it beats MaiorNumeroCartaoComanda, then
        /// adds one. With no open table tabs the result is MaiorNumeroCartaoComanda + 1; if the
        /// highest is that value + 5, the next is + 6. Only open tabs count, so numbers of closed
        /// tabs can come back. The caller's transaction keeps the read consistent.
        /// </summary>
        private static string GerarNumeroComandaMesa(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT COALESCE(MAX(CAST(comanda_numero AS INTEGER)), 0) FROM comandas
            WHERE status=1 AND comanda_numero GLOB '[0-9]*' AND CAST(comanda_numero AS INTEGER) >= $min;";
            cmd.Parameters.AddWithValue("$min", PrimeiroNumeroComandaMesa);
            int maior = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            return (Math.Max(maior, MaiorNumeroCartaoComanda) + 1).ToString();
        }

        /// <summary>
        /// Takes the lowest negative tab id together with the lowest temp_id still held in
        /// comandas_remap, then subtracts one. Including the remap table stops reuse of a temporary
        /// id that still resolves to a server id. Example: tabs at -3 and a remap entry at -5 give
        /// -6.
        /// </summary>
        private static int ProximoTempComandaId(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            SELECT MIN(v) FROM (
                SELECT MIN(id) AS v FROM comandas WHERE id < 0
                UNION ALL
                SELECT MIN(temp_id) FROM comandas_remap
            );";
            var r = cmd.ExecuteScalar();
            // MIN over no rows yields NULL, so the first temporary id is -1.
            if (r == null || r is DBNull) return -1;
            // Math.Min keeps the result at -1 or lower even if the minimum found is zero or
            // positive.
            return Math.Min(-1, Convert.ToInt32(r) - 1);
        }

        /// <summary>
        /// Non-negative ids are already server ids and are returned without opening a connection.
        /// </summary>
        public int ResolverIdComanda(int comandaId)
        {
            if (comandaId >= 0) return comandaId;
            using var cn = Conn();
            return ResolverId(cn, "comandas_remap", comandaId);
        }

        public int ResolverIdItemComanda(int itemId)
        {
            if (itemId >= 0) return itemId;
            using var cn = Conn();
            return ResolverId(cn, "comanda_itens_remap", itemId);
        }

        /// <summary>
        /// The table name is interpolated into the SQL. Both callers here pass a fixed name.
        /// </summary>
        private static int ResolverId(SqliteConnection cn, string tabelaRemap, int tempId)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT novo_id FROM {tabelaRemap} WHERE temp_id=$t;";
            cmd.Parameters.AddWithValue("$t", tempId);
            // With no mapping (not yet synced, or purged after two days) the temporary id is
            // returned unchanged.
            return cmd.ExecuteScalar() is long novo ? (int)novo : tempId;
        }

        /// <summary>
        /// Call this once the server has assigned a real id to a tab created with a temporary one.
        /// Every table that stores the tab's id is rewritten together with the new remap entry.
        /// </summary>
        public void AtualizarIdComandaLocal(int idAntigo, int idNovo)
        {
            using var cn = Conn();
            using var trans = cn.BeginTransaction();
            // Prunes old remap rows to bound the table's size. Temporary ids older than two days
            // stop resolving after this.
            Exec(cn, "DELETE FROM comandas_remap WHERE criado_em < datetime('now', '-2 days');");
            // INSERT OR REPLACE lets a repeated confirmation for the same temporary id overwrite
            // the earlier mapping instead of failing.
            Exec(cn, "INSERT OR REPLACE INTO comandas_remap (temp_id, novo_id) VALUES ($ant, $novo);",
                ("$ant", idAntigo), ("$novo", idNovo));
            Exec(cn, "UPDATE comandas SET id=$novo WHERE id=$ant;",      ("$novo", idNovo), ("$ant", idAntigo));
            Exec(cn, "UPDATE comanda_itens SET comanda_id=$novo WHERE comanda_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            Exec(cn, "UPDATE pagamentos_parciais SET comanda_id=$novo WHERE comanda_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            Exec(cn, "UPDATE mesas_fila_sync SET pedido_id=$novo WHERE pedido_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            Exec(cn, "UPDATE tickets_cozinha SET comanda_id=$novo WHERE comanda_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            Exec(cn, "UPDATE comandas_taxa_sync SET comanda_id=$novo WHERE comanda_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            // Item remap rows keep pointing at the right tab, so later item id translations stay
            // consistent with the new tab id.
            Exec(cn, "UPDATE comanda_itens_remap SET comanda_id=$novo WHERE comanda_id=$ant;", ("$novo", idNovo), ("$ant", idAntigo));
            trans.Commit();
        }

        /// <summary>
        /// Drops every locally open tab whose id is not in the server's active set. The comparison
        /// uses the id as stored, so a tab still under a negative temporary id is removed unless
        /// the set contains that id.
        /// </summary>
        public void RemoverComandasAusentesNoServidor(HashSet<int> pedidoIdsAtivos)
        {
            // ToList takes a snapshot first, so removals do not run while the open-tabs result is
            // still being iterated.
            foreach (var c in BuscarComandasAbertas().ToList())
            {
                if (!pedidoIdsAtivos.Contains(c.Id))
                    RemoverComandaLocal(c.Id);
            }
        }

        /// <summary>
        /// Each update also matches comanda_id, so ids belonging to another tab are left alone. The
        /// updates run one by one without a transaction.
        /// </summary>
        public void MarcarItensEnviadosCozinha(int comandaId, List<int> itemIds)
        {
            using var cn = Conn();
            foreach (var id in itemIds)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = @"UPDATE comanda_itens SET enviado_cozinha=1, estado='produzindo' WHERE id=$id AND comanda_id=$cid;";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$cid", comandaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// With no config row the defaults are a 10 percent fee, active.
        /// </summary>
        public (decimal percentual, bool ativa) GetConfigTaxa()
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT taxa_servico_percentual, taxa_servico_ativa FROM config_mesas LIMIT 1;";
            using var r = cmd.ExecuteReader();
            return r.Read() ? (r.GetDecimal(0), r.GetInt32(1) == 1) : (10m, true);
        }

        /// <summary>
        /// config_mesas is treated as a single row. The UPDATE has no WHERE and would change every
        /// row present.
        /// </summary>
        public void SalvarConfigTaxa(decimal percentual, bool ativa)
        {
            using var cn = Conn();
            using var cmdCheck = cn.CreateCommand();
            cmdCheck.CommandText = "SELECT COUNT(*) FROM config_mesas;";
            long count = (long)(cmdCheck.ExecuteScalar() ?? 0L);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = count > 0
                ? "UPDATE config_mesas SET taxa_servico_percentual=$p, taxa_servico_ativa=$a;"
                : "INSERT INTO config_mesas (taxa_servico_percentual, taxa_servico_ativa) VALUES ($p,$a);";
            cmd.Parameters.AddWithValue("$p", percentual);
            cmd.Parameters.AddWithValue("$a", ativa ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Both settings are limited to 0–3. A missing row or a value that cannot be read as an int
        /// yields (0, 0).
        /// </summary>
        public (int fonte, int espaco) GetConfigImpressaoProducao()
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT producao_tamanho_fonte, producao_espacamento_itens FROM config_mesas LIMIT 1;";
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return (0, 0);
            int fonte = 0, espaco = 0;
            try
            {
                if (!r.IsDBNull(0)) fonte  = r.GetInt32(0);
                if (!r.IsDBNull(1)) espaco = r.GetInt32(1);
            }
            catch { return (0, 0); }
            return (Math.Clamp(fonte, 0, 3), Math.Clamp(espaco, 0, 3));
        }

        /// <summary>
        /// Inputs are clamped before storage: font and spacing to 0–3, the pizza setting to 0–2.
        /// The INSERT path seeds the fee with the same 10 percent, active defaults that
        /// GetConfigTaxa falls back to, so the first save leaves the effective fee unchanged.
        /// </summary>
        public void SalvarConfigImpressaoProducao(
            int tamanhoFonte, int espacamento, int pizzaUmSabor, bool imprimirCliente)
        {
            tamanhoFonte   = Math.Clamp(tamanhoFonte,   0, 3);
            espacamento    = Math.Clamp(espacamento,    0, 3);
            pizzaUmSabor   = Math.Clamp(pizzaUmSabor,  0, 2);
            using var cn = Conn();
            using var cmdCheck = cn.CreateCommand();
            cmdCheck.CommandText = "SELECT COUNT(*) FROM config_mesas;";
            long count = (long)(cmdCheck.ExecuteScalar() ?? 0L);
            using var cmd = cn.CreateCommand();
            if (count > 0)
            {
                cmd.CommandText = @"
                UPDATE config_mesas
                SET producao_tamanho_fonte=$t, producao_espacamento_itens=$e, producao_pizza_um_sabor=$p, producao_nome_cliente=$nc;";
            }
            else
            {
                cmd.CommandText = @"
                INSERT INTO config_mesas (taxa_servico_percentual, taxa_servico_ativa, producao_tamanho_fonte, producao_espacamento_itens, producao_pizza_um_sabor, producao_nome_cliente)
                VALUES (10, 1, $t, $e, $p, $nc);";
            }
            cmd.Parameters.AddWithValue("$t", tamanhoFonte);
            cmd.Parameters.AddWithValue("$e", espacamento);
            cmd.Parameters.AddWithValue("$p", pizzaUmSabor);
            cmd.Parameters.AddWithValue("$nc", imprimirCliente ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Null optional strings are stored as NULL. On read, name and modality come back as "",
        /// while note and covered items come back as null.
        /// </summary>
        public void SalvarPagamentoParcial(PagamentoParcial p)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO pagamentos_parciais
                (comanda_id, valor, tipo_pagamento, tipo_pag_nome,
                 modalidade, observacao, itens_cobertos, data_hora)
            VALUES ($cid,$val,$tp,$tpn,$mod,$obs,$itens,$dh);";
            cmd.Parameters.AddWithValue("$cid",   p.ComandaId);
            cmd.Parameters.AddWithValue("$val",   p.Valor);
            cmd.Parameters.AddWithValue("$tp",    p.TipoPagamento);
            cmd.Parameters.AddWithValue("$tpn",   (object?)p.TipoPagamentoNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mod",   (object?)p.Modalidade        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$obs",   (object?)p.Observacao        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$itens", (object?)p.ItensCobertos     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dh",    p.DataHora);
            cmd.ExecuteNonQuery();
        }

        public List<PagamentoParcial> BuscarPagamentosParciaisDaComanda(int comandaId)
        {
            var lst = new List<PagamentoParcial>();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // ORDER BY id returns payments in insertion order.
            cmd.CommandText = "SELECT * FROM pagamentos_parciais WHERE comanda_id=$cid ORDER BY id;";
            cmd.Parameters.AddWithValue("$cid", comandaId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lst.Add(new PagamentoParcial
                {
                    Id               = r.GetInt32(r.GetOrdinal("id")),
                    ComandaId        = r.GetInt32(r.GetOrdinal("comanda_id")),
                    Valor            = r.GetDecimal(r.GetOrdinal("valor")),
                    TipoPagamento    = r.GetString(r.GetOrdinal("tipo_pagamento")),
                    TipoPagamentoNome= r.IsDBNull(r.GetOrdinal("tipo_pag_nome")) ? "" : r.GetString(r.GetOrdinal("tipo_pag_nome")),
                    Modalidade       = r.IsDBNull(r.GetOrdinal("modalidade"))    ? "" : r.GetString(r.GetOrdinal("modalidade")),
                    Observacao       = r.IsDBNull(r.GetOrdinal("observacao"))    ? null : r.GetString(r.GetOrdinal("observacao")),
                    ItensCobertos    = r.IsDBNull(r.GetOrdinal("itens_cobertos")) ? null : r.GetString(r.GetOrdinal("itens_cobertos")),
                    DataHora         = r.GetString(r.GetOrdinal("data_hora"))
                });
            return lst;
        }

        /// <summary>
        /// Sums the loaded payments in memory; a tab with none gives 0.
        /// </summary>
        public decimal TotalPagoParciaisComanda(int comandaId)
            => BuscarPagamentosParciaisDaComanda(comandaId).Sum(p => p.Valor);

        public void LimparPagamentosParciaisComanda(int comandaId)
        {
            using var cn = Conn();
            Exec(cn, "DELETE FROM pagamentos_parciais WHERE comanda_id=$cid;", ("$cid", comandaId));
        }

        /// <summary>
        /// INSERT OR REPLACE keys on id, so saving the same merged tab again overwrites it. The
        /// per-table subtotals are stored as one JSON column.
        /// </summary>
        public void SalvarComandaConjunta(ComandaConjunta c)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            INSERT OR REPLACE INTO comandas_conjuntas
                (id, numero, cliente_nome, taxa, data_hora, subtotais_json)
            VALUES ($id,$num,$cli,$taxa,$dh,$st);";
            cmd.Parameters.AddWithValue("$id",   c.Id);
            cmd.Parameters.AddWithValue("$num",  c.Numero);
            cmd.Parameters.AddWithValue("$cli",  (object?)c.ClienteNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$taxa", c.Taxa);
            cmd.Parameters.AddWithValue("$dh",   c.DataHora);
            cmd.Parameters.AddWithValue("$st",   JsonConvert.SerializeObject(c.SubtotaisMesas));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Merges tabs into principalId inside one transaction. The principal itself and duplicate
        /// ids are skipped, so listing it among the others cannot delete it.
        /// </summary>
        public void JuntarComandasLocal(int principalId, IEnumerable<int> outrasIds)
        {
            using var cn = Conn();
            using var trans = cn.BeginTransaction();

            // For each absorbed tab, items, item remaps, partial payments and kitchen tickets move
            // to the principal before the tab row is deleted, so nothing is left pointing at a
            // missing tab.
            foreach (var id in outrasIds.Where(i => i != principalId).Distinct())
            {
                Exec(cn, "UPDATE comanda_itens       SET comanda_id=$p WHERE comanda_id=$id;", ("$p", principalId), ("$id", id));
                Exec(cn, "UPDATE comanda_itens_remap SET comanda_id=$p WHERE comanda_id=$id;", ("$p", principalId), ("$id", id));
                Exec(cn, "UPDATE pagamentos_parciais SET comanda_id=$p WHERE comanda_id=$id;", ("$p", principalId), ("$id", id));
                Exec(cn, "UPDATE tickets_cozinha     SET comanda_id=$p WHERE comanda_id=$id;", ("$p", principalId), ("$id", id));
                // Queued entries of the absorbed tab are dropped, except queued close-bill and
                // cancel entries, which stay so they still reach the server.
                Exec(cn, "DELETE FROM mesas_fila_sync WHERE pedido_id=$id AND tipo NOT IN ($fechar, $cancelar);",
                    ("$id", id), ("$fechar", "FECHAR_CONTA"), ("$cancelar", "CANCELAR_COMANDA"));
                Exec(cn, "DELETE FROM comandas_taxa_sync WHERE comanda_id=$id;", ("$id", id));
                Exec(cn, "DELETE FROM comandas           WHERE id=$id;", ("$id", id));
            }

            trans.Commit();
        }

        public ComandaConjunta? BuscarComandaConjunta(int id)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT * FROM comandas_conjuntas WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            var c = new ComandaConjunta
            {
                Id          = r.GetInt32(r.GetOrdinal("id")),
                Numero      = r.GetString(r.GetOrdinal("numero")),
                ClienteNome = r.IsDBNull(r.GetOrdinal("cliente_nome")) ? null : r.GetString(r.GetOrdinal("cliente_nome")),
                Taxa        = r.GetDecimal(r.GetOrdinal("taxa")),
                DataHora    = r.GetString(r.GetOrdinal("data_hora"))
            };
            // A NULL column leaves SubtotaisMesas as initialised. JSON text "null" deserialises to
            // null and is replaced by an empty list.
            var json = r.IsDBNull(r.GetOrdinal("subtotais_json"))
                ? null : r.GetString(r.GetOrdinal("subtotais_json"));
            if (json != null)
                c.SubtotaisMesas = JsonConvert.DeserializeObject<List<SubtotalMesa>>(json)
                                   ?? new List<SubtotalMesa>();
            return c;
        }

        public int SalvarTicketCozinha(TicketCozinha t)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            // last_insert_rowid() in the same command returns the new ticket's id, so the caller
            // can later pass it to MarcarTicketImpresso.
            cmd.CommandText = @"
            INSERT INTO tickets_cozinha
                (comanda_id, mesa_nome, comanda_numero, itens_json, data_hora, impresso)
            VALUES ($cid,$mn,$cn,$ij,$dh,$imp);
            SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$cid", t.ComandaId);
            cmd.Parameters.AddWithValue("$mn",  t.MesaNome);
            cmd.Parameters.AddWithValue("$cn",  t.ComandaNumero);
            cmd.Parameters.AddWithValue("$ij",  JsonConvert.SerializeObject(t.Itens));
            cmd.Parameters.AddWithValue("$dh",  t.DataHora);
            cmd.Parameters.AddWithValue("$imp", t.Impresso ? 1 : 0);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Sets the printed flag on one ticket; an unknown id changes nothing.
        /// </summary>
        public void MarcarTicketImpresso(int ticketId)
        {
            using var cn = Conn();
            Exec(cn, "UPDATE tickets_cozinha SET impresso=1 WHERE id=$id;", ("$id", ticketId));
        }
    }
}
