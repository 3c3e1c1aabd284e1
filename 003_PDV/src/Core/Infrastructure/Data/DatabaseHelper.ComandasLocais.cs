/*
 * Stores tabs (comandas) and their items in the local SQLite database and reads them back.
 * SalvarComanda writes a whole tab snapshot in one immediate transaction. It maps temporary
 * negative ids to stored ones and keeps local items that still wait in the mesas_fila_sync queue.
 * It then upserts the tab and its items and deletes local items the snapshot no longer holds.
 * LerPizzaItem decodes item columns for both LerItensComandaLocal and BuscarComandasAbertas, which
 * loads the open tabs with a single joined query that BuscarComandaPorId filters.
 * RemoverComandaLocal clears a tab with its dependent rows, and ProximoTempComandaId hands out
 * temporary tab ids.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Treats the incoming tab as the authoritative item list, with one exception: local
        /// temporary items whose ADD_ITEM is still queued are merged back in so they don't vanish
        /// before sync. The in-memory ids of c and its items are rewritten in place by the
        /// remapping below.
        /// </summary>
        public void SalvarComanda(Comanda c)
        {
            using var cn = Conn();
            // BEGIN IMMEDIATE takes SQLite's write lock before the first read. The
            // read-compare-write sequence below then cannot interleave with another writer, which
            // gets a busy error instead.
            Exec(cn, "BEGIN IMMEDIATE;");
            try
            {
                // Resolve temp ID for the comanda itself
                if (c.Id < 0)
                    c.Id = ResolverId(cn, "comandas_remap", c.Id);

                // Resolve temp IDs for items (must happen BEFORE the existingIds check
                // so that the check works with positive IDs)
                foreach (var item in c.Itens.Where(i => i.Id < 0))
                    item.Id = ResolverId(cn, "comanda_itens_remap", item.Id);

                // Deduplicate itens by Id before saving
                c.Itens = c.Itens.GroupBy(i => i.Id).Select(g => g.First()).ToList();

                // existingIds uses already-resolved positive IDs
                var existingIds = new HashSet<int>(c.Itens.Select(i => i.Id));
                // Reads the rows as stored before any write in this transaction, so the
                // comparisons below see the previous state of the tab.
                var localItens = LerItensComandaLocal(cn, c.Id);
                var itensEnviadosSemId = new List<int>();

                // Restore local comanda items that are still pending sync so the PDV keeps them visible.
                foreach (var localItem in localItens)
                {
                    // Only temporary items that the incoming snapshot lacks are examined here.
                    // Positive ids missing from the snapshot are handled by the delete loop
                    // further down.
                    if (localItem.Id < 0 && !existingIds.Contains(localItem.Id))
                    {
                        using var checkPending = cn.CreateCommand();
                        checkPending.CommandText = "SELECT 1 FROM mesas_fila_sync WHERE tipo=$k AND ref_temp_id=$t LIMIT 1;";
                        checkPending.Parameters.AddWithValue("$k", "ADD_ITEM");
                        checkPending.Parameters.AddWithValue("$t", localItem.Id);
                        // A queued ADD_ITEM row means the item was not yet sent, so it is kept.
                        // Without one, the temporary row is considered already sent and is
                        // scheduled for deletion. For example, local -5 with a queue row is
                        // re-added, and local -7 without one lands in itensEnviadosSemId.
                        if (checkPending.ExecuteScalar() != null)
                        {
                            c.Itens.Add(localItem);
                        }
                        else
                        {
                            itensEnviadosSemId.Add(localItem.Id);
                        }
                    }
                }

                // Preserve garcom_nome — returned by listar_comandas but not by buscar_comanda.
                // If we don't preserve it, it gets wiped when the comanda is reloaded.
                // Only read if the column exists (new DB has it, old DB might not).
                string? garcomPreservado = null;
                // INSERT OR REPLACE deletes the old row before inserting, so any column left out
                // of the statement would fall back to its default. The current garcom_nome is read
                // first and written back. A missing row or a non-text value leaves it null, which
                // is stored as NULL.
                if (ColunaExiste(cn, "comandas", "garcom_nome"))
                {
                    using var gReader = cn.CreateCommand();
                    gReader.CommandText = "SELECT garcom_nome FROM comandas WHERE id=$id;";
                    gReader.Parameters.AddWithValue("$id", c.Id);
                    garcomPreservado = gReader.ExecuteScalar() as string;
                }

                using var hc = cn.CreateCommand();
                // The column check is repeated so the statement shape matches the schema that was
                // checked for the read above.
                if (ColunaExiste(cn, "comandas", "garcom_nome"))
                {
                    hc.CommandText = @"
                    INSERT OR REPLACE INTO comandas
                        (id, mesa_id, mesa_nome, comanda_numero, total, acrescimo, desconto,
                         taxa, percentual_taxa, taxa_ativa, cliente_nome, cliente_fone,
                         em_atendimento, status, updated_at, aberto_em, confirma_mesa, garcom_nome)
                    VALUES
                        ($id,$mid,$mn,$cn,$tot,$ac,$dc,$taxa,$ptxa,$txa,$cnome,$cfone,$em,$st,$upd,$abe,$cm,$garcom);";
                    hc.Parameters.AddWithValue("$garcom", (object?)garcomPreservado ?? DBNull.Value);
                }
                else
                {
                    // Old DB without garcom_nome column — use original INSERT without it
                    hc.CommandText = @"
                    INSERT OR REPLACE INTO comandas
                        (id, mesa_id, mesa_nome, comanda_numero, total, acrescimo, desconto,
                         taxa, percentual_taxa, taxa_ativa, cliente_nome, cliente_fone,
                         em_atendimento, status, updated_at, aberto_em, confirma_mesa)
                    VALUES
                        ($id,$mid,$mn,$cn,$tot,$ac,$dc,$taxa,$ptxa,$txa,$cnome,$cfone,$em,$st,$upd,$abe,$cm);";
                }
                hc.Parameters.AddWithValue("$id", c.Id);
                hc.Parameters.AddWithValue("$mid", (object?)c.MesaId ?? DBNull.Value);
                hc.Parameters.AddWithValue("$mn", (object?)c.MesaNome ?? DBNull.Value);
                hc.Parameters.AddWithValue("$cn", (object?)c.Comanda_Numero ?? DBNull.Value);
                hc.Parameters.AddWithValue("$tot", c.Total);
                hc.Parameters.AddWithValue("$ac", c.Acrescimo);
                hc.Parameters.AddWithValue("$dc", c.Desconto);
                hc.Parameters.AddWithValue("$taxa", c.Taxa);
                hc.Parameters.AddWithValue("$ptxa", c.PercentualTaxa);
                // Both false and an unset value are stored as 0.
                hc.Parameters.AddWithValue("$txa", c.TaxaAtiva == true ? 1 : 0);
                hc.Parameters.AddWithValue("$cnome", (object?)c.ClienteNome ?? DBNull.Value);
                hc.Parameters.AddWithValue("$cfone", (object?)c.ClienteFone ?? DBNull.Value);
                hc.Parameters.AddWithValue("$em", c.EmAtendimento);
                hc.Parameters.AddWithValue("$st", c.Status);
                hc.Parameters.AddWithValue("$upd", (object?)c.UpdatedAt ?? DBNull.Value);
                hc.Parameters.AddWithValue("$abe", (object?)c.AbertoEm ?? DBNull.Value);
                // An unset ConfirmaMesa is stored as 0, not NULL, matching the 0 default
                // BuscarComandasAbertas uses when reading a NULL.
                hc.Parameters.AddWithValue("$cm", (object?)c.ConfirmaMesa ?? 0);
                hc.ExecuteNonQuery();

                // c.Itens now also holds the restored pending items, so they are written back
                // unchanged alongside the incoming ones.
                foreach (var item in c.Itens)
                {
                    using var ci = cn.CreateCommand();
                    ci.CommandText = @"
                    INSERT OR REPLACE INTO comanda_itens
                        (id, comanda_id, produto_id, produto_nome, unidade,
                         quantidade, valor_unitario, sub_total, observacao, estado, enviado_cozinha, adicionais_json,
                         tamanho_id, sabores_json, ponto_carne)
                    VALUES ($id,$cid,$pid,$pnome,$un,$qtd,$vu,$sub,$obs,$est,$env,$adjs,$tam,$sabs,$ponto);";
                    ci.Parameters.AddWithValue("$id", item.Id);
                    ci.Parameters.AddWithValue("$cid", c.Id);
                    ci.Parameters.AddWithValue("$pid", item.ProdutoId);
                    ci.Parameters.AddWithValue("$pnome", item.ProdutoNome);
                    ci.Parameters.AddWithValue("$un", item.Unidade);
                    ci.Parameters.AddWithValue("$qtd", item.Quantidade);
                    ci.Parameters.AddWithValue("$vu", item.ValorUnitario);
                    ci.Parameters.AddWithValue("$sub", item.SubTotal);
                    ci.Parameters.AddWithValue("$obs", (object?)item.Observacao ?? DBNull.Value);
                    ci.Parameters.AddWithValue("$est", item.Estado);
                    ci.Parameters.AddWithValue("$env", item.EnviadoCozinha == true ? 1 : 0);
                    // A null list and an empty list are both stored as NULL. Reading back then
                    // leaves AdicionaisEscolhidos at whatever ComandaItem initializes it to.
                    ci.Parameters.AddWithValue("$adjs", item.AdicionaisEscolhidos?.Count > 0
                        ? JsonConvert.SerializeObject(item.AdicionaisEscolhidos)
                        : DBNull.Value);
                    ci.Parameters.AddWithValue("$tam", (object?)item.TamanhoId ?? DBNull.Value);
                    ci.Parameters.AddWithValue("$sabs", item.SaboresEscolhidos?.Count > 0
                        ? JsonConvert.SerializeObject(item.SaboresEscolhidos)
                        : DBNull.Value);
                    // Blank or whitespace-only values are stored as NULL rather than as an empty
                    // string.
                    ci.Parameters.AddWithValue("$ponto", !string.IsNullOrWhiteSpace(item.PontoCarne) ? (object)item.PontoCarne! : DBNull.Value);
                    ci.ExecuteNonQuery();
                }

                foreach (var localItem in localItens)
                {
                    // An item is deleted if it has a positive id the snapshot no longer contains,
                    // or if it is a temporary item whose queue entry is gone. Restored pending
                    // items never match: they are negative and absent from itensEnviadosSemId.
                    // Example: local ids {3, 8, -7}, snapshot {3}: 8 and -7 are deleted.
                    bool ainda = (localItem.Id > 0 && !existingIds.Contains(localItem.Id))
                                    || itensEnviadosSemId.Contains(localItem.Id);
                    if (ainda)
                    {
                        using var del = cn.CreateCommand();
                        del.CommandText = "DELETE FROM comanda_itens WHERE id=$id AND comanda_id=$cid;";
                        del.Parameters.AddWithValue("$id", localItem.Id);
                        del.Parameters.AddWithValue("$cid", c.Id);
                        del.ExecuteNonQuery();
                    }
                }

                // All upserts and deletes become visible together here.
                Exec(cn, "COMMIT;");
            }
            catch
            {
                // Any failure, including from ResolverId or ColunaExiste, undoes the whole save.
                // The exception is then rethrown to the caller.
                Exec(cn, "ROLLBACK;");
                throw;
            }
        }

        /// <summary>
        /// Le itens de Comanda diretamente de um SqliteConnection ja aberto.
        /// </summary>
        private static List<ComandaItem> LerItensComandaLocal(SqliteConnection cn, int comandaId)
        {
            // Runs on the caller's connection, so inside SalvarComanda it sees that transaction's
            // state. Rows come back ordered by id, which puts temporary negative ids first.
            var itens = new List<ComandaItem>();
            using var cmdItem = cn.CreateCommand();
            cmdItem.CommandText = @"
            SELECT id, comanda_id, produto_id, produto_nome, unidade,
                   quantidade, valor_unitario, sub_total, observacao, estado, enviado_cozinha, adicionais_json,
                   tamanho_id, sabores_json, ponto_carne
            FROM comanda_itens WHERE comanda_id=$cid ORDER BY id;";
            cmdItem.Parameters.AddWithValue("$cid", comandaId);
            using var rItens = cmdItem.ExecuteReader();
            while (rItens.Read())
            {
                // NULL text columns get fixed defaults: an empty name, unit "UN" and state "novo".
                // enviado_cozinha counts as sent only when it equals exactly 1.
                var item = new ComandaItem
                {
                    Id = rItens.GetInt32(0),
                    ComandaId = rItens.GetInt32(1),
                    ProdutoId = rItens.GetInt32(2),
                    ProdutoNome = rItens.IsDBNull(3) ? "" : rItens.GetString(3),
                    Unidade = rItens.IsDBNull(4) ? "UN" : rItens.GetString(4),
                    Quantidade = rItens.GetDecimal(5),
                    ValorUnitario = rItens.GetDecimal(6),
                    SubTotal = rItens.GetDecimal(7),
                    Observacao = rItens.IsDBNull(8) ? null : rItens.GetString(8),
                    Estado = rItens.IsDBNull(9) ? "novo" : rItens.GetString(9),
                    EnviadoCozinha = !rItens.IsDBNull(10) && rItens.GetInt32(10) == 1,
                };
                // Malformed JSON is swallowed, so the item keeps its default list rather than
                // failing the whole read.
                if (!rItens.IsDBNull(11))
                {
                    try { item.AdicionaisEscolhidos = JsonConvert.DeserializeObject<List<int>>(rItens.GetString(11)) ?? new(); }
                    catch { }
                }
                // Passes fixed column positions matching the SELECT list above.
                // BuscarComandasAbertas passes ordinals looked up by name instead.
                LerPizzaItem(item, rItens, 12, 13);
                item.PontoCarne = rItens.IsDBNull(14) ? null : rItens.GetString(14);
                itens.Add(item);
            }
            return itens;
        }

        // Helper local para ler campos de pizza em qualquer SqliteDataReader
        private static void LerPizzaItem(ComandaItem item, Microsoft.Data.Sqlite.SqliteDataReader r, int colTamanho, int colSabores)
        {
            // Takes column indices rather than names so the same code serves readers with
            // different column layouts. A NULL column leaves the corresponding property untouched,
            // and bad sabores JSON is ignored like adicionais.
            if (!r.IsDBNull(colTamanho))
                item.TamanhoId = r.GetInt32(colTamanho);
            if (!r.IsDBNull(colSabores))
            {
                try { item.SaboresEscolhidos = JsonConvert.DeserializeObject<List<int>>(r.GetString(colSabores)) ?? new(); } catch { }
            }
        }
        /// <summary>
        /// Returns only tabs with status=1 and em_atendimento=1. Each tab is built once and its
        /// items are appended as the joined rows stream in, and TotalPago is filled in afterwards
        /// with one call per tab.
        /// </summary>
        public List<Comanda> BuscarComandasAbertas()
        {
            var r = new List<Comanda>();
            using var cn = Conn();

            // Query única: itens carregados nessa mesma conexão.
            using var cmd = cn.CreateCommand();
            // Item id is aliased to item_id because c.* already has an id column, so
            // GetOrdinal("id") resolves to the tab's id. The LEFT JOIN gives a tab without items a
            // single row whose item columns are all NULL.
            cmd.CommandText = @"
            SELECT c.*,
                   ci.id            as item_id,
                   ci.produto_id,   ci.produto_nome, ci.unidade,
                   ci.quantidade,   ci.valor_unitario, ci.sub_total,
                   ci.observacao,   ci.estado, ci.enviado_cozinha, ci.adicionais_json,
                   ci.tamanho_id,   ci.sabores_json, ci.ponto_carne
            FROM   comandas c
            LEFT JOIN comanda_itens ci ON ci.comanda_id = c.id
            WHERE  c.status=1 AND c.em_atendimento=1
            ORDER  BY c.comanda_numero ASC, c.id ASC, ci.id ASC;";

            using var rd = cmd.ExecuteReader();
            // int.MinValue acts as the "no tab yet" marker, so the first row always starts a new
            // tab.
            int currentId = int.MinValue;
            Comanda? comanda = null;

            while (rd.Read())
            {
                int id = rd.GetInt32(rd.GetOrdinal("id"));

                // A new tab starts only when the id changes. Rows of one tab must therefore be
                // contiguous, which the ORDER BY guarantees by sorting on the tab id before the
                // item id.
                if (id != currentId)
                {
                    comanda = new Comanda
                    {
                        Id = id,
                        MesaId = rd.IsDBNull(rd.GetOrdinal("mesa_id")) ? null : rd.GetInt32(rd.GetOrdinal("mesa_id")),
                        MesaNome = rd.IsDBNull(rd.GetOrdinal("mesa_nome")) ? null : rd.GetString(rd.GetOrdinal("mesa_nome")),
                        Comanda_Numero = rd.IsDBNull(rd.GetOrdinal("comanda_numero")) ? null : rd.GetString(rd.GetOrdinal("comanda_numero")),
                        Total = rd.GetDecimal(rd.GetOrdinal("total")),
                        Acrescimo = rd.GetDecimal(rd.GetOrdinal("acrescimo")),
                        Desconto = rd.GetDecimal(rd.GetOrdinal("desconto")),
                        Taxa = rd.GetDecimal(rd.GetOrdinal("taxa")),
                        PercentualTaxa = rd.GetDecimal(rd.GetOrdinal("percentual_taxa")),
                        TaxaAtiva = rd.GetInt32(rd.GetOrdinal("taxa_ativa")) == 1,
                        ClienteNome = rd.IsDBNull(rd.GetOrdinal("cliente_nome")) ? null : rd.GetString(rd.GetOrdinal("cliente_nome")),
                        ClienteFone = rd.IsDBNull(rd.GetOrdinal("cliente_fone")) ? null : rd.GetString(rd.GetOrdinal("cliente_fone")),
                        EmAtendimento = rd.GetInt32(rd.GetOrdinal("em_atendimento")),
                        Status = rd.GetInt32(rd.GetOrdinal("status")),
                        ConfirmaMesa = rd.IsDBNull(rd.GetOrdinal("confirma_mesa")) ? 0 : rd.GetInt32(rd.GetOrdinal("confirma_mesa")),
                        AbertoEm = TryGetString(rd, "aberto_em"),   // TryGetString — ignora coluna ausente de versões antigas
                    };
                    r.Add(comanda);
                    currentId = id;
                }

                // A NULL item_id is the LEFT JOIN row of a tab with no items. The tab is still
                // added, with its item list as constructed.
                if (!rd.IsDBNull(rd.GetOrdinal("item_id")))
                {
                    var item = new ComandaItem
                    {
                        Id = rd.GetInt32(rd.GetOrdinal("item_id")),
                        ComandaId = id,
                        ProdutoId = rd.GetInt32(rd.GetOrdinal("produto_id")),
                        ProdutoNome = rd.GetString(rd.GetOrdinal("produto_nome")),
                        Unidade = rd.GetString(rd.GetOrdinal("unidade")),
                        Quantidade = rd.GetDecimal(rd.GetOrdinal("quantidade")),
                        ValorUnitario = rd.GetDecimal(rd.GetOrdinal("valor_unitario")),
                        SubTotal = rd.GetDecimal(rd.GetOrdinal("sub_total")),
                        Observacao = rd.IsDBNull(rd.GetOrdinal("observacao")) ? null : rd.GetString(rd.GetOrdinal("observacao")),
                        Estado = rd.GetString(rd.GetOrdinal("estado")),
                        EnviadoCozinha = rd.GetInt32(rd.GetOrdinal("enviado_cozinha")) == 1,
                    };

                    var adjsJson = rd.IsDBNull(rd.GetOrdinal("adicionais_json"))
                                   ? null : rd.GetString(rd.GetOrdinal("adicionais_json"));
                    if (adjsJson != null)
                    {
                        try { item.AdicionaisEscolhidos = JsonConvert.DeserializeObject<List<int>>(adjsJson) ?? new(); }
                        catch { }
                    }

                    LerPizzaItem(item, rd,
                        rd.GetOrdinal("tamanho_id"),
                        rd.GetOrdinal("sabores_json"));
                    int colPontoPizza = rd.GetOrdinal("ponto_carne");
                    item.PontoCarne = rd.IsDBNull(colPontoPizza)
                        ? null : rd.GetString(colPontoPizza);

                    // comanda is non-null here because the first row of every id created it above.
                    comanda!.Itens.Add(item);
                }
            }

            // Calcular TotalPago para cada comanda
            foreach (var c in r)
                c.TotalPago = TotalPagoParciaisComanda(c.Id);

            return r;
        }

        /// <summary>
        /// Returns null when the tab doesn't exist or is not both open and in service. Each call
        /// reloads every open tab with its items and paid totals.
        /// </summary>
        public Comanda? BuscarComandaPorId(int id)
        {
            // Maps a possibly temporary id to the id the tab is stored under before matching.
            var atual = ResolverIdComanda(id);
            return BuscarComandasAbertas().FirstOrDefault(c => c.Id == atual);
        }

        public void RemoverComandaLocal(int comandaId)
        {
            using var cn = Conn();
            using var tx = cn.BeginTransaction();
            // Pending sync operations for this tab are dropped, except closing and cancelling,
            // which stay queued so those actions still reach the server.
            Exec(cn, "DELETE FROM mesas_fila_sync WHERE pedido_id=$id AND tipo NOT IN ($fechar, $cancelar);",
                ("$id", comandaId), ("$fechar", "FECHAR_CONTA"), ("$cancelar", "CANCELAR_COMANDA"));
            Exec(cn, "DELETE FROM comanda_itens_remap WHERE comanda_id=$id;", ("$id", comandaId));
            Exec(cn, "DELETE FROM comandas_taxa_sync  WHERE comanda_id=$id;", ("$id", comandaId));
            Exec(cn, "DELETE FROM comanda_itens       WHERE comanda_id=$id;", ("$id", comandaId));
            Exec(cn, "DELETE FROM pagamentos_parciais WHERE comanda_id=$id;", ("$id", comandaId));
            // The tab row is deleted after all the tables keyed by comanda_id.
            Exec(cn, "DELETE FROM comandas            WHERE id=$id;", ("$id", comandaId));
            // If any delete throws, tx is disposed without commit and every delete is rolled back.
            tx.Commit();
        }

        /// <summary>
        /// Opens its own connection and delegates to the overload that takes one.
        /// </summary>
        public int ProximoTempComandaId()
        {
            using var cn = Conn();
            return ProximoTempComandaId(cn);
        }
    }
}
