/*
 * Reads and updates sale receipts (cupom) in SQLite, along with the emitter record and the NFC-e
 * numbering control row. Each method opens its own connection from _connectionString.
 * RecuperarCupom is the only method that returns an open reader, and the connection stays open
 * until the caller disposes that reader. BuscarCupomCompleto folds a four-table join back into one
 * receipt with de-duplicated items and payments. The two update methods rewrite item or payment
 * rows inside a transaction and then recompute the receipt's stored totals. MapearEmitenteDoReader
 * turns the current row of a reader the caller has already advanced into an Emitente, reading city
 * data from columns aliased cidade_*.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Maps the reader's current row without calling Read, so the caller must position it
        /// first. Every column is looked up by name, so the query must expose all of them,
        /// including the cidade_* aliases, or GetOrdinal throws. NULL text columns become null, and
        /// NULL status or ambiente become 0.
        /// </summary>
        private Emitente MapearEmitenteDoReader(SqliteDataReader reader)
        {
            var ordCidadeId = reader.GetOrdinal("cidade_id");
            // A NULL cidade_id leaves CidadeId null and also suppresses the nested Cidade object
            // below.
            var cidadeId = !reader.IsDBNull(ordCidadeId) ? (int?)reader.GetInt32(ordCidadeId) : null;
            var ordCidadeNome = reader.GetOrdinal("cidade_nome");
            // The Cidade object is built only when both the id and the name are present. For
            // example, cidade_id 5 with a NULL cidade_nome gives CidadeId = 5 but Cidade = null.
            var temCidade = cidadeId.HasValue && !reader.IsDBNull(ordCidadeNome);

            var ordUltProd = reader.GetOrdinal("numero_ultima_nfce_producao");
            var ordUltHom = reader.GetOrdinal("numero_ultima_nfce_homologacao");
            var ordSerie = reader.GetOrdinal("numero_serie_nfce");
            // The timestamps are stored as text. A NULL or unparsable value falls back to
            // default(DateTime) rather than throwing.
            var ordCreated = reader.GetOrdinal("created_at");
            var ordUpdated = reader.GetOrdinal("updated_at");

            var emitente = new Emitente
            {
                Id = reader.GetInt32(reader.GetOrdinal("id")),
                Nome = reader.IsDBNull(reader.GetOrdinal("nome")) ? null : reader.GetString(reader.GetOrdinal("nome")),
                NomeFantasia = reader.IsDBNull(reader.GetOrdinal("nome_fantasia")) ? null : reader.GetString(reader.GetOrdinal("nome_fantasia")),
                CpfCnpj = reader.IsDBNull(reader.GetOrdinal("cpf_cnpj")) ? null : reader.GetString(reader.GetOrdinal("cpf_cnpj")),
                AutXml = reader.IsDBNull(reader.GetOrdinal("aut_xml")) ? null : reader.GetString(reader.GetOrdinal("aut_xml")),
                Ie = reader.IsDBNull(reader.GetOrdinal("ie")) ? null : reader.GetString(reader.GetOrdinal("ie")),
                Email = reader.IsDBNull(reader.GetOrdinal("email")) ? null : reader.GetString(reader.GetOrdinal("email")),
                Celular = reader.IsDBNull(reader.GetOrdinal("celular")) ? null : reader.GetString(reader.GetOrdinal("celular")),
                Status = reader.IsDBNull(reader.GetOrdinal("status")) ? 0 : reader.GetInt32(reader.GetOrdinal("status")),
                Cep = reader.IsDBNull(reader.GetOrdinal("cep")) ? null : reader.GetString(reader.GetOrdinal("cep")),
                Rua = reader.IsDBNull(reader.GetOrdinal("rua")) ? null : reader.GetString(reader.GetOrdinal("rua")),
                Numero = reader.IsDBNull(reader.GetOrdinal("numero")) ? null : reader.GetString(reader.GetOrdinal("numero")),
                Bairro = reader.IsDBNull(reader.GetOrdinal("bairro")) ? null : reader.GetString(reader.GetOrdinal("bairro")),
                Complemento = reader.IsDBNull(reader.GetOrdinal("complemento")) ? null : reader.GetString(reader.GetOrdinal("complemento")),
                CidadeId = cidadeId,
                Cidade = !temCidade ? null : new Cidade
                {
                    Id = cidadeId!.Value,
                    Codigo = reader.IsDBNull(reader.GetOrdinal("cidade_codigo")) ? null : reader.GetString(reader.GetOrdinal("cidade_codigo")),
                    Nome = reader.IsDBNull(ordCidadeNome) ? null : reader.GetString(ordCidadeNome),
                    Uf = reader.IsDBNull(reader.GetOrdinal("cidade_uf")) ? null : reader.GetString(reader.GetOrdinal("cidade_uf"))
                },
                NumeroUltimaNfceProducao = !reader.IsDBNull(ordUltProd) ? (int?)reader.GetInt32(ordUltProd) : null,
                NumeroUltimaNfceHomologacao = !reader.IsDBNull(ordUltHom) ? (int?)reader.GetInt32(ordUltHom) : null,
                NumeroSerieNfce = !reader.IsDBNull(ordSerie) ? (int?)reader.GetInt32(ordSerie) : null,
                Csc = reader.IsDBNull(reader.GetOrdinal("csc")) ? null : reader.GetString(reader.GetOrdinal("csc")),
                CscId = reader.IsDBNull(reader.GetOrdinal("csc_id")) ? null : reader.GetString(reader.GetOrdinal("csc_id")),
                Ambiente = reader.IsDBNull(reader.GetOrdinal("ambiente")) ? 0 : reader.GetInt32(reader.GetOrdinal("ambiente")),
                Tributacao = reader.IsDBNull(reader.GetOrdinal("tributacao")) ? null : reader.GetString(reader.GetOrdinal("tributacao")),
                TokenIbpt = reader.IsDBNull(reader.GetOrdinal("token_ibpt")) ? null : reader.GetString(reader.GetOrdinal("token_ibpt")),
                ObservacaoPadraoNfce = reader.IsDBNull(reader.GetOrdinal("observacao_padrao_nfce")) ? null : reader.GetString(reader.GetOrdinal("observacao_padrao_nfce")),
                MensagemAproveitamentoCredito = reader.IsDBNull(reader.GetOrdinal("mensagem_aproveitamento_credito")) ? null : reader.GetString(reader.GetOrdinal("mensagem_aproveitamento_credito")),
                CreatedAt = !reader.IsDBNull(ordCreated) && DateTime.TryParse(reader.GetString(ordCreated), out var c) ? c : default,
                UpdatedAt = !reader.IsDBNull(ordUpdated) && DateTime.TryParse(reader.GetString(ordUpdated), out var u) ? u : default,
                Logo = reader.IsDBNull(reader.GetOrdinal("logo")) ? null : reader.GetString(reader.GetOrdinal("logo"))
            };

            // Runs only after every field is assigned, so it receives the emitente exactly as
            // mapped, including a possibly null Cidade.
            HidratarCidadeEmitente(emitente);
            return emitente;
        }

        /// <summary>
        /// Returns the raw joined rows instead of a Cupom. The caller owns the reader and must
        /// dispose it, because that is what releases the connection opened here.
        /// </summary>
        public SqliteDataReader RecuperarCupom(int cupomId)
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Each combination of item and payment produces its own row. Because every join is
            // INNER, a receipt with no items or no payments returns no rows at all.
            cmd.CommandText = @"
            SELECT 
                c.id AS cupom_id,
                c.numero_cupom,
                c.data_venda,
                c.subtotal AS cupom_subtotal,
                c.total AS cupom_total,
                c.status,
                ci.id AS item_id,
                ci.produto_id,
                ci.quantidade,
                ci.valor_unitario AS item_valor_unitario,
                ci.subtotal AS item_subtotal,
                ci.descricao AS item_descricao,
                cp.id AS pagamento_id,
                cp.tipo_pagamento_id,
                cp.valor_total AS pagamento_valor_total,
                cp.valor_pago AS pagamento_valor_pago,
                cp.troco AS pagamento_troco,
                p.nome AS produto_nome,
                p.codigo_barras,
                p.ncm,
                p.cest,
                p.unidade,
                p.cfop_estadual,
                p.perc_icms,
                p.perc_pis,
                p.perc_cofins,
                p.perc_ipi,
                p.cst_csosn,
                p.cst_pis,
                p.cst_cofins,
                p.cst_ipi,
                p.valor_unitario AS produto_valor_unitario,
                p.cfop_estadual
            FROM cupom c
            INNER JOIN cupom_itens ci ON c.id = ci.cupom_id
            INNER JOIN produtos p ON ci.produto_id = p.id
            INNER JOIN cupom_pagamento cp ON c.id = cp.cupom_id
            WHERE c.id = $cupom_id";
            cmd.Parameters.AddWithValue("$cupom_id", cupomId);
            // CloseConnection ties the connection's lifetime to the reader, since this method
            // keeps no reference to close it later.
            return cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Rebuilds one receipt with its items and payments. It returns null when the join yields
        /// no rows, which happens when the id is unknown or the receipt lacks items or payments.
        /// </summary>
        public Cupom? BuscarCupomCompleto(int cupomId)
        {
            Cupom? cupom = null;
            // The join repeats each item once per payment and each payment once per item. With 2
            // items and 3 payments there are 6 rows, so these dictionaries keep only the first
            // occurrence of each id.
            var itensDict = new Dictionary<int, CupomItem>();
            var pagamentosDict = new Dictionary<int, CupomPagamento>();

            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Same join as RecuperarCupom, so the same rows-per-item-times-payment shape
                // applies here.
                cmd.CommandText = @"
            SELECT 
                c.id AS cupom_id,
                c.numero_cupom,
                c.data_venda,
                c.subtotal AS cupom_subtotal,
                c.total AS cupom_total,
                c.status,
                ci.id AS item_id,
                ci.produto_id,
                ci.quantidade,
                ci.valor_unitario AS item_valor_unitario,
                ci.subtotal AS item_subtotal,
                ci.descricao AS item_descricao,
                cp.id AS pagamento_id,
                cp.tipo_pagamento_id,
                cp.valor_total AS pagamento_valor_total,
                cp.valor_pago AS pagamento_valor_pago,
                cp.troco AS pagamento_troco,
                p.nome AS produto_nome,
                p.codigo_barras,
                p.ncm,
                p.cest,
                p.unidade,
                p.cfop_estadual,
                p.perc_icms,
                p.perc_pis,
                p.perc_cofins,
                p.perc_ipi,
                p.cst_csosn,
                p.cst_pis,
                p.cst_cofins,
                p.cst_ipi,
                p.valor_unitario AS produto_valor_unitario
            FROM cupom c
            INNER JOIN cupom_itens ci ON c.id = ci.cupom_id
            INNER JOIN produtos p ON ci.produto_id = p.id
            INNER JOIN cupom_pagamento cp ON c.id = cp.cupom_id
            WHERE c.id = $cupom_id";
                cmd.Parameters.AddWithValue("$cupom_id", cupomId);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The receipt's own columns are identical on every row, so the header is
                        // read only from the first row.
                        if (cupom == null)
                        {
                            // DateTime.Parse throws on a NULL or unparsable data_venda. GetString
                            // and GetDecimal also throw if status or either total is NULL, which
                            // aborts the whole lookup.
                            cupom = new Cupom
                            {
                                Id = reader.GetInt32(reader.GetOrdinal("cupom_id")),
                                NumeroCupom = reader.IsDBNull(reader.GetOrdinal("numero_cupom")) ? null : reader.GetString(reader.GetOrdinal("numero_cupom")),
                                DataVenda = DateTime.Parse(reader.GetString(reader.GetOrdinal("data_venda"))),
                                Subtotal = reader.GetDecimal(reader.GetOrdinal("cupom_subtotal")),
                                Total = reader.GetDecimal(reader.GetOrdinal("cupom_total")),
                                Status = reader.GetString(reader.GetOrdinal("status")),
                                Itens = new List<CupomItem>(),
                                Pagamentos = new List<CupomPagamento>()
                            };
                        }

                        // The item id is the deduplication key. An item already seen on an earlier
                        // row is skipped without re-reading its columns.
                        var itemId = reader.GetInt32(reader.GetOrdinal("item_id"));
                        if (!itensDict.ContainsKey(itemId))
                        {
                            var item = new CupomItem
                            {
                                Id = itemId,
                                CupomId = cupom.Id,
                                ProdutoId = reader.GetInt32(reader.GetOrdinal("produto_id")),
                                Nome = LerNomeItemCupom(reader),
                                Quantidade = reader.GetDecimal(reader.GetOrdinal("quantidade")),
                                ValorUnitario = reader.GetDecimal(reader.GetOrdinal("item_valor_unitario")),
                                Subtotal = reader.GetDecimal(reader.GetOrdinal("item_subtotal")),
                                Unidade = reader.IsDBNull(reader.GetOrdinal("unidade")) ? null : reader.GetString(reader.GetOrdinal("unidade"))
                            };
                            // Any failure while reading item_descricao is swallowed, which leaves
                            // Descricao at its default while the item is still added.
                            try
                            {
                                var oDesc = reader.GetOrdinal("item_descricao");
                                if (!reader.IsDBNull(oDesc))
                                    item.Descricao = reader.GetString(oDesc);
                            }
                            catch
                            {
                            }

                            itensDict[itemId] = item;
                            // Items keep the order in which they first appear in the result rows.
                            cupom.Itens.Add(item);
                        }

                        // Payments are deduplicated the same way as items, keyed by pagamento_id.
                        var pagamentoId = reader.GetInt32(reader.GetOrdinal("pagamento_id"));
                        if (!pagamentosDict.ContainsKey(pagamentoId))
                        {
                            var pagamento = new CupomPagamento
                            {
                                Id = pagamentoId,
                                CupomId = cupom.Id,
                                TipoPagamentoId = reader.GetString(reader.GetOrdinal("tipo_pagamento_id")),
                                ValorTotal = reader.GetDecimal(reader.GetOrdinal("pagamento_valor_total")),
                                ValorPago = reader.GetDecimal(reader.GetOrdinal("pagamento_valor_pago")),
                                Troco = reader.GetDecimal(reader.GetOrdinal("pagamento_troco"))
                            };
                            pagamentosDict[pagamentoId] = pagamento;
                            cupom.Pagamentos.Add(pagamento);
                        }
                    }
                }
            }

            // Still null if the loop never ran.
            return cupom;
        }

        /// <summary>Localiza o cupom pelo numero_cupom; prefere o id mais recente se houver repetição.</summary>
        public int? BuscarCupomIdPorNumero(string numeroCupom)
        {
            // Blank or whitespace input returns null without touching the database.
            if (string.IsNullOrWhiteSpace(numeroCupom))
                return null;
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // When several receipts share a number, the highest id wins.
            cmd.CommandText = "SELECT id FROM cupom WHERE numero_cupom = $n ORDER BY id DESC LIMIT 1";
            // The number is trimmed before comparison, so " 123 " matches a stored "123", but a
            // stored value with spaces would not match.
            cmd.Parameters.AddWithValue("$n", numeroCupom.Trim());
            var scal = cmd.ExecuteScalar();
            // No matching row makes ExecuteScalar return null, which maps to null here.
            return scal is null or DBNull ? null : Convert.ToInt32(scal);
        }

        /// <summary>Atualiza quantidades, valores de linha e totais do cupom.</summary>
        public void AtualizarCupomItens(int cupomId, List<CupomItem> itens)
        {
            // A null or empty list leaves the receipt and its items untouched.
            if (itens == null || itens.Count == 0)
                return;

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            // The item updates and the total recalculation commit together, so a failure midway
            // leaves no partial change.
            using var tx = conn.BeginTransaction();
            try
            {
                // If the receipt row does not exist, both values stay 0 and the adjustment below
                // becomes 0.
                decimal subtotalAntigo = 0;
                decimal totalAntigo = 0;
                using (var cmdSum = conn.CreateCommand())
                {
                    cmdSum.CommandText = "SELECT subtotal, total FROM cupom WHERE id = $id LIMIT 1";
                    cmdSum.Parameters.AddWithValue("$id", cupomId);
                    using (var r = cmdSum.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            subtotalAntigo = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                            totalAntigo = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                        }
                    }
                }

                // Whatever separated the old total from the old subtotal is preserved and
                // reapplied to the new subtotal. For example, subtotal 100 with total 95 gives -5,
                // and new items summing to 120 then give a total of 115.
                var totalAdicional = Math.Round(totalAntigo - subtotalAntigo, 2);

                decimal somaItens = 0;
                foreach (var item in itens)
                {
                    var cmd = conn.CreateCommand();
                    // The cupom_id filter keeps an item id belonging to another receipt from being
                    // changed. An id that matches nothing updates no row, but its Subtotal is
                    // still added to the sum below.
                    cmd.CommandText = "UPDATE cupom_itens SET quantidade = $qtd, valor_unitario = $vunit, subtotal = $sub WHERE id = $id AND cupom_id = $cupom_id";
                    cmd.Parameters.AddWithValue("$qtd", item.Quantidade);
                    cmd.Parameters.AddWithValue("$vunit", item.ValorUnitario);
                    cmd.Parameters.AddWithValue("$sub", item.Subtotal);
                    cmd.Parameters.AddWithValue("$id", item.Id);
                    cmd.Parameters.AddWithValue("$cupom_id", cupomId);
                    cmd.ExecuteNonQuery();
                    // The caller's Subtotal is used as given, with no check against Quantidade
                    // times ValorUnitario.
                    somaItens += item.Subtotal;
                }

                var novoSubtotal = Math.Round(somaItens, 2);
                // Both values are rounded to two decimals before they are stored.
                var novoTotal = Math.Round(novoSubtotal + totalAdicional, 2);
                var cmdUp = conn.CreateCommand();
                cmdUp.CommandText = "UPDATE cupom SET subtotal = $subtotal, total = $total, updated_at = $updated WHERE id = $id";
                cmdUp.Parameters.AddWithValue("$subtotal", novoSubtotal);
                cmdUp.Parameters.AddWithValue("$total", novoTotal);
                // Stored as local time in text form, matching the string format the readers in
                // this class parse.
                cmdUp.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmdUp.Parameters.AddWithValue("$id", cupomId);
                cmdUp.ExecuteNonQuery();

                tx.Commit();
            }
            catch
            {
                // Undoes every update made in this call and then rethrows, so callers still see
                // the original exception.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>Atualiza pagamentos e total do cupom.</summary>
        public void AtualizarCupomPagamentos(int cupomId, List<CupomPagamento> pagamentos)
        {
            // A null or empty list changes nothing, including the receipt total.
            if (pagamentos == null || pagamentos.Count == 0)
                return;

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                decimal totalCupom = 0;
                foreach (var pagamento in pagamentos)
                {
                    // Negative paid or change amounts are clamped to 0 before use and are stored
                    // clamped.
                    var vp = pagamento.ValorPago < 0 ? 0m : pagamento.ValorPago;
                    var tr = pagamento.Troco < 0 ? 0m : pagamento.Troco;
                    // The amount actually charged is paid minus change, floored at 0. For example,
                    // paid 50 with change 12.30 gives 37.70, while paid 10 with change 15 gives
                    // -5, which becomes 0.
                    var valorLancado = Math.Round(vp - tr, 2);
                    if (valorLancado < 0)
                        valorLancado = 0;
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = @"UPDATE cupom_pagamento
                                                SET valor_total = $valor_total,
                                                    valor_pago = $valor_pago,
                                                    troco = $troco
                                                WHERE id = $id AND cupom_id = $cupom_id";
                    cmd.Parameters.AddWithValue("$valor_total", valorLancado);
                    cmd.Parameters.AddWithValue("$valor_pago", vp);
                    cmd.Parameters.AddWithValue("$troco", tr);
                    cmd.Parameters.AddWithValue("$id", pagamento.Id);
                    cmd.Parameters.AddWithValue("$cupom_id", cupomId);
                    cmd.ExecuteNonQuery();
                    // The receipt total becomes the sum of charged amounts over the payments
                    // passed in, and subtotal is not touched. Payments omitted from the list do
                    // not count toward the new total.
                    totalCupom += valorLancado;
                }

                var cmdUp = conn.CreateCommand();
                cmdUp.CommandText = @"UPDATE cupom
                                                 SET total = $total,
                                                     updated_at = $updated
                                                 WHERE id = $id";
                // This replaces the stored total outright. A later AtualizarCupomItens call
                // derives its adjustment from this total minus the subtotal.
                cmdUp.Parameters.AddWithValue("$total", totalCupom);
                cmdUp.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmdUp.Parameters.AddWithValue("$id", cupomId);
                cmdUp.ExecuteNonQuery();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Reads the single control row with id 1. When that row is missing it returns a
        /// default-constructed ControleNfce rather than null.
        /// </summary>
        public ControleNfce? GetControleNfce()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            SELECT id, numero_serie, numero_ultima_producao, numero_ultima_homologacao, updated_at
            FROM controle_nfce
            WHERE id = 1";
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // The columns are read by position in SELECT order. A NULL in any of them makes
                // GetInt32 or GetString throw, and an unparsable updated_at makes DateTime.Parse
                // throw.
                return new ControleNfce
                {
                    Id = reader.GetInt32(0),
                    NumeroSerie = reader.GetInt32(1),
                    NumeroUltimaProducao = reader.GetInt32(2),
                    NumeroUltimaHomologacao = reader.GetInt32(3),
                    UpdatedAt = DateTime.Parse(reader.GetString(4))
                };
            }
            return new ControleNfce();
        }
    }
}
