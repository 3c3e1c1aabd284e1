/*
 * Creates and migrates the local SQLite tables for delivery orders, their items, a neighbourhood
 * fee cache and a sync queue, then inserts and lists orders. Orders opened offline get negative
 * temporary ids counting down from -1, and ResolverPedidoDeliveryIdLocal maps such an id to its
 * local row through id_temporario. InserirPedidoDeliveryLocal takes the id and local number from
 * its caller, for example from ProximoTempPedidoDeliveryId and ProximoNumeroLocalPedidoDelivery,
 * and prices the delivery fee from the neighbourhood cache before storing.
 * ListarPedidosDeliveryLocal builds its SQL from optional filters and maps each row to a summary
 * DTO. CriarTabelasDelivery has to run before the others, since they all read these tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using PDV.Core.Application.DTOs.Delivery;

namespace PDV.Core.Infrastructure.Data;

public partial class DatabaseHelper
{
    /// <summary>
    /// Safe to run on every startup: every CREATE uses IF NOT EXISTS and every ALTER is guarded by
    /// ColunaExiste. A new database gets the later columns through the same ALTERs, because the
    /// CREATE statements leave them out.
    /// </summary>
    public void CriarTabelasDelivery()
    {
        using var cn = Conn();

        // id is INTEGER PRIMARY KEY without AUTOINCREMENT and is always supplied by the insert, so
        // negative temporary ids and definitive ids share this column.
        Exec(cn, @"
                CREATE TABLE IF NOT EXISTS pedidos_delivery (
                    id                  INTEGER PRIMARY KEY,
                    numero_local        INTEGER NOT NULL DEFAULT 0,
                    numero_sequencial   INTEGER,
                    estado              TEXT    NOT NULL DEFAULT 'novo',
                    valor_total         REAL    DEFAULT 0,
                    valor_entrega       REAL    DEFAULT 0,
                    desconto            REAL    DEFAULT 0,
                    pedido_lido         INTEGER DEFAULT 1,
                    tipo_pagamento      TEXT,
                    status_pagamento    TEXT,
                    observacao          TEXT,
                    cliente_id          INTEGER,
                    cliente_nome        TEXT,
                    cliente_fone        TEXT,
                    endereco_resumo     TEXT,
                    retirada            INTEGER DEFAULT 0,
                    bairro_id           INTEGER,
                    endereco_id         INTEGER,
                    endereco_rua        TEXT,
                    endereco_numero     TEXT,
                    endereco_referencia TEXT,
                    endereco_tipo       TEXT    DEFAULT 'casa',
                    origem              TEXT    DEFAULT 'pdv',
                    sincronizado        INTEGER DEFAULT 0,
                    created_at          TEXT,
                    hora                TEXT
                );");

        Exec(cn, @"
                CREATE TABLE IF NOT EXISTS pedido_delivery_itens (
                    id              INTEGER PRIMARY KEY,
                    pedido_id       INTEGER NOT NULL,
                    produto_id      INTEGER,
                    variacao_id     INTEGER,
                    produto_nome    TEXT,
                    quantidade      REAL    DEFAULT 1,
                    valor_unitario  REAL    DEFAULT 0,
                    sub_total       REAL    DEFAULT 0,
                    observacao      TEXT,
                    estado          TEXT    DEFAULT 'novo',
                    adicionais_json TEXT
                );");
        // SQLite fails ADD COLUMN on a name that already exists, so each added column is checked
        // first.
        if (!ColunaExiste(cn, "pedido_delivery_itens", "tamanho_id"))
            Exec(cn, "ALTER TABLE pedido_delivery_itens ADD COLUMN tamanho_id INTEGER;");
        if (!ColunaExiste(cn, "pedido_delivery_itens", "sabores_json"))
            Exec(cn, "ALTER TABLE pedido_delivery_itens ADD COLUMN sabores_json TEXT;");

        Exec(cn, @"
                CREATE TABLE IF NOT EXISTS delivery_bairros_cache (
                    id            INTEGER PRIMARY KEY,
                    nome          TEXT,
                    valor_entrega REAL DEFAULT 0,
                    info          TEXT,
                    updated_at    TEXT
                );");

        // AUTOINCREMENT keeps SQLite from reusing the id of a deleted queue row, so ids here only
        // grow.
        Exec(cn, @"
                CREATE TABLE IF NOT EXISTS delivery_fila_sync (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    pedido_id   INTEGER NOT NULL,
                    tipo        TEXT    NOT NULL,
                    ref_temp_id INTEGER,
                    payload     TEXT    NOT NULL,
                    criado_em   TEXT    DEFAULT (datetime('now')),
                    tentativas  INTEGER DEFAULT 0,
                    ultimo_erro TEXT
                );");
        // Both indexes serve lookups by pedido_id, including the per-order item count joined in
        // the listing.
        Exec(cn, "CREATE INDEX IF NOT EXISTS idx_delivery_fila_pedido ON delivery_fila_sync(pedido_id);");
        Exec(cn, "CREATE INDEX IF NOT EXISTS idx_delivery_itens_pedido ON pedido_delivery_itens(pedido_id);");

        // Migração: troco_para
        if (!ColunaExiste(cn, "pedidos_delivery", "troco_para"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN troco_para REAL;");

        // Migração: motoboy designado ao pedido
        if (!ColunaExiste(cn, "pedidos_delivery", "motoboy_id"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN motoboy_id INTEGER;");

        // Migração: desconto em percentual
        if (!ColunaExiste(cn, "pedidos_delivery", "desconto_percentual"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN desconto_percentual REAL DEFAULT 0;");

        // Migração: guarda id_temporario para pedidos convertidos
        if (!ColunaExiste(cn, "pedidos_delivery", "id_temporario"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN id_temporario INTEGER;");

        // Scheduling values are stored as text. The listing treats an order as scheduled when
        // inicio_agendamento or data_agendamento is non-blank; fim_agendamento plays no part in
        // that test.
        if (!ColunaExiste(cn, "pedidos_delivery", "data_agendamento"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN data_agendamento TEXT;");
        if (!ColunaExiste(cn, "pedidos_delivery", "inicio_agendamento"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN inicio_agendamento TEXT;");
        if (!ColunaExiste(cn, "pedidos_delivery", "fim_agendamento"))
            Exec(cn, "ALTER TABLE pedidos_delivery ADD COLUMN fim_agendamento TEXT;");

        Exec(cn, "CREATE INDEX IF NOT EXISTS idx_pedidos_delivery_created ON pedidos_delivery(created_at);");
    }

    /// <summary>
    /// Dado um ID (pode ser temporário negativo ou o id definitivo),
    /// devolve o id LOCAL que está na tabela pedidos_delivery.
    /// </summary>
    public int ResolverPedidoDeliveryIdLocal(int pedidoId)
    {
        // An id that already has a row is returned unchanged, so both definitive ids and
        // still-temporary ids resolve to themselves.
        if (PedidoDeliveryExisteLocal(pedidoId))
            return pedidoId;

        // Otherwise it looks for the row that recorded this id as id_temporario, e.g. temp -3
        // converted to row 1520 with id_temporario -3 returns 1520. When nothing matches, the
        // input comes back unchanged, so the result alone does not show whether a row exists.
        using var cn = Conn();
        var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT id FROM pedidos_delivery WHERE id_temporario=$ant LIMIT 1;";
        cmd.Parameters.AddWithValue("$ant", pedidoId);
        var res = cmd.ExecuteScalar();
        return res != null && res != DBNull.Value ? Convert.ToInt32(res) : pedidoId;
    }

    /// <summary>Próximo ID temporário (negativo) para pedidos Delivery abertos offline.</summary>
    public int ProximoTempPedidoDeliveryId()
    {
        using var cn = Conn();
        var cmd = cn.CreateCommand();
        // Only negative ids count. With rows -1 and -2, MIN is -2 and the result is -3; with none,
        // MIN is NULL and the result is -1. The value is taken only once a row with it is
        // inserted, so two calls before an insert return the same id.
        cmd.CommandText = "SELECT MIN(id) FROM pedidos_delivery WHERE id < 0;";
        var r = cmd.ExecuteScalar();
        return r != null && r != DBNull.Value ? Convert.ToInt32(r) - 1 : -1;
    }

    /// <summary>
    /// Same countdown as for orders, kept separately over the items table, so an item and an order
    /// can hold the same negative id.
    /// </summary>
    public int ProximoTempItemDeliveryId()
    {
        using var cn = Conn();
        var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT MIN(id) FROM pedido_delivery_itens WHERE id < 0;";
        var r = cmd.ExecuteScalar();
        return r != null && r != DBNull.Value ? Convert.ToInt32(r) - 1 : -1;
    }

    /// <summary>
    /// Opens its own connection; the private overload below reuses a connection the caller already
    /// holds.
    /// </summary>
    public int ProximoNumeroLocalPedidoDelivery()
    {
        using var cn = Conn();
        return ProximoNumeroLocalPedidoDelivery(cn);
    }

    private static int ProximoNumeroLocalPedidoDelivery(SqliteConnection cn)
    {
        var cmd = cn.CreateCommand();
        // COALESCE turns an empty table into 0, so the first number is 1. The maximum runs over
        // all rows, including temporary ones, and is never reset here.
        cmd.CommandText = "SELECT COALESCE(MAX(numero_local), 0) + 1 FROM pedidos_delivery;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
    }

    /// <summary>
    /// Stores the order header only, as estado 'novo', origem 'pdv', sincronizado 0 and pedido_lido
    /// 1, and returns the id it was given. Items are not written here, so valor_total covers only
    /// the delivery fee minus discount.
    /// </summary>
    public int InserirPedidoDeliveryLocal(PedidoDeliveryAberturaDados dados, int id, int numeroLocal)
    {
        var agora = DateTime.Now;
        // Pickup orders get a fixed summary text. Delivery orders get street, number and
        // neighbourhood name from MontarEnderecoResumo.
        var endereco = dados.Retirada ? "Retirada no balcão" : MontarEnderecoResumo(dados, this);

        // Calcula entrega e desconto
        decimal valorEntrega = 0;
        // The fee is 0 for pickup, for a missing BairroId, or when that neighbourhood is not in
        // the cache.
        if (!dados.Retirada && dados.BairroId.HasValue)
            valorEntrega = ListarBairrosDeliveryCache()
                .FirstOrDefault(b => b.Id == dados.BairroId.Value)?.ValorEntrega ?? 0;

        // Negative discounts drop to 0. A positive percentage replaces the fixed discount and
        // applies to the fee only: a fee of 8.00 at 25% gives a discount of 2.00.
        decimal desconto = dados.Desconto > 0 ? dados.Desconto : 0;
        decimal descontoPercentual = dados.DescontoPercentual > 0 ? dados.DescontoPercentual : 0;
        if (descontoPercentual > 0)
            desconto = Math.Round(valorEntrega * descontoPercentual / 100, 2);

        // Clamped so a large fixed discount cannot go negative: a fee of 8.00 with a discount of
        // 10.00 stores a total of 0.
        decimal valorTotal = Math.Max(0, valorEntrega - desconto);

        using var cn = Conn();
        // Missing ids and a zero percentage are stored as NULL, while missing texts become empty
        // strings and the address type defaults to 'casa'. Scheduling strings are trimmed and
        // blank ones become NULL, which matches the listing's non-blank tests. created_at holds
        // local time in a format SQLite date() can parse, so the listing can compare it with
        // date('now','localtime').
        Exec(cn, @"
                INSERT INTO pedidos_delivery (
                    id, numero_local, estado, valor_total, valor_entrega, desconto, desconto_percentual, pedido_lido,
                    observacao, cliente_id, cliente_nome, cliente_fone, endereco_resumo,
                    retirada, bairro_id, endereco_id, endereco_rua, endereco_numero,
                    endereco_referencia, endereco_tipo, origem, sincronizado, created_at, hora,
                    data_agendamento, inicio_agendamento, fim_agendamento
                ) VALUES (
                    $id, $num, 'novo', $vt, $ve, $desc, $descPct, 1,
                    $obs, $cid, $cnome, $cfone, $end,
                    $ret, $bid, $eid, $rua, $nume,
                    $ref, $tipo, 'pdv', 0, $criado, $hora,
                    $dataAg, $iniAg, $fimAg
                );",
            ("$id", id), ("$num", numeroLocal),
            ("$vt", valorTotal), ("$ve", valorEntrega), ("$desc", desconto),
            ("$descPct", descontoPercentual > 0 ? descontoPercentual : DBNull.Value),
            ("$obs", dados.Observacao ?? ""),
            ("$cid", dados.ClienteId.HasValue ? dados.ClienteId.Value : DBNull.Value),
            ("$cnome", dados.ClienteNome ?? ""),
            ("$cfone", dados.ClienteFone ?? ""),
            ("$end", endereco),
            ("$ret", dados.Retirada ? 1 : 0),
            ("$bid", dados.BairroId.HasValue ? dados.BairroId.Value : DBNull.Value),
            ("$eid", dados.EnderecoId.HasValue ? dados.EnderecoId.Value : DBNull.Value),
            ("$rua", dados.Rua ?? ""), ("$nume", dados.Numero ?? ""), ("$ref", dados.Referencia ?? ""),
            ("$tipo", dados.TipoEndereco ?? "casa"),
            ("$criado", agora.ToString("yyyy-MM-dd HH:mm:ss")), ("$hora", agora.ToString("HH:mm")),
            ("$dataAg", string.IsNullOrWhiteSpace(dados.DataAgendamento) ? DBNull.Value : dados.DataAgendamento.Trim()),
            ("$iniAg", string.IsNullOrWhiteSpace(dados.InicioAgendamento) ? DBNull.Value : dados.InicioAgendamento.Trim()),
            ("$fimAg", string.IsNullOrWhiteSpace(dados.FimAgendamento) ? DBNull.Value : dados.FimAgendamento.Trim())
        );

        return id;
    }

    /// <summary>
    /// Builds "street, number — neighbourhood", e.g. Rua "Av. X", Numero "12" and neighbourhood
    /// "Centro" give "Av. X, 12 — Centro". Without a street the result is "Entrega" even when a
    /// neighbourhood is set. The method is static, so the neighbourhood lookup is skipped unless an
    /// instance is passed as db.
    /// </summary>
    private static string MontarEnderecoResumo(PedidoDeliveryAberturaDados dados, DatabaseHelper? db = null)
    {
        if (dados.Retirada)
            return "Retirada no balcão";

        if (!string.IsNullOrWhiteSpace(dados.Rua))
        {
            var partes = new List<string> { dados.Rua.Trim() };
            // The number is appended to the first part so it stays joined to the street by a comma
            // rather than by the dash separator.
            if (!string.IsNullOrWhiteSpace(dados.Numero)) partes[0] += ", " + dados.Numero.Trim();
            if (dados.BairroId.HasValue && db != null)
            {
                var bairro = db.ListarBairrosDeliveryCache().FirstOrDefault(x => x.Id == dados.BairroId.Value);
                if (bairro != null && !string.IsNullOrWhiteSpace(bairro.Nome)) partes.Add(bairro.Nome.Trim());
            }
            return string.Join(" — ", partes);
        }

        return "Entrega";
    }

    public List<PedidoDeliveryResumoDto> ListarPedidosDeliveryLocal(
        string? tipoFiltro = null,
        bool apenasHoje = false)
    {
        var lista = new List<PedidoDeliveryResumoDto>();
        using var cn = Conn();

        var cmd = cn.CreateCommand();
        // The LEFT JOIN over per-order counts keeps orders with no items, and COALESCE turns their
        // count into 0. Only the origins pdv, web and ifood are listed. The reader below reads by
        // column position, so this column order must not change.
        cmd.CommandText = @"
                SELECT p.id, p.numero_local, p.numero_sequencial, p.estado, p.valor_total, p.valor_entrega,
                       p.desconto, COALESCE(p.desconto_percentual, 0), p.pedido_lido, p.tipo_pagamento, p.status_pagamento, p.observacao,
                       p.cliente_id, p.cliente_nome, p.cliente_fone, p.endereco_resumo, p.endereco_referencia,
                       p.created_at, p.hora, p.sincronizado, p.troco_para, p.motoboy_id,
                       COALESCE(ic.qtd_itens, 0) AS qtd_itens,
                       p.data_agendamento, p.inicio_agendamento, p.fim_agendamento
                FROM pedidos_delivery p
                LEFT JOIN (
                    SELECT pedido_id, COUNT(*) AS qtd_itens
                    FROM pedido_delivery_itens
                    GROUP BY pedido_id
                ) ic ON ic.pedido_id = p.id
                WHERE p.origem IN ('pdv', 'web', 'ifood')";

        if (apenasHoje)
        {
            // iFood orders pass when created yesterday, today or tomorrow by local date. Other
            // orders pass when unscheduled and created today, or when scheduled and either dated
            // today or still in 'novo' or 'aprovado' whatever their date.
            cmd.CommandText += @" AND (
                    (
                        p.origem = 'ifood'
                        AND (
                            date(p.created_at) = date('now', 'localtime')
                            OR date(p.created_at) = date('now', 'localtime', '-1 day')
                            OR date(p.created_at) = date('now', 'localtime', '+1 day')
                        )
                    )
                    OR (
                        p.origem <> 'ifood'
                        AND (
                            (
                                (p.inicio_agendamento IS NULL OR TRIM(COALESCE(p.inicio_agendamento,'')) = '')
                                AND (p.data_agendamento IS NULL OR TRIM(COALESCE(p.data_agendamento,'')) = '')
                                AND date(p.created_at) = date('now', 'localtime')
                            )
                            OR (
                                (
                                    (p.inicio_agendamento IS NOT NULL AND TRIM(p.inicio_agendamento) <> '')
                                    OR (p.data_agendamento IS NOT NULL AND TRIM(p.data_agendamento) <> '')
                                )
                                AND (
                                    date(p.data_agendamento) = date('now', 'localtime')
                                    OR p.estado IN ('novo', 'aprovado')
                                )
                            )
                        )
                    )
                )";
        }

        // Each filter adds an AND clause, and an unknown value adds nothing. "delivery" and
        // "entrega" keep unscheduled orders, which includes pickups. "retirada" does not exclude
        // scheduled orders.
        if (!string.IsNullOrWhiteSpace(tipoFiltro))
        {
            if (tipoFiltro == "agendamento")
                cmd.CommandText += @" AND (
                        (p.inicio_agendamento IS NOT NULL AND TRIM(p.inicio_agendamento) <> '')
                        OR (p.data_agendamento IS NOT NULL AND TRIM(p.data_agendamento) <> '')
                    )";
            else if (tipoFiltro == "delivery" || tipoFiltro == "entrega")
                cmd.CommandText += @" AND (
                        (p.inicio_agendamento IS NULL OR TRIM(p.inicio_agendamento) = '')
                        AND (p.data_agendamento IS NULL OR TRIM(p.data_agendamento) = '')
                    )";
            else if (tipoFiltro == "retirada")
                cmd.CommandText += " AND p.retirada = 1";
        }

        // Newest id first; negative temporary ids sort after all definitive ones.
        cmd.CommandText += " ORDER BY p.id DESC;";

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var pedidoId        = r.GetInt32(0);
            // The scheduling texts are read first so the Agendamento flag can use them. The flag
            // is true when either the start or the date is non-blank.
            var agendInicio     = r.IsDBNull(24) ? "" : r.GetString(24);
            var agendFim        = r.IsDBNull(25) ? "" : r.GetString(25);
            var agendData       = r.IsDBNull(23) ? "" : r.GetString(23);
            // PagamentoPendente is computed by PendenteNoEstado from the raw state, payment type,
            // change amount and total of this row.
            var item = new PedidoDeliveryResumoDto
            {
                Id              = pedidoId,
                NumeroSequencial = r.IsDBNull(2) ? null : r.GetInt32(2),
                Estado          = r.GetString(3),
                ValorTotal      = (decimal)r.GetDouble(4),
                ValorEntrega    = (decimal)r.GetDouble(5),
                Desconto        = (decimal)r.GetDouble(6),
                DescontoPercentual = (decimal)r.GetDouble(7),
                PedidoLido      = r.GetInt32(8),
                TipoPagamento   = r.IsDBNull(9)  ? "" : r.GetString(9),
                StatusPagamento = r.IsDBNull(10) ? "" : r.GetString(10),
                Observacao      = r.IsDBNull(11) ? "" : r.GetString(11),
                ClienteId       = r.IsDBNull(12) ? null : r.GetInt32(12),
                ClienteNome     = r.IsDBNull(13) ? "" : r.GetString(13),
                ClienteTelefone = r.IsDBNull(14) ? "" : r.GetString(14),
                EnderecoResumo  = r.IsDBNull(15) ? "" : r.GetString(15),
                EnderecoReferencia = r.IsDBNull(16) ? "" : r.GetString(16),
                CreatedAt       = r.IsDBNull(17) ? "" : r.GetString(17),
                Hora            = r.IsDBNull(18) ? "" : r.GetString(18),
                TrocoPara       = r.IsDBNull(20) ? null : (decimal?)r.GetDouble(20),
                MotoboyId       = r.IsDBNull(21) ? null : r.GetInt32(21),
                QtdItens        = r.GetInt32(22),
                DataAgendamento = agendData,
                InicioAgendamento = agendInicio,
                FimAgendamento   = agendFim,
                Agendamento      = !string.IsNullOrWhiteSpace(agendInicio) || !string.IsNullOrWhiteSpace(agendData),
                PagamentoPendente = PedidoDeliveryResumoDto.PendenteNoEstado(
                    r.GetString(3),
                    r.IsDBNull(9) ? null : r.GetString(9),
                    r.IsDBNull(20) ? null : (decimal?)r.GetDouble(20),
                    (decimal)r.GetDouble(4))
            };
            // With no sequential number (NULL, zero or negative), numero_local is shown instead,
            // so every listed item leaves here with a number.
            if (item.NumeroSequencial is null || item.NumeroSequencial <= 0)
                item.NumeroSequencial = r.GetInt32(1);
            lista.Add(item);
        }

        return lista;
    }
}
