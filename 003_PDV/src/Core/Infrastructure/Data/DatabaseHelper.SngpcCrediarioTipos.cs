using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Text.Json;
using PDV.Core.Domain.Entities;
using PDV.Core.Application.DTOs;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Application.DTOs.Enquetes;
using System.Text;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;
using PDV.Desktop.Wpf;

namespace PDV.Core.Infrastructure.Data;

internal static class SqlitePragmas
{
    /// <summary>
    /// Milliseconds SQLite keeps retrying a locked database before failing with a busy error, so
    /// 30000 means up to 30 seconds of waiting.
    /// </summary>
    public const int BusyTimeoutMs = 30000;

    public static void AplicarProducao(SqliteConnection cn)
    {
        Exec(cn, $"PRAGMA busy_timeout={BusyTimeoutMs};");
        Exec(cn, "PRAGMA journal_mode=WAL;");
        Exec(cn, "PRAGMA synchronous=NORMAL;");
        Exec(cn, "PRAGMA foreign_keys=ON;");
        Exec(cn, "PRAGMA temp_store=MEMORY;");
        // A negative cache_size is read as KiB rather than pages, so -16000 asks for about 16000
        // KiB of page cache for this connection.
        Exec(cn, "PRAGMA cache_size=-16000;");
    }

    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
public partial class DatabaseHelper
{
    /// <summary>
    /// Row of a sync queue; RefTempId is nullable, so rows without a reference carry null rather
    /// than 0.
    /// </summary>
    public sealed class MesasFilaSyncRow
    {
        public int Id { get; init; }
        public int PedidoId { get; init; }
        public string Tipo { get; init; } = "";
        public string Payload { get; init; } = "";
        public int? RefTempId { get; init; }
    }

    /// <summary>
    /// Same shape as MesasFilaSyncRow, kept as a separate type for the delivery queue.
    /// </summary>
    public sealed class DeliveryFilaSyncRow
    {
        public int Id { get; init; }
        public int PedidoId { get; init; }
        public string Tipo { get; init; } = "";
        public string Payload { get; init; } = "";
        public int? RefTempId { get; init; }
    }

    private sealed class EnderecoImpressaoPedido
    {
        public string Bairro { get; init; } = "";
        public string Rua { get; init; } = "";
        public string Numero { get; init; } = "";
        public string Referencia { get; init; } = "";
    }

    private sealed class PagamentoJson
    {
        public string? Forma { get; set; }
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Bundles three optional results in one value; any of Nova, ExistenteId and Erro may be null.
    /// </summary>
    public sealed record AberturaComandaLocal(Comanda? Nova, int? ExistenteId, string? Erro);

    public sealed class ResumoPendenciasSync
    {
        public int FilaMesas { get; init; }
        public int FilaDelivery { get; init; }
        public int CuponsNaoEnviados { get; init; }
        public int ClientesNaoEnviados { get; init; }
        public int OrcamentosPendentes { get; init; }
        public int PedidosDeliveryLocais { get; init; }
        public int ComandasAbertas { get; init; }

        /// <summary>
        /// Sum of all seven counters, e.g. 2 in FilaMesas, 1 in CuponsNaoEnviados and 0 elsewhere
        /// gives 3.
        /// </summary>
        public int Total => FilaMesas + FilaDelivery + CuponsNaoEnviados + ClientesNaoEnviados
            + OrcamentosPendentes + PedidosDeliveryLocais + ComandasAbertas;

        /// <summary>
        /// True as soon as the sum is positive, so a single pending item in any counter is enough.
        /// </summary>
        public bool TemPendencias => Total > 0;
    }

