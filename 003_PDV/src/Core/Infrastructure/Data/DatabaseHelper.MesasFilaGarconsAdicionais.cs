/*
 * Keeps a local SQLite mirror that supports working on tables and orders offline. The table
 * mesas_fila_sync is a queue of pending operations per order, each with a type, an optional
 * temporary item reference and a JSON payload. A sync loop lists the queue in id order, logs
 * failed attempts and deletes rows once they are handled. Items created locally get negative
 * temporary ids; when the real id arrives, the item row is renamed or dropped and the mapping is
 * kept in comanda_itens_remap. Waiters, production printers and add-ons are refreshed by deleting
 * and reinserting everything in a transaction, and each public method opens its own connection
 * through Conn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.DTOs;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Operações de cache local offline (mesas, fila, produtos).
    /// Parte da CACHE do sistema (espelho da API).
    /// </summary>
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Appends one operation to the queue with no deduplication, so callers that need one row
        /// per order and type must check first, as MesasFilaEnqueueFecharConta does. A null
        /// refTempId is stored as NULL, so MesasFilaRemoverPorTempItem will never match that row.
        /// </summary>
        public void MesasFilaEnqueue(int pedidoId, string tipo, int? refTempId, string payloadJson)
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload)
            VALUES ($pid, $tipo, $ref, $pay);";
            cmd.Parameters.AddWithValue("$pid", pedidoId);
            cmd.Parameters.AddWithValue("$tipo", tipo);
            cmd.Parameters.AddWithValue("$ref", refTempId.HasValue ? (object)refTempId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$pay", payloadJson);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Atualiza o nome localmente e enfileira fila para sync. Retorna false se comanda inválida.
        /// </summary>
        public bool AlterarClienteNomeComanda(int comandaId, string clienteNome)
        {
            // The name is trimmed and cut to 60 characters. A null or all-blank name becomes an
            // empty string, which is then stored as NULL rather than as an empty string.
            var nv = (clienteNome ?? "").Trim();
            if (nv.Length > 60)
                nv = nv.Substring(0, 60);

            using var cn = Conn();
            using (var tr = cn.BeginTransaction())
            {
                var cmd = cn.CreateCommand();
                cmd.CommandText = "UPDATE comandas SET cliente_nome=$nome WHERE id=$id;";
                cmd.Parameters.AddWithValue("$nome", nv.Length > 0 ? (object)nv : DBNull.Value);
                cmd.Parameters.AddWithValue("$id", comandaId);
                // No row matched the id. Returning here disposes the transaction without
                // committing, so nothing is written and nothing is queued.
                if (cmd.ExecuteNonQuery() <= 0)
                    return false;

                // Only the latest rename needs sending, so any earlier ALTERAR_CLIENTE row for
                // this order is deleted before the new one is added. An order therefore holds at
                // most one such row, carrying the final name.
                Exec(cn, "DELETE FROM mesas_fila_sync WHERE pedido_id=$id AND tipo=$tipo;",
                    ("$id", comandaId), ("$tipo", "ALTERAR_CLIENTE"));
                Exec(cn, "INSERT INTO mesas_fila_sync (pedido_id, tipo, ref_temp_id, payload) VALUES ($id, $tipo, NULL, $pay);",
                    ("$id", comandaId), ("$tipo", "ALTERAR_CLIENTE"),
                    ("$pay", Newtonsoft.Json.JsonConvert.SerializeObject(new { clienteNome = nv })));
                tr.Commit();
                return true;
            }
        }

        /// <summary>
        /// Ids of zero or below are ignored. If a FECHAR_CONTA row already exists for the order,
        /// nothing is added, so calling this repeatedly still leaves a single close request.
        /// </summary>
        public void MesasFilaEnqueueFecharConta(int pedidoId)
        {
            if (pedidoId <= 0) return;
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            SELECT COUNT(*) FROM mesas_fila_sync
            WHERE pedido_id=$id AND tipo=$tipo;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            cmd.Parameters.AddWithValue("$tipo", "FECHAR_CONTA");
            // The null fallback guards the scalar read; COUNT(*) itself returns 0 when there are
            // no rows.
            var q = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            if (q > 0L) return;

            MesasFilaEnqueue(pedidoId, "FECHAR_CONTA", null, "{}");
        }

        /// <summary>
        /// Returns each order id that has at least one queued FECHAR_CONTA row. DISTINCT together
        /// with the set means duplicates collapse, and an empty queue gives an empty set.
        /// </summary>
        public HashSet<int> MesasFilaPedidosComFecharContaPendente()
        {
            var ids = new HashSet<int>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT pedido_id FROM mesas_fila_sync WHERE tipo=$tipo;";
            cmd.Parameters.AddWithValue("$tipo", "FECHAR_CONTA");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                ids.Add(r.GetInt32(0));
            return ids;
        }

        public void MesasFilaRemoverFecharContaPedido(int pedidoId)
        {
            if (pedidoId <= 0) return;
            using var cn = Conn();
            Exec(cn, "DELETE FROM mesas_fila_sync WHERE pedido_id=$id AND tipo=$tipo;",
                ("$id", pedidoId), ("$tipo", "FECHAR_CONTA"));
        }

        /// <summary>
        /// A table counts as occupied when any open order on it has EmAtendimento equal to 1. The
        /// write happens only when the stored flag differs from that result; for example, a stored
        /// 1 with no such order sets it to free.
        /// </summary>
        public void RecalcularOcupacaoMesas()
        {
            using var cn = Conn();
            var mesas = BuscarMesas();
            var comandas = BuscarComandasAbertas();
            foreach (var mesa in mesas)
            {
                var ocupada = comandas.Any(c => c.MesaId == mesa.Id && c.EmAtendimento == 1);
                if (mesa.Ocupada != (ocupada ? 1 : 0))
                    AtualizarOcupacaoMesa(mesa.Id, ocupada);
            }
        }

        /// <summary>
        /// Rows come back in ascending id, which is the order of insertion, so operations are
        /// replayed in the sequence they were queued. A NULL ref_temp_id maps to a null RefTempId.
        /// </summary>
        public List<MesasFilaSyncRow> MesasFilaListar()
        {
            var list = new List<MesasFilaSyncRow>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT id, pedido_id, tipo, ref_temp_id, payload FROM mesas_fila_sync ORDER BY id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new MesasFilaSyncRow {
                    Id = r.GetInt32(0),
                    PedidoId = r.GetInt32(1),
                    Tipo = r.GetString(2),
                    RefTempId = r.IsDBNull(3) ? null : r.GetInt32(3),
                    Payload = r.GetString(4)
                });
            return list;
        }

        /// <summary>
        /// Deletes a single queue row by its own id, unlike MesasFilaLimparPedido and
        /// MesasFilaRemoverFecharContaPedido, which match on the order id.
        /// </summary>
        public void MesasFilaRemover(int rowId)
        {
            using var cn = Conn();
            Exec(cn, "DELETE FROM mesas_fila_sync WHERE id=$id;", ("$id", rowId));
        }

        // ===== taxa de serviço (cache) =====

        public List<(int pedidoId, decimal percentual)> ComandasComTaxaServicoPendente()
        {
            var lista = new List<(int, decimal)>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // An inactive tax or a zero percentage becomes -1, so turning the tax off also counts
            // as a change to send. Rows from comandas_taxa_sync match within 0.001 because both
            // values are stored as REAL. Example: stored 10 and current 10 is left out; stored 10
            // with the tax now off gives -1 and is returned; an order with no sync row is always
            // returned.
            cmd.CommandText = @"
            SELECT t.id, t.perc FROM (
                SELECT c.id,
                       CASE WHEN c.taxa_ativa = 1 AND c.percentual_taxa > 0 THEN c.percentual_taxa ELSE -1 END AS perc
                FROM comandas c
                WHERE c.id > 0 AND c.status = 1 AND c.em_atendimento = 1
            ) t
            LEFT JOIN comandas_taxa_sync s ON s.comanda_id = t.id
            WHERE s.comanda_id IS NULL OR ABS(s.percentual - t.perc) > 0.001;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add((r.GetInt32(0), Convert.ToDecimal(r.GetDouble(1))));
            return lista;
        }

        /// <summary>
        /// Records the value last sent, including -1 for no tax, so ComandasComTaxaServicoPendente
        /// stops listing the order until its percentage changes. INSERT OR REPLACE keeps one row
        /// per order.
        /// </summary>
        public void MarcarTaxaServicoSincronizada(int pedidoId, decimal percentual)
        {
            using var cn = Conn();
            Exec(cn, @"INSERT OR REPLACE INTO comandas_taxa_sync (comanda_id, percentual) VALUES ($id, $p);",
                ("$id", pedidoId), ("$p", (double)percentual));
        }

        // ===== fila: helpers =====

        public bool MesasFilaExiste(int rowId)
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM mesas_fila_sync WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", rowId);
            // Returns true only while the row still exists. Rows can be removed while processing
            // is under way by MesasFilaLimparPedido, MesasFilaRemoverPorTempItem or the name and
            // close handlers, so a handler can confirm a row is still there before acting on it.
            return cmd.ExecuteScalar() != null;
        }

        public void MesasFilaRegistrarErro(int rowId, string erro)
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
            UPDATE mesas_fila_sync
            SET tentativas = tentativas + 1, ultimo_erro = $e
            WHERE id = $id;";
            // The text is cut to 500 characters and the attempt counter goes up by one. If no row
            // has that id, the update changes nothing.
            cmd.Parameters.AddWithValue("$e", erro.Length > 500 ? erro[..500] : erro);
            cmd.Parameters.AddWithValue("$id", rowId);
            cmd.ExecuteNonQuery();
        }

        public void MesasFilaLimparPedido(int pedidoId)
        {
            using var cn = Conn();
            Exec(cn, "DELETE FROM mesas_fila_sync WHERE pedido_id=$id;", ("$id", pedidoId));
        }

        public int MesasFilaContar()
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM mesas_fila_sync;";
            // Counts every queued row across all orders and types.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        public int ProximoTempItemId()
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Takes the lowest negative item id still in comanda_itens, and also the lowest
            // temporary id ever remapped, so ids already replaced by real ones are not handed out
            // again. Example: a current minimum of -3 and a remapped minimum of -5 gives -6; both
            // empty gives -1.
            cmd.CommandText = @"
            SELECT MIN(v) FROM (
                SELECT MIN(id) AS v FROM comanda_itens WHERE id < 0
                UNION ALL
                SELECT MIN(temp_id) FROM comanda_itens_remap
            );";
            var raw = cmd.ExecuteScalar();
            if (raw == null || raw is DBNull) return -1;
            return Convert.ToInt32(raw) - 1;
        }

        /// <summary>
        /// Replaces a temporary item id with the id returned by the API. The check, the change and
        /// the remap record all commit together.
        /// </summary>
        public void AtualizarIdItemComanda(int comandaId, int idAntigo, int idNovo)
        {
            using var cn = Conn();
            using var tr = cn.BeginTransaction();

            // Evita erro quando a API já devolve o mesmo id (duas linhas temp -1 e -2 → mesmo id real)
            var chk = cn.CreateCommand();
            chk.CommandText = "SELECT COUNT(*) FROM comanda_itens WHERE id=$novo;";
            chk.Parameters.AddWithValue("$novo", idNovo);
            // The real id is already present, for example because two temporary rows came back
            // with the same id. Renaming would then collide with that row, so the temporary row is
            // deleted and the existing one is kept.
            if (Convert.ToInt64(chk.ExecuteScalar() ?? 0L) > 0)
            {
                Exec(cn, "DELETE FROM comanda_itens WHERE id=$ant AND comanda_id=$cid;",
                    ("$ant", idAntigo), ("$cid", comandaId));
            }
            else
            {
                Exec(cn, "UPDATE comanda_itens SET id=$novo WHERE id=$ant AND comanda_id=$cid;",
                    ("$novo", idNovo), ("$ant", idAntigo), ("$cid", comandaId));
            }

            // The mapping from temporary id to real id is kept even after the temporary row is
            // gone, which keeps ProximoTempItemId from reusing the number.
            Exec(cn, "INSERT OR REPLACE INTO comanda_itens_remap (temp_id, novo_id, comanda_id) VALUES ($ant, $novo, $cid);",
                ("$ant", idAntigo), ("$novo", idNovo), ("$cid", comandaId));

            tr.Commit();
        }

        /// <summary>
        /// Drops only the ADD_ITEM operations tied to that temporary item. Other operation types
        /// for the same id stay queued.
        /// </summary>
        public void MesasFilaRemoverPorTempItem(int tempItemId)
        {
            using var cn = Conn();
            Exec(cn, "DELETE FROM mesas_fila_sync WHERE ref_temp_id=$t AND tipo=$k;",
                ("$t", tempItemId), ("$k", "ADD_ITEM"));
        }

        /// <summary>
        /// Runs a non-query on the given connection and turns null parameter values into DBNull. It
        /// does not set a transaction on the command.
        /// </summary>
        private static void Exec(SqliteConnection cn, string sql, params (string key, object? val)[] ps)
        {
            var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (key, val) in ps)
                cmd.Parameters.AddWithValue(key, val ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Retorna os produtos ativos (status=1 ou sem status) agrupados por categoria.
        /// </summary>
        public List<(string Categoria, List<Produto> Produtos)> BuscarProdutosAgrupadosPorCategoria(bool ocultarCategoriasMesas = false)
        {
            var resultado = new List<(string, List<Produto>)>();
            using var cn  = Conn();
            var cmd = cn.CreateCommand();
            // A blank or NULL category becomes 'Sem categoria', and the optional columns get
            // defaults in SQL. Only active products, or products with no status, are included.
            // Sorting by category is what makes the grouping loop below work.
            cmd.CommandText = @"
            SELECT TRIM(COALESCE(NULLIF(TRIM(categoria), ''), 'Sem categoria')) as cat,
                   id, nome, valor_unitario, codigo_barras,
                   COALESCE(unidade, 'UN') as unidade, imgApp,
                   COALESCE(numero_sequencial, '') as numero_sequencial,
                   COALESCE(referencia, '') as referencia,
                   COALESCE(gerenciar_estoque, 0) as gerenciar_estoque,
                   COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                   COALESCE(preco_livre, 0) as preco_livre
            FROM produtos
            WHERE (status = 1 OR status IS NULL)" + (ocultarCategoriasMesas ? " AND COALESCE(ocultar_mesas, 0) = 0" : "") + @"
            ORDER BY cat, nome";
            using var r = cmd.ExecuteReader();
            string? catAtual = null;
            List<Produto>? lista = null;
            while (r.Read())
            {
                var cat = r.GetString(0);
                // Because rows arrive sorted by category, a change in the category value starts a
                // new group. Each category therefore appears exactly once, keeping the order of
                // the query, and each group lists its products by name.
                if (cat != catAtual)
                {
                    lista = new List<Produto>();
                    resultado.Add((cat, lista));
                    catAtual = cat;
                }
                // lista is always set before this point, because the first row read has a category
                // that differs from the initial null.
                lista!.Add(new Produto
                {
                    Id              = r.GetInt32(1),
                    Nome            = r.GetString(2),
                    ValorUnitario   = r.IsDBNull(3) ? "0" : r.GetString(3),
                    CodigoBarras    = r.IsDBNull(4) ? "" : r.GetString(4),
                    Unidade         = r.IsDBNull(5) ? "UN" : r.GetString(5),
                    ImgApp          = r.IsDBNull(6) ? null : r.GetString(6),
                    NumeroSequencial = r.IsDBNull(7) ? "" : r.GetString(7),
                    Referencia      = r.IsDBNull(8) ? "" : r.GetString(8),
                    GerenciarEstoque = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                    Estoque         = r.IsDBNull(10) ? null : new EstoqueProduto { Quantidade = r.GetDecimal(10) },
                    PrecoLivre      = r.IsDBNull(11) ? 0 : r.GetInt32(11),
                    Categoria       = cat
                });
            }
            return resultado;
        }

        // ===== GARÇONS =====

        public void SincronizarGarcons(List<GarcomApiDto> garcons)
        {
            // Replaces the whole waiter table with the list given. An empty list leaves the table
            // empty, and if an insert fails the transaction is not committed, so the old rows
            // remain.
            using var cn = Conn();
            using var tr = cn.BeginTransaction();

            // Cria tabela se não existir (para instalações antigas)
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS garcons (
                id   INTEGER PRIMARY KEY,
                nome TEXT NOT NULL,
                pin  TEXT NOT NULL
            );");
            // The INSERT below names pode_finalizar_mesa, so the column must exist on older tables
            // before the insert runs.
            if (!ColunaExiste(cn, "garcons", "pode_finalizar_mesa"))
                Exec(cn, "ALTER TABLE garcons ADD COLUMN pode_finalizar_mesa INTEGER DEFAULT 0;");

            Exec(cn, "DELETE FROM garcons;");
            foreach (var g in garcons)
            {
                var insCmd = cn.CreateCommand();
                insCmd.Transaction = tr;
                insCmd.CommandText = "INSERT INTO garcons (id, nome, pin, pode_finalizar_mesa) VALUES ($id, $nome, $pin, $fin);";
                insCmd.Parameters.AddWithValue("$id",   g.Id);
                insCmd.Parameters.AddWithValue("$nome",  g.Nome  ?? "");
                insCmd.Parameters.AddWithValue("$pin",   g.Pin   ?? "");
                insCmd.Parameters.AddWithValue("$fin",   g.PodeFinalizarMesa ? 1 : 0);
                insCmd.ExecuteNonQuery();
            }

            tr.Commit();
        }

        /// <summary>Sincroniza impressoras de produção da API para o cache local.</summary>
        public void SincronizarImpressorasProducao(List<ImpressoraProducaoApiDto> impressoras)
        {
            // Replaces the production printer cache the same way: the table is created if missing,
            // fully cleared, refilled, and committed once.
            using var cn = Conn();
            using var tr = cn.BeginTransaction();
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS impressoras_producao (
                id              INTEGER PRIMARY KEY,
                nome            TEXT NOT NULL,
                nome_impressora TEXT NOT NULL
            );");
            Exec(cn, "DELETE FROM impressoras_producao;");
            foreach (var imp in impressoras)
            {
                var insCmd = cn.CreateCommand();
                insCmd.Transaction = tr;
                insCmd.CommandText = "INSERT INTO impressoras_producao (id, nome, nome_impressora) VALUES ($id, $nome, $imp);";
                insCmd.Parameters.AddWithValue("$id",   imp.Id);
                insCmd.Parameters.AddWithValue("$nome",  imp.Nome            ?? "");
                insCmd.Parameters.AddWithValue("$imp",   imp.NomeImpressora   ?? "");
                insCmd.ExecuteNonQuery();
            }
            tr.Commit();
        }

        // ===== ADICIONAIS =====

        public void SincronizarAdicionais(List<AdicionalApiDto> adicionais, List<ProdutoAdicionalApiDto> produtoAdicionais, List<CategoriaAdicionalApiDto>? categorias = null)
        {
            // Replaces add-ons, the links between products and add-ons, and add-on categories in a
            // single transaction. Passing null categories still clears the categories table.
            using var cn = Conn();
            using var tr = cn.BeginTransaction();

            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS adicionais (
                id     INTEGER PRIMARY KEY,
                nome   TEXT NOT NULL,
                valor  REAL DEFAULT 0,
                status INTEGER DEFAULT 1
            );");
            Exec(cn, @"
            CREATE TABLE IF NOT EXISTS produto_adicionais (
                produto_id   INTEGER,
                adicional_id INTEGER
            );");

            // Runs before the statements that clear categorias_adicional and write categoria_id
            // into adicionais.
            GarantirCategoriasAdicional(cn);

            Exec(cn, "DELETE FROM adicionais;");
            Exec(cn, "DELETE FROM produto_adicionais;");
            Exec(cn, "DELETE FROM categorias_adicional;");

            foreach (var categoria in categorias ?? new List<CategoriaAdicionalApiDto>())
            {
                var insCategoria = cn.CreateCommand();
                insCategoria.Transaction = tr;
                insCategoria.CommandText = @"INSERT OR REPLACE INTO categorias_adicional (id, nome, minimo_escolha, maximo_escolha)
                                VALUES ($id, $nome, $min, $max);";
                insCategoria.Parameters.AddWithValue("$id", categoria.Id);
                insCategoria.Parameters.AddWithValue("$nome", categoria.Nome ?? "");
                // Negative minimum or maximum choices from the API are stored as 0.
                insCategoria.Parameters.AddWithValue("$min", Math.Max(0, categoria.MinimoEscolha));
                insCategoria.Parameters.AddWithValue("$max", Math.Max(0, categoria.MaximoEscolha));
                insCategoria.ExecuteNonQuery();
            }

            foreach (var a in adicionais)
            {
                var insA = cn.CreateCommand();
                insA.Transaction = tr;
                insA.CommandText = "INSERT INTO adicionais (id, nome, valor, status, categoria_id) VALUES ($id, $nome, $valor, $status, $cat);";
                insA.Parameters.AddWithValue("$id",     a.Id);
                insA.Parameters.AddWithValue("$nome",   a.Nome  ?? "");
                insA.Parameters.AddWithValue("$valor",  a.Valor);
                insA.Parameters.AddWithValue("$status", a.Status);
                // Add-ons without a category get a NULL categoria_id. The LEFT JOIN in
                // ListarAdicionaisProduto still returns them, with null category fields.
                insA.Parameters.AddWithValue("$cat", a.CategoriaId.HasValue ? (object)a.CategoriaId.Value : DBNull.Value);
                insA.ExecuteNonQuery();
            }

            foreach (var pa in produtoAdicionais)
            {
                var insPA = cn.CreateCommand();
                insPA.Transaction = tr;
                insPA.CommandText = "INSERT INTO produto_adicionais (produto_id, adicional_id) VALUES ($pid, $aid);";
                insPA.Parameters.AddWithValue("$pid", pa.ProdutoId);
                insPA.Parameters.AddWithValue("$aid", pa.AdicionalId);
                insPA.ExecuteNonQuery();
            }

            tr.Commit();
        }

        /// <summary>
        /// Returns only active add-ons linked to the product. Add-ons without a category report a
        /// minimum and maximum of 0.
        /// </summary>
        public List<AdicionalProduto> ListarAdicionaisProduto(int produtoId)
        {
            var lista = new List<AdicionalProduto>();
            using var cn = Conn();
            GarantirCategoriasAdicional(cn);
            var cmd = cn.CreateCommand();
            // produto_adicionais has no key, so duplicate links can exist; GROUP BY a.id keeps
            // each add-on only once. Sorting is case-insensitive by category and then by name, and
            // in SQLite the add-ons with a NULL category name come first.
            cmd.CommandText = @"
            SELECT a.id, a.nome, a.valor, c.id, c.nome, COALESCE(c.minimo_escolha, 0), COALESCE(c.maximo_escolha, 0)
            FROM produto_adicionais pa
            JOIN adicionais a ON a.id = pa.adicional_id
            LEFT JOIN categorias_adicional c ON c.id = a.categoria_id
            WHERE pa.produto_id = $pid AND a.status = 1
            GROUP BY a.id
            ORDER BY c.nome COLLATE NOCASE, a.nome COLLATE NOCASE;";
            cmd.Parameters.AddWithValue("$pid", produtoId);

            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new AdicionalProduto {
                    Id          = r.GetInt32(0),
                    Nome        = r.GetString(1),
                    Valor       = r.GetDecimal(2),
                    CategoriaId = r.IsDBNull(3) ? null : r.GetInt32(3),
                    CategoriaNome = r.IsDBNull(4) ? null : r.GetString(4),
                    MinimoEscolha = r.GetInt32(5),
                    MaximoEscolha = r.GetInt32(6)
                });
            return lista;
        }
    }
}
