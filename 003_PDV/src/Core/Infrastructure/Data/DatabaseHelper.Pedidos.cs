/*
 * Reads and edits delivery orders and their items in the local SQLite store, mapping rows into the
 * delivery DTOs. Public lookups pass the incoming id through ResolverPedidoDeliveryIdLocal before
 * querying. Every edit to items or to the discount recomputes valor_total and desconto from the
 * item sub_totals plus the delivery fee. Item edits, state changes and payment changes also flag
 * the order as unsynced, either directly or through MarcarPedidoDeliveryNaoSincronizado. Payment
 * status is not set by callers; it is derived from state, payment type, change amount and total
 * through PedidoDeliveryResumoDto.ResolverStatusPagamento or PendenteNoEstado.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns null when no row matches or when the row's origem is not pdv, web or ifood.
        /// Money columns are read as doubles and cast to decimal. The column ordinals used below
        /// must match the SELECT list exactly.
        /// </summary>
        public PedidoDeliveryResumoDto? BuscarPedidoDeliveryResumoLocal(int pedidoId)
        {
            pedidoId = ResolverPedidoDeliveryIdLocal(pedidoId);
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                SELECT p.id, p.numero_local, p.numero_sequencial, p.estado, p.valor_total, p.valor_entrega,
                       p.desconto, COALESCE(p.desconto_percentual, 0), p.pedido_lido, p.tipo_pagamento, p.status_pagamento, p.observacao,
                       p.cliente_id, p.cliente_nome, p.cliente_fone, p.endereco_resumo, p.endereco_referencia,
                       p.created_at, p.hora, p.sincronizado, p.troco_para, p.motoboy_id,
                       (SELECT COUNT(*) FROM pedido_delivery_itens i WHERE i.pedido_id = p.id) AS qtd_itens,
                       p.data_agendamento, p.inicio_agendamento, p.fim_agendamento
                FROM pedidos_delivery p
                WHERE p.id=$id AND p.origem IN ('pdv', 'web', 'ifood');";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            using var r = cmd.ExecuteReader();
            // Only the first row is used, since id is matched exactly.
            if (!r.Read()) return null;
            var dataAg = r.IsDBNull(23) ? "" : r.GetString(23);
            var inicioAg = r.IsDBNull(24) ? "" : r.GetString(24);
            var fimAg = r.IsDBNull(25) ? "" : r.GetString(25);
            // Agendamento is true when either the schedule start or the schedule date is
            // non-blank; a value only in fim_agendamento does not mark the order as scheduled.
            var dto = new PedidoDeliveryResumoDto
            {
                Id = r.GetInt32(0),
                NumeroSequencial = r.IsDBNull(2) ? null : r.GetInt32(2),
                Estado = r.GetString(3),
                ValorTotal = (decimal)r.GetDouble(4),
                ValorEntrega = (decimal)r.GetDouble(5),
                Desconto = (decimal)r.GetDouble(6),
                DescontoPercentual = (decimal)r.GetDouble(7),
                PedidoLido = r.GetInt32(8),
                TipoPagamento = r.IsDBNull(9) ? "" : r.GetString(9),
                StatusPagamento = r.IsDBNull(10) ? "" : r.GetString(10),
                Observacao = r.IsDBNull(11) ? "" : r.GetString(11),
                ClienteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                ClienteNome = r.IsDBNull(13) ? "" : r.GetString(13),
                ClienteTelefone = r.IsDBNull(14) ? "" : r.GetString(14),
                EnderecoResumo = r.IsDBNull(15) ? "" : r.GetString(15),
                EnderecoReferencia = r.IsDBNull(16) ? "" : r.GetString(16),
                CreatedAt = r.IsDBNull(17) ? "" : r.GetString(17),
                Hora = r.IsDBNull(18) ? "" : r.GetString(18),
                TrocoPara = r.IsDBNull(20) ? null : (decimal)r.GetDouble(20),
                MotoboyId = r.IsDBNull(21) ? null : r.GetInt32(21),
                QtdItens = r.GetInt32(22),
                DataAgendamento = dataAg,
                InicioAgendamento = inicioAg,
                FimAgendamento = fimAg,
                Agendamento = !string.IsNullOrWhiteSpace(inicioAg) || !string.IsNullOrWhiteSpace(dataAg),
                PagamentoPendente = PedidoDeliveryResumoDto.PendenteNoEstado(
                    r.GetString(3),
                    r.IsDBNull(9) ? null : r.GetString(9),
                    r.IsDBNull(20) ? null : (decimal)r.GetDouble(20),
                    (decimal)r.GetDouble(4))
            };
            // Falls back to numero_local when the sequential number is missing or not positive,
            // e.g. numero_sequencial NULL and numero_local 42 gives 42.
            if (dto.NumeroSequencial == null || dto.NumeroSequencial <= 0)
                dto.NumeroSequencial = r.GetInt32(1);
            return dto;
        }

        /// <summary>
        /// COUNT(*) always yields one row, so the result is 0 for an order with no items.
        /// </summary>
        private int ContarItensPedidoDelivery(int pedidoId)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pedido_delivery_itens WHERE pedido_id=$id;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Builds the full detail by combining the summary with its item list. QtdItens is replaced
        /// by the loaded list's count, overriding the subquery count. The motoboy list is always
        /// empty here, and payment types come from the fixed offline table.
        /// </summary>
        public PedidoDeliveryDetalheResponse? BuscarPedidoDeliveryDetalheLocal(int pedidoId)
        {
            pedidoId = ResolverPedidoDeliveryIdLocal(pedidoId);
            var resumo = BuscarPedidoDeliveryResumoLocal(pedidoId);
            if (resumo == null) return null;
            resumo.Itens = ListarItensPedidoDeliveryLocal(pedidoId);
            resumo.QtdItens = resumo.Itens.Count;
            return new PedidoDeliveryDetalheResponse
            {
                Pedido = resumo,
                TiposPagamento = ObterTiposPagamentoDeliveryOffline(),
                Motoboys = new List<MotoboyDeliveryDto>()
            };
        }

        /// <summary>
        /// Returns a new dictionary on each call, so a caller can modify it without affecting later
        /// calls.
        /// </summary>
        public static Dictionary<string, string> ObterTiposPagamentoDeliveryOffline()
        {
            return new Dictionary<string, string>
            {
                ["01"] = "Dinheiro",
                ["02"] = "Cheque",
                ["03"] = "Cartão de Crédito",
                ["04"] = "Cartão de Débito",
                ["17"] = "PIX"
            };
        }

        /// <summary>
        /// Returns items ordered by id, and an empty list when the order has none.
        /// </summary>
        public List<PedidoDeliveryItemDto> ListarItensPedidoDeliveryLocal(int pedidoId)
        {
            pedidoId = ResolverPedidoDeliveryIdLocal(pedidoId);
            var list = new List<PedidoDeliveryItemDto>();
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, produto_id, variacao_id, produto_nome, quantidade, valor_unitario,
                       sub_total, observacao, estado, adicionais_json
                FROM pedido_delivery_itens WHERE pedido_id=$id ORDER BY id;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // adicionais_json is expected to be a JSON array of strings. NULL, blank,
                // malformed JSON or a literal JSON null all leave an empty list, because the
                // exception is swallowed and a null result is replaced.
                var adicionais = new List<string>();
                var adJson = r.IsDBNull(9) ? null : r.GetString(9);
                if (!string.IsNullOrWhiteSpace(adJson))
                {
                    try { adicionais = JsonConvert.DeserializeObject<List<string>>(adJson!) ?? new List<string>(); }
                    catch { }
                }
                // A NULL item estado is reported as "novo".
                list.Add(new PedidoDeliveryItemDto
                {
                    Id = r.GetInt32(0),
                    ProdutoId = r.IsDBNull(1) ? null : r.GetInt32(1),
                    VariacaoId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    Nome = r.IsDBNull(3) ? "" : r.GetString(3),
                    Quantidade = (decimal)r.GetDouble(4),
                    ValorUnitario = (decimal)r.GetDouble(5),
                    SubTotal = (decimal)r.GetDouble(6),
                    Observacao = r.IsDBNull(7) ? "" : r.GetString(7),
                    Estado = r.IsDBNull(8) ? "novo" : r.GetString(8),
                    Adicionais = adicionais
                });
            }
            return list;
        }

        /// <summary>
        /// The item id is supplied by the caller and returned unchanged; nothing here generates it.
        /// A null add-on list is stored as NULL, while an empty one is serialized as "[]". A null
        /// or empty flavour list is stored as NULL. A null observation becomes an empty string.
        /// </summary>
        public int AdicionarItemPedidoDeliveryLocal(int pedidoId, int itemId, int produtoId, int? variacaoId, string produtoNome, decimal qtd, decimal valorUnitario, decimal subTotal, string obs, List<string>? adicionaisNomes, int? tamanhoId = null, List<int>? saboresIds = null)
        {
            using var cn = Conn();
            Exec(cn, @"
                INSERT INTO pedido_delivery_itens (
                    id, pedido_id, produto_id, variacao_id, produto_nome, quantidade,
                    valor_unitario, sub_total, observacao, adicionais_json, tamanho_id, sabores_json
                ) VALUES ($id, $pid, $pr, $var, $nome, $qtd, $vu, $st, $obs, $ads, $tam, $sabs);",
                ("$id", itemId), ("$pid", pedidoId), ("$pr", produtoId),
                ("$var", (object?)variacaoId ?? DBNull.Value),
                ("$nome", produtoNome), ("$qtd", qtd), ("$vu", valorUnitario), ("$st", subTotal), ("$obs", obs ?? ""),
                ("$ads", (object?)(adicionaisNomes == null ? DBNull.Value : JsonConvert.SerializeObject(adicionaisNomes))),
                ("$tam", (object?)tamanhoId ?? DBNull.Value),
                ("$sabs", (object?)(saboresIds == null || saboresIds.Count == 0 ? DBNull.Value : JsonConvert.SerializeObject(saboresIds))));
            // Totals are recomputed only after the insert, so the new sub_total is included in the
            // sum. Marking the order unsynced comes next because the recalculation does not touch
            // sincronizado.
            RecalcularTotaisPedidoLocal(pedidoId);
            MarcarPedidoDeliveryNaoSincronizado(pedidoId);
            return itemId;
        }

        /// <summary>
        /// The delete matches both ids, so an item id that belongs to another order removes
        /// nothing. Totals are still recalculated and the order is still flagged unsynced.
        /// </summary>
        public void RemoverItemPedidoDeliveryLocal(int pedidoId, int itemId)
        {
            using var cn = Conn();
            Exec(cn, "DELETE FROM pedido_delivery_itens WHERE id=$id AND pedido_id=$pid;",
                ("$id", itemId), ("$pid", pedidoId));
            RecalcularTotaisPedidoLocal(pedidoId);
            MarcarPedidoDeliveryNaoSincronizado(pedidoId);
        }

        /// <summary>
        /// Counts rows matching both the item id and the order id, so the check fails for an item
        /// that exists under a different order.
        /// </summary>
        public bool ItemPedidoDeliveryExiste(int pedidoId, int itemId)
        {
            using var cn = Conn();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pedido_delivery_itens WHERE id=$id AND pedido_id=$pid;";
            cmd.Parameters.AddWithValue("$id", itemId);
            cmd.Parameters.AddWithValue("$pid", pedidoId);
            var n = Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
            return n > 0;
        }

        /// <summary>
        /// A null tipoPagamento leaves the stored payment type unchanged; a non-null value, even an
        /// empty string, overwrites it. The update always resets sincronizado to 0.
        /// </summary>
        public void AtualizarEstadoPedidoDeliveryLocal(int pedidoId, string estado, string? tipoPagamento = null)
        {
            using var cn = Conn();
            if (tipoPagamento != null)
                Exec(cn, "UPDATE pedidos_delivery SET estado=$e, tipo_pagamento=$tp, sincronizado=0 WHERE id=$id;",
                    ("$e", estado), ("$tp", tipoPagamento), ("$id", pedidoId));
            else
                Exec(cn, "UPDATE pedidos_delivery SET estado=$e, sincronizado=0 WHERE id=$id;",
                    ("$e", estado), ("$id", pedidoId));
            // Runs after the update on the same connection, so the payment status is derived from
            // the new estado and payment type.
            SincronizarStatusPagamentoComEstado(cn, pedidoId);
        }

        /// <summary>
        /// Reads the order's current state, payment type, change amount and total, then stores the
        /// status that ResolverStatusPagamento derives from them. It does nothing when the order
        /// row does not exist.
        /// </summary>
        private static void SincronizarStatusPagamentoComEstado(SqliteConnection cn, int pedidoId)
        {
            using var cmd = cn.CreateCommand();
            // Because of COALESCE, a missing payment type arrives as an empty string, not null,
            // and a missing total arrives as 0.
            cmd.CommandText = @"
                SELECT COALESCE(estado,''), COALESCE(tipo_pagamento,''), troco_para, COALESCE(valor_total,0)
                FROM pedidos_delivery WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", pedidoId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return;
            var estado = r.GetString(0);
            var tipoPagamento = r.IsDBNull(1) ? null : r.GetString(1);
            decimal? trocoPara = r.IsDBNull(2) ? null : (decimal)r.GetDouble(2);
            var valorTotal = (decimal)r.GetDouble(3);
            var status = PedidoDeliveryResumoDto.ResolverStatusPagamento(estado, tipoPagamento, trocoPara, valorTotal);
            Exec(cn, "UPDATE pedidos_delivery SET status_pagamento=$st WHERE id=$id;",
                ("$st", status), ("$id", pedidoId));
        }

        /// <summary>
        /// Derives status_pagamento from the stored state and total together with the new payment
        /// values, then writes all of them and flags the order unsynced. If the order is not found,
        /// estado "" and total 0 are used, and the update matches no row.
        /// </summary>
        public void AtualizarPagamentoPedidoDeliveryLocal(int pedidoId, string tipoPagamento, decimal? trocoPara = null, int? motoboyId = null)
        {
            using var cn = Conn();
            decimal valorTotal = 0m;
            string estado = "";
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(valor_total, 0), COALESCE(estado, '') FROM pedidos_delivery WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", pedidoId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    valorTotal = (decimal)r.GetDouble(0);
                    estado = r.GetString(1);
                }
            }
            // The status is computed from the raw trocoPara, while the stored change amount below
            // keeps only positive values.
            var statusPagamento = PedidoDeliveryResumoDto.ResolverStatusPagamento(estado, tipoPagamento, trocoPara, valorTotal);
            // A blank payment type is stored as NULL, and any other value is trimmed. The motoboy
            // is overwritten even when motoboyId is null, which clears it.
            Exec(cn, @"
                UPDATE pedidos_delivery
                SET tipo_pagamento=$tp, troco_para=$troco, motoboy_id=$mb,
                    status_pagamento=$st, sincronizado=0
                WHERE id=$id;",
                ("$tp", string.IsNullOrWhiteSpace(tipoPagamento) ? DBNull.Value : tipoPagamento.Trim()),
                ("$troco", trocoPara.HasValue && trocoPara.Value > 0 ? (object)trocoPara.Value : DBNull.Value),
                ("$mb", (object?)motoboyId ?? DBNull.Value),
                ("$st", statusPagamento),
                ("$id", pedidoId));
        }

        /// <summary>
        /// Recomputes valor_total from the current items, the delivery fee and the stored
        /// discounts, and writes back the total and desconto. It leaves sincronizado unchanged. If
        /// the order row is missing, fee and discounts stay 0 and the final update matches nothing.
        /// </summary>
        public void RecalcularTotaisPedidoLocal(int pedidoId)
        {
            using var cn = Conn();
            decimal totalItens = 0;
            decimal entrega = 0;
            decimal descFixo = 0;
            decimal descPct = 0;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(SUM(sub_total), 0) FROM pedido_delivery_itens WHERE pedido_id=$id;";
                cmd.Parameters.AddWithValue("$id", pedidoId);
                // The SUM is coalesced to 0, so an order with no items contributes 0 to the
                // subtotal.
                totalItens = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
            }

            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(valor_entrega,0), COALESCE(desconto,0), COALESCE(desconto_percentual,0) FROM pedidos_delivery WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", pedidoId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    entrega = (decimal)r.GetDouble(0);
                    descFixo = (decimal)r.GetDouble(1);
                    descPct = (decimal)r.GetDouble(2);
                }
            }

            var subtotal = totalItens + entrega;
            // A percentage discount overrides the fixed one whenever it is above zero. It is
            // rounded to cents, e.g. subtotal 87.50 at 10% gives 8.75. A percentage result is
            // written back to desconto, while a fixed value is kept as stored.
            var desconto = descPct > 0
                ? Math.Round(subtotal * descPct / 100m, 2)
                : descFixo;
            // Caps the discount at the subtotal so the total cannot go negative. For example,
            // subtotal 20.00 with a fixed discount of 25.00 gives a total of 0, and the stored
            // fixed discount stays 25.00.
            if (desconto > subtotal)
                desconto = subtotal;
            // The extra Max against 0 also covers a negative fixed discount, which would otherwise
            // raise the total above the subtotal.
            var total = Math.Max(0, subtotal - desconto);
            Exec(cn,
                "UPDATE pedidos_delivery SET valor_total=$t, desconto=$desc WHERE id=$id;",
                ("$t", total), ("$desc", descPct > 0 ? desconto : descFixo), ("$id", pedidoId));
        }

        /// <summary>
        /// Stores a new discount and recomputes the total inside one transaction, optionally
        /// queueing an ATUALIZAR_DESCONTO entry in delivery_fila_sync. It returns the discount
        /// actually applied and the resulting total.
        /// </summary>
        public (decimal desconto, decimal total) AtualizarDescontoPedidoDeliveryLocal(int pedidoId, decimal descontoFixo, decimal descontoPercentual, string? filaPayloadJson = null)
        {
            using var cn = Conn();
            using var tr = cn.BeginTransaction();

            // A positive percentage clears the fixed discount, and a negative fixed value is
            // clamped to 0. A percentage of zero or less is stored as NULL, so the fixed value
            // applies.
            var descFixo = descontoPercentual > 0 ? 0m : Math.Max(0m, descontoFixo);
            var descPctDb = descontoPercentual > 0 ? (object)descontoPercentual : DBNull.Value;

            // The discount columns are written first. The desconto value set here is overwritten
            // below with the computed amount when a percentage is in use.
            Exec(cn, @"
                UPDATE pedidos_delivery
                SET desconto=$desc, desconto_percentual=$descPct, sincronizado=0
                WHERE id=$id;",
                ("$desc", descFixo),
                ("$descPct", descPctDb),
                ("$id", pedidoId));

            decimal totalItens;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(SUM(sub_total), 0) FROM pedido_delivery_itens WHERE pedido_id=$id;";
                cmd.Parameters.AddWithValue("$id", pedidoId);
                totalItens = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
            }

            decimal entrega;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(valor_entrega,0) FROM pedidos_delivery WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", pedidoId);
                entrega = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
            }

            var subtotal = totalItens + entrega;
            // Same rule as RecalcularTotaisPedidoLocal, e.g. items 90.00 plus fee 10.00 at 5%
            // gives a discount of 5.00 and a total of 95.00.
            var desconto = descontoPercentual > 0
                ? Math.Round(subtotal * descontoPercentual / 100m, 2)
                : descFixo;
            if (desconto > subtotal)
                desconto = subtotal;
            var total = Math.Max(0, subtotal - desconto);

            // In percentage mode the computed and capped amount is stored in desconto. In fixed
            // mode the clamped fixed value is stored even when it exceeds the subtotal, so the
            // returned desconto can be lower than the stored one.
            Exec(cn, "UPDATE pedidos_delivery SET valor_total=$t, desconto=$desc WHERE id=$id;",
                ("$t", total), ("$desc", descontoPercentual > 0 ? desconto : descFixo), ("$id", pedidoId));

            // The queue entry is written only for a non-blank payload, and ref_temp_id is always
            // NULL.
            if (!string.IsNullOrWhiteSpace(filaPayloadJson))
            {
                Exec(cn, @"
                    INSERT INTO delivery_fila_sync (pedido_id, tipo, ref_temp_id, payload)
                    VALUES ($pid, $tipo, NULL, $pay);",
                    ("$pid", pedidoId),
                    ("$tipo", "ATUALIZAR_DESCONTO"),
                    ("$pay", filaPayloadJson));
            }

            // The returned pair reflects the values computed here, which the final update also
            // wrote.
            tr.Commit();
            return (desconto, total);
        }
    }
}