    /// <summary>
    /// Writes the status and the detail text into consulta_erro for one send; a null detalhe is
    /// stored as SQL NULL, and an unknown id updates no row without any error.
    /// </summary>
    public void AtualizarStatusEnvioSngpc(long id, string status, string detalhe)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();

        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
                UPDATE sngpc_envios
                SET status = $status,
                    consulta_erro = $detalhe
                WHERE id = $id;
                """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$detalhe", (object?)detalhe ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the issuer CNPJ and identification hash on an existing send row, matched by id.
    /// </summary>
    public void AtualizarIdentificacaoEnvioSngpc(long id, string cnpj, string hash)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();

        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
                UPDATE sngpc_envios
                SET cnpj_emissor = $cnpj, hash_identificacao = $hash
                WHERE id = $id;
                """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$cnpj", cnpj);
        cmd.Parameters.AddWithValue("$hash", hash);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the newest movements first, because rows are ordered by id descending before the
    /// limit is applied.
    /// </summary>
    public List<SngpcMovimentoLinha> BuscarMovimentacoesSngpc(int limite = 500)
    {
        var dados = new List<SngpcMovimentoLinha>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();

        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
                SELECT tipo, data, codigo, lote, quantidade, status
                FROM sngpc_movimentacoes
                ORDER BY id DESC
                LIMIT $limite;
                """;
        // The limit is clamped to 1..5000, so 0 becomes 1 and 10000 becomes 5000.
        cmd.Parameters.AddWithValue("$limite", Math.Clamp(limite, 1, 5000));

        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // NULL codigo and lote are read back as empty strings; tipo, data and status are read
            // with GetString and so must not be NULL.
            dados.Add(new SngpcMovimentoLinha
            {
                Tipo = dr.GetString(0),
                Data = dr.GetString(1),
                Codigo = dr.IsDBNull(2) ? "" : dr.GetString(2),
                Lote = dr.IsDBNull(3) ? "" : dr.GetString(3),
                Quantidade = dr.GetDecimal(4),
                Status = dr.GetString(5)
            });
        }

        return dados;
    }

    /// <summary>
    /// Inserts one movement; a null Codigo or Lote is stored as NULL and comes back as "" from
    /// BuscarMovimentacoesSngpc.
    /// </summary>
    public void SalvarMovimentacaoSngpc(SngpcMovimentoLinha item)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();

        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
                INSERT INTO sngpc_movimentacoes
                    (tipo, data, codigo, lote, quantidade, status, created_at)
                VALUES ($tipo, $data, $codigo, $lote, $quantidade, $status, $created_at);
                """;
        cmd.Parameters.AddWithValue("$tipo", item.Tipo);
        cmd.Parameters.AddWithValue("$data", item.Data);
        cmd.Parameters.AddWithValue("$codigo", (object?)item.Codigo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lote", (object?)item.Lote ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$quantidade", item.Quantidade);
        cmd.Parameters.AddWithValue("$status", item.Status);
        // created_at is local machine time as text, whereas the crediário table below uses
        // datetime('now'), which SQLite gives in UTC.
        cmd.Parameters.AddWithValue("$created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.ExecuteNonQuery();
    }

    #region Venda Crediário EvtaNia (Localmente e POST quando online)
    /// <summary>Cria a tabela venda_crediario_pendente. Chamar após CreateTables.</summary>
    public void CriarTabelaVendaCrediarioPendente(SqliteConnection connection)
    {
        // IF NOT EXISTS makes the table and index creation safe to repeat at every startup;
        // cupom_id may stay NULL until a cupom is known.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS venda_crediario_pendente (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    cupom_id INTEGER NULL,
                    payload_json TEXT NOT NULL,
                    enviado TEXT DEFAULT 'N',
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (cupom_id) REFERENCES cupom(id)
                );";
        cmd.ExecuteNonQuery();
        using var cmdIdx = connection.CreateCommand();
        // Index on enviado supports the 'N' filter that ListarVendasCrediarioPendentes applies to
        // every read.
        cmdIdx.CommandText = "CREATE INDEX IF NOT EXISTS idx_venda_crediario_pendente_enviado ON venda_crediario_pendente(enviado);";
        cmdIdx.ExecuteNonQuery();
    }

    /// <summary>Insere uma venda de crediário pendente. Retorna o Id (localmente, mesmo há internet).</summary>
    public int InserirVendaCrediarioPendente(string payloadJson, int? cupomId = null)
    {
        // An empty or null payload is not queued, and 0 is returned as the id, which AUTOINCREMENT
        // never assigns to a real row.
        if (string.IsNullOrEmpty(payloadJson)) return 0;
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalar reads the new row id from the trailing
        // SELECT last_insert_rowid() on the same connection.
        cmd.CommandText = @"
                INSERT INTO venda_crediario_pendente (cupom_id, payload_json, enviado, created_at, updated_at)
                VALUES ($cupom_id, $payload_json, 'N', datetime('now'), datetime('now'));
                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$cupom_id", (object?)cupomId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$payload_json", payloadJson);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Atualiza o cupom_id da venda pendente (quando já existia com cupom 0).</summary>
    public void AtualizarCupomIdVendaCrediarioPendente(int pendenteId, int cupomId)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // No check that the row exists; an unknown pendenteId changes nothing.
        cmd.CommandText = "UPDATE venda_crediario_pendente SET cupom_id = $cupom_id, updated_at = datetime('now') WHERE id = $id";
        cmd.Parameters.AddWithValue("$cupom_id", cupomId);
        cmd.Parameters.AddWithValue("$id", pendenteId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Lista pendentes enviado = 'N'.</summary>
    public List<VendaCrediarioPendenteRow> ListarVendasCrediarioPendentes()
    {
        var lista = new List<VendaCrediarioPendenteRow>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Ordering by id gives rows in insertion order, so the oldest queued sale comes first.
        cmd.CommandText = "SELECT id, cupom_id, payload_json, enviado, created_at, updated_at FROM venda_crediario_pendente WHERE enviado = 'N' ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new VendaCrediarioPendenteRow
            {
                Id = r.GetInt32(0),
                CupomId = r.IsDBNull(1) ? null : r.GetInt32(1),
                PayloadJson = r.GetString(2),
                Enviado = r.GetString(3),
                CreatedAt = r.IsDBNull(4) ? "" : r.GetString(4),
                UpdatedAt = r.IsDBNull(5) ? "" : r.GetString(5)
            });
        }
        return lista;
    }

