/*
 * Reads sales coupons (cupom), their items and payments, and the emitter record from a SQLite
 * database, opening a short-lived connection from _connectionString in each call.
 * ValidarTransmitirDavParaNfce decides whether a finalized non-fiscal coupon may be converted to
 * NFC-e. It checks the coupon row first, then the full coupon from BuscarCupomCompleto, then the
 * NFC-e history from BuscarHistoricoPorCupom. The unsent-coupon queries share
 * BuscarCupomNaoEnviadosInterno, which fills each coupon's items and payments through
 * BuscarItensCupom and BuscarPagamentosCupom. The dashboard queries summarize sales, and the
 * emitter lookups pick one row with a ranked ORDER BY and LIMIT 1.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Valida se um cupom não fiscal pode ser convertido e transmitido como NFC-e por esta opção.
        /// </summary>
        public (bool sucesso, string mensagem) ValidarTransmitirDavParaNfce(int cupomId)
        {
            // This connection lives only inside this block, so it is closed before
            // BuscarCupomCompleto and BuscarHistoricoPorCupom run their own queries.
            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();

                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT tipo_venda, status
                    FROM cupom
                    WHERE id = $id";

                cmd.Parameters.AddWithValue("$id", cupomId);

                using var reader = cmd.ExecuteReader();

                // An unknown id fails here, before any other check.
                if (!reader.Read())
                {
                    return (false, "Cupom não encontrado.");
                }

                // A NULL tipo_venda is read as NAO_FISCAL, so it passes the next check. A NULL
                // status becomes an empty string and then fails the FINALIZADA check.
                var tipoVenda = reader.IsDBNull(0) ? "NAO_FISCAL" : reader.GetString(0);
                var status = reader.IsDBNull(1) ? "" : reader.GetString(1);

                // Any tipo_venda other than NAO_FISCAL, compared ignoring case, is reported as
                // already converted. This check runs before the status check, so it decides the
                // message for such a coupon.
                if (!string.Equals(tipoVenda, "NAO_FISCAL", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "Este cupom já foi convertido em NFC-e.");
                }

                if (!string.Equals(status, "FINALIZADA", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "Apenas cupons finalizados podem ser transmitidos.");
                }
            }

            // The full coupon is loaded only after the row checks pass. A null result or a null or
            // empty item list stops validation with one message, and a null or empty payment list
            // stops it with another.
            var cupomCompleto = BuscarCupomCompleto(cupomId);

            if (cupomCompleto == null || cupomCompleto.Itens == null || cupomCompleto.Itens.Count == 0)
            {
                return (false, "O cupom não possui itens para emissão fiscal.");
            }

            if (cupomCompleto.Pagamentos == null || cupomCompleto.Pagamentos.Count == 0)
            {
                return (false, "O cupom não possui formas de pagamento registradas.");
            }

            // With no history record the coupon is valid. AUTORIZADO and CONTINGENCIA block it.
            // REJEITADO blocks it only when the record came from contingency. Any other status,
            // including empty, lets it through.
            var historicoExistente = BuscarHistoricoPorCupom(cupomId);

            if (historicoExistente != null)
            {
                var statusHistorico = historicoExistente.StatusEnvio ?? "";

                if (string.Equals(statusHistorico, "AUTORIZADO", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "Este DAV já possui NFC-e autorizada.");
                }

                if (string.Equals(statusHistorico, "CONTINGENCIA", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "Há NFC-e em contingência para este cupom. Transmita pelo Histórico NFC-e.");
                }

                if (string.Equals(statusHistorico, "REJEITADO", StringComparison.OrdinalIgnoreCase))
                {
                    // A rejected record counts as pending contingency when TipoEmissao is 9 or
                    // DhCont has a value, and either one alone is enough. A rejection with
                    // TipoEmissao 1 and no DhCont falls through to success, so it can be sent
                    // again through this option.
                    var contingenciaRejeitada =
                        historicoExistente.TipoEmissao == 9 ||
                        historicoExistente.DhCont.HasValue;

                    if (contingenciaRejeitada)
                    {
                        return (false, "Há NFC-e em contingência pendente para este cupom. Transmita pelo Histórico NFC-e.");
                    }
                }
            }

            // Success carries an empty message, so callers get text only on failure.
            return (true, "");
        }

        #region Buscas para Sincronização

        /// <summary>Últimas N vendas finalizadas (para a tela Início).</summary>
        public List<Domain.Entities.VendaResumo> BuscarUltimasVendas(int limite = 8)
        {
            var lista = new List<Domain.Entities.VendaResumo>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // The client name falls back from razao_social to nome_fantasia to 'Consumidor Final'.
            // NULLIF on the trimmed value makes a blank or whitespace-only name count as missing,
            // and a client row missing from the LEFT JOIN gets the same fallback. Rows are newest
            // first by data_venda and capped at $limite.
            cmd.CommandText = @"
                SELECT c.data_venda, c.total, c.tipo_venda, c.numero_cupom,
                       COALESCE(NULLIF(TRIM(cl.razao_social), ''), NULLIF(TRIM(cl.nome_fantasia), ''), 'Consumidor Final') as cliente
                FROM cupom c
                LEFT JOIN clientes cl ON cl.id = c.cliente_id
                WHERE c.status = 'FINALIZADA'
                ORDER BY c.data_venda DESC
                LIMIT $limite";
            cmd.Parameters.AddWithValue("$limite", limite);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // data_venda is stored as text and parsed with DateTime.Parse. A NULL tipo_venda
                // falls back to NAO_FISCAL and a NULL numero_cupom to an empty string.
                lista.Add(new Domain.Entities.VendaResumo
                {
                    DataVenda = DateTime.Parse(reader.GetString(0)),
                    Total = reader.GetDecimal(1),
                    TipoVenda = reader.IsDBNull(2) ? "NAO_FISCAL" : reader.GetString(2),
                    NumeroCupom = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    ClienteNome = reader.IsDBNull(4) ? "Consumidor Final" : reader.GetString(4)
                });
            }

            return lista;
        }

        /// <summary>Total vendido hoje (cupons finalizados).</summary>
        public decimal TotalVendasHoje()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // date('now', 'localtime') gives today's date in the machine's local time, and
            // date(data_venda) drops the time part, so a sale at 23:59 counts only on its own day.
            // COALESCE turns a SUM over no rows into 0.
            cmd.CommandText = @"
                SELECT COALESCE(SUM(total), 0)
                FROM cupom
                WHERE status = 'FINALIZADA'
                  AND date(data_venda) = date('now', 'localtime')";

            var result = cmd.ExecuteScalar();
            // The scalar is checked for null and DBNull before conversion, and the method returns
            // 0 in both cases.
            return result == null || result == DBNull.Value ? 0 : Convert.ToDecimal(result);
        }

        /// <summary>Formas de pagamento mais usadas nas vendas finalizadas (para a tela Início).</summary>
        public List<Domain.Entities.VendaResumo.FormaPagamentoResumo> BuscarFormasPagamentoUtilizadas(int limite = 8)
        {
            var lista = new List<Domain.Entities.VendaResumo.FormaPagamentoResumo>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // Payments are grouped by tipo_pagamento_id and ranked by total value, highest first.
            // Both ids are cast to INTEGER, so a text id '3' matches numeric id 3. When no
            // tipos_pagamento row matches, the raw id is shown as the name. The query reads
            // cupom_pagamento alone, with no join to cupom, so the coupon's status does not filter
            // these rows.
            cmd.CommandText = @"
                SELECT COALESCE(tp.nome, cp.tipo_pagamento_id) as nome,
                       COUNT(*) as qtd,
                       COALESCE(SUM(cp.valor_total), 0) as total
                FROM cupom_pagamento cp
                LEFT JOIN tipos_pagamento tp ON CAST(tp.id AS INTEGER) = CAST(cp.tipo_pagamento_id AS INTEGER)
                GROUP BY cp.tipo_pagamento_id
                ORDER BY total DESC
                LIMIT $limite";
            cmd.Parameters.AddWithValue("$limite", limite);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(new Domain.Entities.VendaResumo.FormaPagamentoResumo
                {
                    Nome = reader.GetString(0),
                    Quantidade = reader.GetInt32(1),
                    Total = reader.GetDecimal(2)
                });
            }

            return lista;
        }

        /// <summary>
        /// Passing no caixa id drops the caixa filter, so every coupon with enviado = 'N' is
        /// returned, from any caixa or date.
        /// </summary>
        public List<Cupom> BuscarCupomNaoEnviados()
        {
            return BuscarCupomNaoEnviadosInterno(caixaId: null, dataAberturaCaixa: null);
        }

        /// <summary>
        /// Cupons finalizados e ainda não enviados, restritos ao caixa/sessão atual.
        /// Inclui cupons explicitamente vinculados ao caixa e cupons de contingência (caixa_id NULL)
        /// emitidos após a abertura do caixa.
        /// </summary>
        public List<Cupom> BuscarCupomNaoEnviadosDoCaixa(int caixaId, string dataAberturaCaixa)
        {
            // A zero or negative caixa id returns an empty list instead of falling back to the
            // unfiltered query.
            if (caixaId <= 0)
            {
                return new List<Cupom>();
            }

            return BuscarCupomNaoEnviadosInterno(caixaId, dataAberturaCaixa);
        }

        public int ContarCupomNaoEnviadosForaDoCaixa(int caixaId, string dataAberturaCaixa, int usuarioId)
        {
            // A zero or negative caixa id counts nothing, the same guard as in
            // BuscarCupomNaoEnviadosDoCaixa.
            if (caixaId <= 0)
            {
                return 0;
            }

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // Counts unsent coupons that BuscarCupomNaoEnviadosDoCaixa would not return for the
            // same caixa and opening time. IFNULL is needed because c.caixa_id = $caixa_id is NULL
            // when caixa_id is NULL. For such a coupon sold before the opening, the inner
            // expression would be NULL OR false, its NOT would stay NULL, and the row would be
            // dropped. With IFNULL it becomes 0, NOT gives 1, and the row is counted. A
            // $usuario_id of zero or less turns the user filter off.
            cmd.CommandText = @"
                SELECT COUNT(*)
                FROM cupom c
                LEFT JOIN caixa cx ON cx.id = c.caixa_id
                WHERE c.enviado = 'N'
                AND NOT (
                    IFNULL(c.caixa_id = $caixa_id, 0)
                    OR (
                        c.caixa_id IS NULL
                        AND datetime(c.data_venda) >= datetime($data_abertura)
                    )
                )
                AND (
                    $usuario_id <= 0
                    OR cx.usuario_id IS NULL
                    OR cx.usuario_id = $usuario_id
                    OR c.caixa_id IS NULL
                )";
            cmd.Parameters.AddWithValue("$caixa_id", caixaId);
            cmd.Parameters.AddWithValue("$data_abertura", dataAberturaCaixa);
            cmd.Parameters.AddWithValue("$usuario_id", usuarioId);

            // COUNT(*) always yields one row, so the scalar converts directly.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private List<Cupom> BuscarCupomNaoEnviadosInterno(int? caixaId, string dataAberturaCaixa)
        {
            var lista = new List<Cupom>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // The filter is a fixed string chosen in code, and its two values go in as parameters,
            // which are added only when the filter is present. A coupon matches when it belongs to
            // this caixa, or when it has no caixa and was sold at or after the opening.
            var filtroCaixa = caixaId.HasValue
                ? " AND (c.caixa_id = $caixa_id OR (c.caixa_id IS NULL AND datetime(c.data_venda) >= datetime($data_abertura)))"
                : string.Empty;

            cmd.CommandText = @"
                SELECT c.id, c.data_venda, c.numero_cupom, c.subtotal, c.total, c.status,
                       c.caixa_id, cx.usuario_id, c.cliente_id, c.cpf_cnpj_consumidor
                FROM cupom c
                LEFT JOIN caixa cx ON cx.id = c.caixa_id
                WHERE c.enviado = 'N'
                " + filtroCaixa + @"
                ORDER BY c.data_venda";

            if (caixaId.HasValue)
            {
                cmd.Parameters.AddWithValue("$caixa_id", caixaId.Value);
                // A null opening time falls back to midnight today in yyyy-MM-dd 00:00:00 form.
                // Coupons without a caixa from earlier days are then left out.
                cmd.Parameters.AddWithValue("$data_abertura", dataAberturaCaixa ?? DateTime.Today.ToString("yyyy-MM-dd 00:00:00"));
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var cupom = new Cupom
                {
                    Id = reader.GetInt32(0),
                    DataVenda = DateTime.Parse(reader.GetString(1)),
                    NumeroCupom = reader.GetString(2),
                    Subtotal = reader.GetDecimal(3),
                    Total = reader.GetDecimal(4),
                    Status = reader.GetString(5),
                    CaixaId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    UsuarioId = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    ClienteId = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                    CpfCnpjConsumidor = reader.IsDBNull(9) ? null : reader.GetString(9)
                };

                // Items and payments are read through separate connections while this reader is
                // still open, so N coupons cost 2N extra queries.
                cupom.Itens = BuscarItensCupom(cupom.Id);
                cupom.Pagamentos = BuscarPagamentosCupom(cupom.Id);

                lista.Add(cupom);
            }

            return lista;
        }

        public List<CupomItem> BuscarItensCupom(int cupomId)
        {
            var lista = new List<CupomItem>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, produto_id, quantidade, valor_unitario, subtotal, descricao, tamanho_id, sabores_json
                FROM cupom_itens
                WHERE cupom_id = $cupom_id";
            cmd.Parameters.AddWithValue("$cupom_id", cupomId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var item = new CupomItem
                {
                    Id = reader.GetInt32(0),
                    CupomId = cupomId,
                    ProdutoId = reader.GetInt32(1),
                    Quantidade = reader.GetDecimal(2),
                    ValorUnitario = reader.GetDecimal(3),
                    Subtotal = reader.GetDecimal(4),
                    Descricao = reader.IsDBNull(5) ? null : reader.GetString(5),
                    TamanhoId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    SaboresJson = reader.IsDBNull(7) ? null : reader.GetString(7)
                };
                // A non-null Descricao from the item row replaces Nome. When Descricao is NULL,
                // Nome keeps the value the new CupomItem already had.
                item.Nome = item.Descricao ?? item.Nome;

                lista.Add(item);
            }

            return lista;
        }

        public List<CupomPagamento> BuscarPagamentosCupom(int cupomId)
        {
            var lista = new List<CupomPagamento>();

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, tipo_pagamento_id, valor_total, valor_pago, troco, vencimento
                FROM cupom_pagamento
                WHERE cupom_id = $cupom_id";
            cmd.Parameters.AddWithValue("$cupom_id", cupomId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // tipo_pagamento_id is read as text. A vencimento that is NULL, or that
                // DateTime.TryParse cannot parse, becomes null instead of throwing.
                lista.Add(new CupomPagamento
                {
                    Id = reader.GetInt32(0),
                    CupomId = cupomId,
                    TipoPagamentoId = reader.GetString(1),
                    ValorTotal = reader.GetDecimal(2),
                    ValorPago = reader.GetDecimal(3),
                    Troco = reader.GetDecimal(4),
                    Vencimento = reader.IsDBNull(5) ? null : (DateTime.TryParse(reader.GetString(5), out var vc) ? vc : (DateTime?)null)
                });
            }

            return lista;
        }

        #endregion

        #region Buscas para Configurações Fiscais

        /// <summary>Emitente registrado, priorizando a empresa local.</summary>
        public Emitente GetEmitente()
        {
        // ObterEmpresaIdLocal supplies only a preference and no filter is passed. If that id is
        // missing or not positive, the ranking still returns another emitter row.
        int preferId = ObterEmpresaIdLocal();
        return BuscarEmitentePorConsulta(preferId);
    }

        /// <summary>Emitente por id quando disponível (sem fallback reverso, evita misturar CNPJ).</summary>
        public Emitente GetEmitentePorId(int id)
        {
            // A non-positive id returns null without running a query.
            if (id <= 0)
            {
                return null;
            }
            // The id is passed both as preference and as filter, so only that row can come back.
            // When it does not exist the result is null, not another emitter.
            return BuscarEmitentePorConsulta(id, id);
        }

        /// <summary>
        /// Seleciona o emitente mais confiável: 
        /// 1. ID preferido se existe (valor positivo)
        /// 2. O registro mais recente com CNPJ preenchido
        /// 3. O registro mais recente com NOME preenchido
        /// 4. O registro mais recente em geral
        /// </summary>
        private Emitente BuscarEmitentePorConsulta(int preferId, int? filtroId = null)
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            // When $filtro_id is NULL, the WHERE lets every row through. The ORDER BY then ranks
            // them: the preferred id first, then a non-blank cpf_cnpj, then a non-blank nome, then
            // the highest id. For example, with preferId 0, row 7 with a blank cpf_cnpj and row 4
            // with a CNPJ, row 4 wins despite its lower id.
            cmd.CommandText = @"
        SELECT 
            e.id, 
            e.nome, 
            e.nome_fantasia, 
            e.cpf_cnpj, 
            e.aut_xml, 
            e.ie, 
            e.email, 
            e.celular, 
            e.status, 
            e.cep, 
            e.rua, 
            e.numero, 
            e.bairro, 
            e.complemento, 
            e.cidade_id, 
            c.codigo AS cidade_codigo, 
            c.nome AS cidade_nome, 
            c.uf AS cidade_uf,
            e.numero_ultima_nfce_producao, 
            e.numero_ultima_nfce_homologacao, 
            e.numero_serie_nfce, 
            e.csc, 
            e.csc_id, 
            e.ambiente, 
            e.tributacao, 
            e.token_ibpt, 
            e.observacao_padrao_nfce, 
            e.mensagem_aproveitamento_credito, 
            e.created_at, 
            e.updated_at,
            e.logo
        FROM emitente e
        LEFT JOIN cidades c ON e.cidade_id = c.id
        WHERE ($filtro_id IS NULL OR e.id = $filtro_id)
        ORDER BY
            CASE WHEN $prefer_id > 0 AND e.id = $prefer_id THEN 0 ELSE 1 END,
            CASE WHEN TRIM(IFNULL(e.cpf_cnpj, '')) != '' THEN 0 ELSE 1 END,
            CASE WHEN TRIM(IFNULL(e.nome, '')) != '' THEN 0 ELSE 1 END,
            e.id DESC
        LIMIT 1
        ";
            cmd.Parameters.AddWithValue("$prefer_id", preferId);
            // A null filtroId is sent as DBNull.Value so the parameter binds as SQL NULL and
            // $filtro_id IS NULL is true.
            cmd.Parameters.AddWithValue("$filtro_id", (object)filtroId ?? DBNull.Value);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Column mapping is done by MapearEmitenteDoReader. With no matching row the
                // method returns null.
                return MapearEmitenteDoReader(reader);
            }

            return null;
        }

        #endregion
    }
}
