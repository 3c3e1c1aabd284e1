/*
 * Keeps the local SQLite copy of delivery orders so the point of sale can work offline and hand
 * its changes to the server later. It recalculates the delivery fee and order total, marks orders
 * as synchronized or not, and rewrites local order and item ids to the server ids once the server
 * accepts them. It also replaces and reads a neighborhood cache and builds print data from the
 * stored order. The delivery_fila_sync table acts as a queue of pending operations: rows are added
 * here, read in insertion order, and either removed after they are sent or given an attempt count
 * and an error message.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Domain.Entities;


namespace PDV.Core.Infrastructure.Data;

public partial class DatabaseHelper
{
// ---------------------------------------------------------------
// DELIVERY — TAXA E STATUS
// ---------------------------------------------------------------

public (decimal valorEntrega, decimal valorTotal) AtualizarTaxaEntregaPedidoDeliveryLocal(
int pedidoId, decimal valorEntrega, string? filaPayloadJson = null)
{
using var conn = Conn();
using var tx   = conn.BeginTransaction();

// A negative fee is raised to zero, and this clamped value is the one stored and returned to the
// caller.
valorEntrega = Math.Max(0m, valorEntrega);
// Setting sincronizado=0 flags the order as changed locally, so it has to be sent again.
Exec(conn, @"
                UPDATE pedidos_delivery
                SET valor_entrega=$ve, sincronizado=0
                WHERE id=$id;",
[("$ve", valorEntrega), ("$id", pedidoId)]);

using var cmdItens = conn.CreateCommand();
cmdItens.CommandText = "SELECT COALESCE(SUM(sub_total), 0) FROM pedido_delivery_itens WHERE pedido_id=$id;";
cmdItens.Parameters.AddWithValue("$id", pedidoId);
// COALESCE makes an order with no items count as a subtotal of 0 instead of a NULL scalar.
decimal subtotalItens = Convert.ToDecimal(
    cmdItens.ExecuteScalar() ?? 0m,
    System.Globalization.CultureInfo.InvariantCulture);

using var cmdDesc = conn.CreateCommand();
cmdDesc.CommandText = "SELECT COALESCE(desconto,0), COALESCE(desconto_percentual,0) FROM pedidos_delivery WHERE id=$id;";
cmdDesc.Parameters.AddWithValue("$id", pedidoId);
// Both discount columns are read as doubles and cast to decimal. If the order row is missing, both
// discounts stay zero.
decimal descManual = 0m, descPct = 0m;
using (var rdDesc = cmdDesc.ExecuteReader())
    if (rdDesc.Read()) { descManual = (decimal)rdDesc.GetDouble(0); descPct = (decimal)rdDesc.GetDouble(1); }

decimal bruto = subtotalItens + valorEntrega;
// A percentage discount takes precedence over the manual amount. For example, items of 50 plus a
// fee of 10 give a gross of 60, and 10% makes the discount 6.00 and the total 54.00.
decimal descTotal = descPct > 0
    ? Math.Round(bruto * descPct / 100m, 2)
    : descManual;
// The discount is capped at the gross amount. A manual discount of 80 on a gross of 60 becomes 60,
// so the total ends up 0 rather than negative.
if (descTotal > bruto) descTotal = bruto;
decimal valorTotal = Math.Max(0m, bruto - descTotal);

// The computed discount is written back into desconto, so a percentage discount also saves its
// currency value in that column.
Exec(conn, "UPDATE pedidos_delivery SET valor_total=$t, desconto=$desc WHERE id=$id;",
    [("$t", valorTotal), ("$desc", descTotal), ("$id", pedidoId)]);

// A queue row is added only when a payload is given. ref_temp_id stays NULL because this operation
// is not tied to a temporary item.
if (!string.IsNullOrWhiteSpace(filaPayloadJson))
    Exec(conn, @"
                    INSERT INTO delivery_fila_sync (pedido_id, tipo, ref_temp_id, payload)
                    VALUES ($pid, $tipo, NULL, $pay);",
    [("$pid", pedidoId), ("$tipo", "ATUALIZAR_TAXA_ENTREGA"), ("$pay", filaPayloadJson)]);

// The fee, the total and the queue row are committed together. If anything throws before this
// point, disposing the uncommitted transaction rolls the changes back.
tx.Commit();
return (valorEntrega, valorTotal);
}

public void MarcarPedidoDeliveryNaoSincronizado(int pedidoId)
{
using var conn = Conn();
Exec(conn, "UPDATE pedidos_delivery SET sincronizado=0 WHERE id=$id;",
[("$id", pedidoId)]);
}

public void MarcarPedidoDeliverySincronizado(int pedidoId, int? numeroSequencial = null)
{
using var conn = Conn();
// numero_sequencial is overwritten only when a value is supplied; otherwise the stored number is
// kept.
if (numeroSequencial is not null)
Exec(conn, "UPDATE pedidos_delivery SET sincronizado=1, numero_sequencial=$n WHERE id=$id;",
[("$n", numeroSequencial.Value), ("$id", pedidoId)]);
else
Exec(conn, "UPDATE pedidos_delivery SET sincronizado=1 WHERE id=$id;",
[("$id", pedidoId)]);
}

/// <summary>Confirma no SQLite se o pedido já foi gravado/sincronizado na nuvem.</summary>
public bool PedidoDeliveryEstaSincronizado(int pedidoId)
{
pedidoId = ResolverPedidoDeliveryIdLocal(pedidoId);
// The id is first passed through ResolverPedidoDeliveryIdLocal. A non-positive result answers
// false without querying the table.
if (pedidoId <= 0) return false;

using var conn = Conn();
using var cmd = conn.CreateCommand();
cmd.CommandText = "SELECT sincronizado FROM pedidos_delivery WHERE id=$id LIMIT 1;";
cmd.Parameters.AddWithValue("$id", pedidoId);
var raw = cmd.ExecuteScalar();
// A missing row or a NULL column counts as not synchronized; only the value 1 means synchronized.
return raw != null && raw is not DBNull && Convert.ToInt32(raw) == 1;
}

/// <summary>Após criar pedido no servidor, substitui o id local pelo id da nuvem (itens e fila seguem o mesmo id).</summary>
public void AtualizarIdPedidoDeliveryLocal(int idAntigo, int idNovo, int? numeroSequencial = null)
{
using var conn = Conn();
using var tx = conn.BeginTransaction();

// The old id is kept in id_temporario. COALESCE keeps the existing sequential number when null is
// passed.
Exec(conn, @"UPDATE pedidos_delivery SET id=$novo, id_temporario=$ant,
                numero_sequencial=COALESCE($num, numero_sequencial), sincronizado=1 WHERE id=$ant;",
    [("$novo", idNovo), ("$num", numeroSequencial.HasValue ? numeroSequencial.Value : DBNull.Value), ("$ant", idAntigo)]);

// The items and queue rows are moved to the new id in the same transaction, so none of them is
// left pointing at the old id.
Exec(conn, "UPDATE pedido_delivery_itens SET pedido_id=$novo WHERE pedido_id=$ant;",
    [("$novo", idNovo), ("$ant", idAntigo)]);

Exec(conn, "UPDATE delivery_fila_sync SET pedido_id=$novo WHERE pedido_id=$ant;",
    [("$novo", idNovo), ("$ant", idAntigo)]);

tx.Commit();
}

/// <summary>Após ADD_ITEM no servidor, alinha o id do item ao id backend (coluna id).</summary>
public void AtualizarIdItemPedidoDeliveryLocal(int pedidoId, int idAntigo, int idNovo)
{
    // When both ids are equal there is nothing to rename.
    if (idAntigo == idNovo)
        return;

    using var conn = Conn();
    using var tx = conn.BeginTransaction();

    using var existe = conn.CreateCommand();
    existe.CommandText = "SELECT COUNT(*) FROM pedido_delivery_itens WHERE id=$id AND pedido_id=$pid;";
    existe.Parameters.AddWithValue("$id", idNovo);
    existe.Parameters.AddWithValue("$pid", pedidoId);
    var jaExisteNovo = Convert.ToInt32(existe.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture) > 0;

    // If this order already has a row with the backend id, the row with the local id is a
    // duplicate and is deleted instead of renamed.
    if (jaExisteNovo)
    {
        Exec(conn, "DELETE FROM pedido_delivery_itens WHERE id=$ant AND pedido_id=$pid;",
            [("$ant", idAntigo), ("$pid", pedidoId)]);
    }
    else
    {
        // Otherwise any row holding the new id in any order is removed first, which frees the id
        // for the rename. For example, local item 7 becoming 120 deletes other rows with id 120
        // and then renames 7 to 120.
        Exec(conn, "DELETE FROM pedido_delivery_itens WHERE id=$novo AND id<>$ant;",
            [("$novo", idNovo), ("$ant", idAntigo)]);
        Exec(conn, "UPDATE pedido_delivery_itens SET id=$novo WHERE id=$ant AND pedido_id=$pid;",
            [("$novo", idNovo), ("$ant", idAntigo), ("$pid", pedidoId)]);
    }

    tx.Commit();
}

// ---------------------------------------------------------------
// DELIVERY — BUSCA ABERTURA PARA EDIÇÃO (SINCRONIZAÇÃO OFFLINE)
// ---------------------------------------------------------------

public Application.DTOs.Delivery.PedidoDeliveryAberturaDados? BuscarAberturaPedidoDeliveryLocal(int pedidoId)
{
using var conn = Conn();
using var cmd = conn.CreateCommand();
cmd.CommandText = @"
                SELECT cliente_id, cliente_nome, cliente_fone, retirada, bairro_id, endereco_id,
                       endereco_rua, endereco_numero, endereco_referencia, endereco_tipo, observacao,
                       data_agendamento, inicio_agendamento, fim_agendamento
                FROM pedidos_delivery WHERE id=$id;";
cmd.Parameters.AddWithValue("$id", pedidoId);
using var dr = cmd.ExecuteReader();
// Returns null when no order with this id exists locally.
if (!dr.Read()) return null;

string dataAgendStr = dr.IsDBNull(11) ? "" : dr.GetString(11);
string inicioAgendStr = dr.IsDBNull(12) ? "" : dr.GetString(12);
string fimAgendStr = dr.IsDBNull(13) ? "" : dr.GetString(13);

// The numbers passed to IsDBNull and the getters are positions in the SELECT above. NULL text
// becomes "", and TipoEndereco defaults to "casa". Agendamento is derived: it is true when a date
// or a start time is present.
return new Application.DTOs.Delivery.PedidoDeliveryAberturaDados
{
ClienteId = dr.IsDBNull(0) ? null : dr.GetInt32(0),
ClienteNome = dr.IsDBNull(1) ? "" : dr.GetString(1),
ClienteFone = dr.IsDBNull(2) ? "" : dr.GetString(2),
Retirada = !dr.IsDBNull(3) && dr.GetInt32(3) == 1,
BairroId = dr.IsDBNull(4) ? null : dr.GetInt32(4),
EnderecoId = dr.IsDBNull(5) ? null : dr.GetInt32(5),
Rua = dr.IsDBNull(6) ? "" : dr.GetString(6),
Numero = dr.IsDBNull(7) ? "" : dr.GetString(7),
Referencia = dr.IsDBNull(8) ? "" : dr.GetString(8),
TipoEndereco = dr.IsDBNull(9) ? "casa" : dr.GetString(9),
Observacao = dr.IsDBNull(10) ? "" : dr.GetString(10),
DataAgendamento = dataAgendStr,
InicioAgendamento = inicioAgendStr,
FimAgendamento = fimAgendStr,
Agendamento = !string.IsNullOrWhiteSpace(inicioAgendStr) ||
                      !string.IsNullOrWhiteSpace(dataAgendStr)
};
}

public void SalvarBairrosDeliveryCache(IEnumerable<Application.DTOs.Delivery.BairroDeliveryDto> bairros)
{
using var conn = Conn();
using var tx   = conn.BeginTransaction();
// The cache is fully replaced: all old rows are deleted and the new list is inserted in one
// transaction. An empty input leaves the cache empty.
Exec(conn, "DELETE FROM delivery_bairros_cache;");
foreach (var b in bairros)
Exec(conn, @"
                    INSERT INTO delivery_bairros_cache (id, nome, valor_entrega, info, updated_at)
                    VALUES ($id, $nome, $ve, $info, datetime('now'));",
[("$id", b.Id), ("$nome", b.Nome ?? ""), ("$ve", b.ValorEntrega), ("$info", b.Info ?? b.Exibicao)]);
tx.Commit();
}

public List<Application.DTOs.Delivery.BairroDeliveryDto> ListarBairrosDeliveryCache()
{
var lista = new List<Application.DTOs.Delivery.BairroDeliveryDto>();
using var conn = Conn();
using var cmd  = conn.CreateCommand();
// Rows come back sorted by name. valor_entrega is read as a double and cast to decimal.
cmd.CommandText = "SELECT id, nome, valor_entrega, info FROM delivery_bairros_cache ORDER BY nome;";
using var dr = cmd.ExecuteReader();
while (dr.Read()) lista.Add(new Application.DTOs.Delivery.BairroDeliveryDto
{
    Id = dr.GetInt32(0),
    Nome = dr.IsDBNull(1) ? "" : dr.GetString(1),
    ValorEntrega = (decimal)dr.GetDouble(2),
    Info = dr.IsDBNull(3) ? "" : dr.GetString(3)
});
return lista;
}

/// <summary>Monta dados de impressão do pedido gravado no SQLite.</summary>
public PedidoDeliveryImpressaoResponse? MontarImpressaoPedidoDeliveryLocal(int pedidoId)
{
    var detalhe = BuscarPedidoDeliveryDetalheLocal(pedidoId);
    // Returns null when the detail or its Pedido is missing. In that case no emitter or address
    // lookup is done.
    if (detalhe?.Pedido == null)
        return null;

    var emitente = GetEmitente();
    // endereco holds the detail's Pedido and supplies most of the printed fields. The street,
    // number, neighborhood and reference come from ObterEnderecoImpressaoPedidoLocal instead.
    var endereco = detalhe.Pedido;
    var enderecoLocal = ObterEnderecoImpressaoPedidoLocal(pedidoId);

    // Empty strings replace a missing emitter. Agendamento is true if the flag is set or a date or
    // start time exists. PagamentoAprovado requires the state "finalizado" and no pending payment.
    // Retirada is true when the summary is blank or equals "Retirada no balcão". QtdItens counts
    // the item list, and a null list counts as zero.
    return new PedidoDeliveryImpressaoResponse
    {
        Empresa = new PedidoDeliveryImpressaoEmpresaDto
        {
            Nome = emitente?.NomeFantasia ?? emitente?.Nome ?? "",
            Rua = emitente?.Rua ?? "",
            Numero = emitente?.Numero ?? "",
            Bairro = emitente?.Bairro ?? ""
        },
        Pedido = new PedidoDeliveryImpressaoPedidoDto
        {
            NumeroSequencial = endereco.NumeroSequencial,
            ClienteNome = endereco.ClienteNome,
            ClienteTelefone = endereco.ClienteTelefone,
            ValorTotal = endereco.ValorTotal,
            ValorEntrega = endereco.ValorEntrega,
            Desconto = endereco.Desconto,
            Observacao = endereco.Observacao,
            TipoPagamento = endereco.TipoPagamento,
            TrocoPara = endereco.TrocoPara ?? 0m,
            Agendamento = endereco.Agendamento
                || !string.IsNullOrWhiteSpace(endereco.DataAgendamento)
                || !string.IsNullOrWhiteSpace(endereco.InicioAgendamento),
            DataAgendamento = endereco.DataAgendamento,
            InicioAgendamento = endereco.InicioAgendamento,
            FimAgendamento = endereco.FimAgendamento,
            Endereco = endereco.EnderecoResumo,
            EnderecoBairro = enderecoLocal.Bairro,
            EnderecoRua = enderecoLocal.Rua,
            EnderecoNumero = enderecoLocal.Numero,
            EnderecoReferencia = ResolverReferenciaImpressao(enderecoLocal.Referencia, endereco.EnderecoReferencia),
            QtdItens = endereco.Itens?.Count ?? 0,
            PagamentoAprovado = string.Equals(endereco.Estado, "finalizado", StringComparison.OrdinalIgnoreCase)
                && !endereco.PagamentoPendente,
            StatusPagamentoExibicao = PedidoDeliveryResumoDto.ResolverStatusPagamentoExibicao(
                endereco.Estado, endereco.TipoPagamento, endereco.TrocoPara, endereco.ValorTotal),
            CreatedAt = endereco.CreatedAt,
            Hora = endereco.Hora,
            Retirada = string.Equals(endereco.EnderecoResumo, "Retirada no balcão", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(endereco.EnderecoResumo),
            Itens = (endereco.Itens ?? [])
                .Select(i => new PedidoDeliveryImpressaoItemDto
                {
                    Nome = i.Nome,
                    Quantidade = i.Quantidade,
                    ValorUnitario = i.ValorUnitario,
                    SubTotal = i.SubTotal,
                    Observacao = i.Observacao,
                    Adicionais = i.Adicionais ?? []
                }).ToList()
        }
    };
}

private static string ResolverReferenciaImpressao(string referenciaPedido, string referenciaResumo)
{
    // The reference stored on the order wins. The summary's reference is used only when that one
    // is blank, and both are trimmed.
    if (!string.IsNullOrWhiteSpace(referenciaPedido))
        return referenciaPedido.Trim();

    return (referenciaResumo ?? "").Trim();
}

private EnderecoImpressaoPedido ObterEnderecoImpressaoPedidoLocal(int pedidoId)
{
    using var conn = Conn();
    using var cmd = conn.CreateCommand();
    cmd.CommandText = @"
                SELECT endereco_rua, endereco_numero, endereco_referencia, bairro_id, endereco_resumo, retirada, cliente_id
                FROM pedidos_delivery WHERE id=$id LIMIT 1;";
    cmd.Parameters.AddWithValue("$id", pedidoId);
    using var dr = cmd.ExecuteReader();
    // A missing order and a pickup order both give an empty address object, so nothing is printed
    // for them.
    if (!dr.Read())
        return new EnderecoImpressaoPedido();

    var retirada = dr.GetInt32(5) == 1;
    if (retirada)
        return new EnderecoImpressaoPedido();

    var rua = dr.IsDBNull(0) ? "" : dr.GetString(0).Trim();
    var numero = dr.IsDBNull(1) ? "" : dr.GetString(1).Trim();
    var referencia = dr.IsDBNull(2) ? "" : dr.GetString(2).Trim();
    var bairro = "";

    // The neighborhood name comes from the cache table by bairro_id. An id missing from the cache
    // leaves it "".
    if (!dr.IsDBNull(3))
    {
        var bairroId = dr.GetInt32(3);
        bairro = ListarBairrosDeliveryCache()
            .FirstOrDefault(b => b.Id == bairroId)?.Nome?.Trim() ?? "";
    }

    // When no street is stored, the street, number and neighborhood are parsed from
    // endereco_resumo.
    if (string.IsNullOrWhiteSpace(rua) && !dr.IsDBNull(4))
        TentarExtrairEnderecoResumo(dr.GetString(4).Trim(), ref bairro, ref rua, ref numero);

    // When no reference is stored, the linked client's Complemento is used, but only for a
    // positive cliente_id.
    if (string.IsNullOrWhiteSpace(referencia) && !dr.IsDBNull(6))
    {
        var clienteId = dr.GetInt32(6);
        if (clienteId > 0)
            referencia = ObterClientePorId(clienteId)?.Complemento?.ToString()?.Trim() ?? "";
    }

    return new EnderecoImpressaoPedido
    {
        Bairro = bairro,
        Rua = rua,
        Numero = numero,
        Referencia = referencia
    };
}

private static void TentarExtrairEnderecoResumo(string resumo, ref string bairro, ref string rua, ref string numero)
{
    if (string.IsNullOrWhiteSpace(resumo))
        return;

    // A summary that mentions "retirada" in any casing describes a pickup, so there is no address
    // to parse.
    if (resumo.Contains("retirada", StringComparison.OrdinalIgnoreCase))
        return;

    // The summary is expected to look like "Rua A, 12 — Centro": the part before " — " holds the
    // street and number, and the next part holds the neighborhood.
    var partes = resumo.Split(new[] { " — " }, StringSplitOptions.None);
    if (partes.Length == 0)
        return;

    var enderecoParte = partes[0].Trim();
    // LastIndexOf splits at the final comma, so commas inside a street name stay in rua. For
    // example, "Rua A, 12" gives rua "Rua A" and numero "12".
    var virgula = enderecoParte.LastIndexOf(',');
    if (virgula > 0)
    {
        rua = enderecoParte[..virgula].Trim();
        numero = enderecoParte[(virgula + 1)..].Trim();
    }
    else if (string.IsNullOrWhiteSpace(rua))
    {
        rua = enderecoParte;
    }

    // The parsed neighborhood is used only when the cache lookup gave none.
    if (string.IsNullOrWhiteSpace(bairro) && partes.Length > 1)
        bairro = partes[1].Trim();
}

// ---------------------------------------------------------------
// DELIVERY — FILA DE SINCRONIZAÇÃO OFFLINE
// ---------------------------------------------------------------

public void DeliveryFilaEnqueue(int pedidoId, string tipo, int? refTempId, string payloadJson)
{
    // Only CRIAR_PEDIDO is deduplicated per order: it is skipped when DeliveryFilaPossuiTipo
    // reports one already queued. Other operation types may be queued any number of times.
    if (tipo == "CRIAR_PEDIDO" && DeliveryFilaPossuiTipo(pedidoId, tipo))
        return;

    using var conn = Conn();
    using var cmd  = conn.CreateCommand();
    cmd.CommandText = @"
                INSERT INTO delivery_fila_sync (pedido_id, tipo, ref_temp_id, payload)
                VALUES ($pid, $tipo, $ref, $pay);";
    cmd.Parameters.AddWithValue("$pid",  pedidoId);
    cmd.Parameters.AddWithValue("$tipo", tipo);
    cmd.Parameters.AddWithValue("$ref",  refTempId.HasValue ? refTempId.Value : DBNull.Value);
    cmd.Parameters.AddWithValue("$pay",  payloadJson);
    cmd.ExecuteNonQuery();
}

public List<DeliveryFilaSyncRow> DeliveryFilaListar(int? apenasPedidoId = null)
{
    var lista = new List<DeliveryFilaSyncRow>();
    using var conn = Conn();
    using var cmd  = conn.CreateCommand();
    // ORDER BY id returns operations in the order they were enqueued. The optional order filter is
    // applied in memory after reading every row.
    cmd.CommandText = "SELECT id, pedido_id, tipo, ref_temp_id, payload FROM delivery_fila_sync ORDER BY id;";
    using var dr = cmd.ExecuteReader();
    while (dr.Read())
    {
        var row = new DeliveryFilaSyncRow
        {
            Id        = dr.GetInt32(0),
            PedidoId  = dr.GetInt32(1),
            Tipo      = dr.GetString(2),
            RefTempId = dr.IsDBNull(3) ? null : dr.GetInt32(3),
            Payload   = dr.GetString(4)
        };
        if (apenasPedidoId.HasValue && row.PedidoId != apenasPedidoId.Value)
            continue;
        lista.Add(row);
    }
    return lista;
}

public void DeliveryFilaRemover(int rowId)
{
    using var conn = Conn();
    Exec(conn, "DELETE FROM delivery_fila_sync WHERE id=$id;", [("$id", rowId)]);
}

public void DeliveryFilaRegistrarErro(int rowId, string erro)
{
    using var conn = Conn();
    // A failed row stays in the queue; only its attempt count and last error change.
    Exec(conn, @"
                UPDATE delivery_fila_sync
                SET tentativas = tentativas + 1, ultimo_erro = $err
                WHERE id = $id;",
        [("$err", erro), ("$id", rowId)]);
}

public string? DeliveryFilaObterUltimoErro(int rowId)
{
    using var conn = Conn();
    using var cmd  = conn.CreateCommand();
    cmd.CommandText = "SELECT ultimo_erro FROM delivery_fila_sync WHERE id=$id LIMIT 1;";
    cmd.Parameters.AddWithValue("$id", rowId);
    var scalar = cmd.ExecuteScalar();
    // A missing row, a NULL value and blank text all give null.
    if (scalar == null || scalar is DBNull)
        return null;
    var texto = scalar.ToString();
    return string.IsNullOrWhiteSpace(texto) ? null : texto;
}

public void DeliveryFilaRemoverPorTempItem(int tempItemId)
{
    using var conn = Conn();
    // This matches only ADD_ITEM rows with that temporary item id, in any order.
    Exec(conn, "DELETE FROM delivery_fila_sync WHERE ref_temp_id=$t AND tipo=$k;",
        [("$t", tempItemId), ("$k", "ADD_ITEM")]);
}

public void DeliveryFilaRemoverPorTipoPedido(int pedidoId, string tipo)
{
    using var conn = Conn();
    // This removes every queued row of the given type for the order, not just the oldest one.
    Exec(conn, "DELETE FROM delivery_fila_sync WHERE pedido_id=$id AND tipo=$tipo;",
        [("$id", pedidoId), ("$tipo", tipo)]);
}

public int DeliveryFilaContagem()
{
    using var conn = Conn();
    using var cmd  = conn.CreateCommand();
    cmd.CommandText = "SELECT COUNT(*) FROM delivery_fila_sync;";
    // Counts all queued rows, whatever their attempt count or error.
    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
}
}