    /// <summary>Marca venda pendente como enviada (EvtaNia OK).</summary>
    public void MarcarVendaCrediarioEnviada(int pendenteId)
    {
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Once enviado is 'S' the row no longer matches the list query and will not be returned
        // again.
        cmd.CommandText = "UPDATE venda_crediario_pendente SET enviado = 'S', updated_at = datetime('now') WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", pendenteId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Itens do cupom com nome e código do produto (para payload SP_VENDA_UV_NOVO).</summary>
    public List<CupomItem> BuscarItensCupomComNome(int cupomId)
    {
        var lista = new List<CupomItem>();
        using var cn = new SqliteConnection(_connectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // The LEFT JOIN keeps items whose product row is missing; COALESCE then gives an empty
        // name and barcode and the unit 'UN'.
        cmd.CommandText = @"
                SELECT
                    ci.id,
                    ci.produto_id,
                    ci.quantidade,
                    ci.valor_unitario,
                    ci.subtotal,
                    COALESCE(p.nome, '') AS nome,
                    COALESCE(p.codigo_barras, '') AS codigo_barras,
                    COALESCE(p.unidade, 'UN') AS unidade
                FROM cupom_itens ci
                LEFT JOIN produtos p ON ci.produto_id = p.id
                WHERE ci.cupom_id = $cupom_id
                ORDER BY ci.id";
        cmd.Parameters.AddWithValue("$cupom_id", cupomId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // CupomId is filled from the argument rather than a column, since every row already
            // matches it.
            lista.Add(new CupomItem
            {
                Id = r.GetInt32(0),
                CupomId = cupomId,
                ProdutoId = r.GetInt32(1),
                Quantidade = r.GetDecimal(2),
                ValorUnitario = r.GetDecimal(3),
                Subtotal = r.GetDecimal(4),
                Nome = r.IsDBNull(5) ? "" : r.GetString(5),
                CodigoBarras = r.IsDBNull(6) ? "" : r.GetString(6),
                Unidade = r.IsDBNull(7) ? "UN" : r.GetString(7)
            });
        }
        return lista;
    }

    #endregion
}

public sealed class EventoAuditoria
{
    public long Id { get; set; }
    public int? CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public string? Autorizacao { get; set; }
    public string? Motivo { get; set; }
    public string? Referencia { get; set; }
    public int? ProdutoId { get; set; }
    public string? ProdutoNome { get; set; }
    public decimal? Quantidade { get; set; }
    public decimal? Valor { get; set; }
    public decimal? ValorAnterior { get; set; }
    public string? DadosJson { get; set; }
    public int Tentativas { get; set; }
    public bool Enviado { get; set; }
    /// <summary>
    /// Each new instance gets its own GUID string unless the caller overwrites it.
    /// </summary>
    public string Uuid { get; set; } = Guid.NewGuid().ToString();
    public string Tipo { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public string UsuarioNome { get; set; } = string.Empty;
    public string Terminal { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to local time at construction, not the time the event is saved.
    /// </summary>
    public DateTime OcorridoEm { get; set; } = DateTime.Now;
}

public sealed class GarcomFinalizacaoRow
{
    public int Id { get; init; }
    public int ComandaId { get; init; }
    public string? MesaNome { get; init; }
    public string? ComandaNumero { get; init; }
    public string? ClienteNome { get; init; }
    public string? GarcomNome { get; init; }
    public decimal Acrescimo { get; init; }
    public decimal Desconto { get; init; }
    public decimal Taxa { get; init; }
    public decimal Total { get; init; }
    public decimal Troco { get; init; }
    /// <summary>
    /// Both lists start empty, so readers get an empty list rather than null when none are
    /// supplied.
    /// </summary>
    public List<ComandaItem> Itens { get; init; } = new List<ComandaItem>();
    public List<PagamentoItem> Pagamentos { get; init; } = new List<PagamentoItem>();
}

public sealed class ResumoPainel
{
    public decimal VendasHoje { get; set; }
    public int QtdVendasHoje { get; set; }
    public decimal VendasOntemAteAgora { get; set; }
    public int ComandasAbertas { get; set; }
    public decimal ValorComandasAbertas { get; set; }
    public int ProdutosCadastrados { get; set; }
}

public sealed class ClienteRanking
{
    public int Compras { get; set; }
    public decimal Total { get; set; }
    public DateTime UltimaCompra { get; set; }
    public string Nome { get; set; } = string.Empty;
}

public sealed class PagamentoDoDia
{
    public int Quantidade { get; set; }
    public decimal Total { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
}

/// <summary>Item de venda crediário pendente para EvtaNia (fila local, sync quando online).</summary>
public class VendaCrediarioPendenteRow
{
    public int Id { get; set; }
    public int? CupomId { get; set; }
    public string PayloadJson { get; set; } = "";
    /// <summary>
    /// Defaults match the table: 'N' for a not yet sent row, and "" where created_at or updated_at
    /// come back NULL.
    /// </summary>
    public string Enviado { get; set; } = "N";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
