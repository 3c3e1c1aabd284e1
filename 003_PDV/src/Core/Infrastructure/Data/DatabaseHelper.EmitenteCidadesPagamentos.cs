/*
 * Reads and writes the local SQLite records for the single emitente, the city cache, payment types
 * and products, opening a new connection from _connectionString in every method and disposing it
 * on return. Lookups return null when the id is non-positive or no row matches, and map NULL
 * columns to defaults field by field. HidratarCidadeEmitente builds on BuscarCidadePorId, filling
 * in an emitente's city from the cache before document generation. The bulk savers wrap every row
 * in one transaction, and all writes use INSERT OR REPLACE, so saving an existing key overwrites
 * that row instead of failing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Busca a cidade pelo ID na tabela local cidades (cache do IBGE).
        /// </summary>
        public Cidade? BuscarCidadePorId(int cidadeId)
        {
            // A non-positive id short-circuits to null without opening a connection, so callers
            // can pass an unset id directly.
            if (cidadeId <= 0) return null;
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            // LIMIT 1 keeps the lookup to a single row, and the positional ordinals read below
            // follow this column order exactly.
            cmd.CommandText = "SELECT id, codigo, nome, uf, created_at, updated_at, info FROM cidades WHERE id = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", cidadeId);
            using var reader = cmd.ExecuteReader();
            // An id with no cached row yields null rather than an empty Cidade, which
            // HidratarCidadeEmitente then assigns as is.
            if (!reader.Read()) return null;
            // Timestamps are stored as text and parsed with DateTime.TryParse; a NULL column or
            // unparseable text both become default(DateTime) instead of throwing.
            return new Cidade
            {
                Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                Codigo = reader.IsDBNull(1) ? null : reader.GetString(1),
                Nome = reader.IsDBNull(2) ? null : reader.GetString(2),
                Uf = reader.IsDBNull(3) ? null : reader.GetString(3),
                CreatedAt = reader.IsDBNull(4) ? default(DateTime) : (DateTime.TryParse(reader.GetString(4), out var cAt) ? cAt : default(DateTime)),
                UpdatedAt = reader.IsDBNull(5) ? default(DateTime) : (DateTime.TryParse(reader.GetString(5), out var uAt) ? uAt : default(DateTime)),
                Info = reader.IsDBNull(6) ? null : reader.GetString(6)
            };
        }

        /// <summary>
        /// Garante que emitente.Cidade esteja preenchida (Id, Codigo, Uf) para geração de XML/NFCe.
        /// Se Cidade estiver null ou sem Codigo/Uf, busca em cidades por CidadeId na base local.
        /// </summary>
        public void HidratarCidadeEmitente(Emitente? emitente)
        {
            // Null input is accepted and ignored, so callers need not check before hydrating.
            if (emitente == null) return;
            // When a loaded Cidade carries a positive Id but CidadeId is unset, the foreign key is
            // copied from it; an existing CidadeId is left as is even if it differs.
            if (emitente.Cidade != null && emitente.Cidade.Id > 0)
            {
                if (!emitente.CidadeId.HasValue)
                    emitente.CidadeId = emitente.Cidade.Id;
            }
            // A Cidade that already has both Uf and Codigo is kept without touching the database;
            // missing either one forces a reload.
            if (emitente.Cidade != null && !string.IsNullOrWhiteSpace(emitente.Cidade.Uf) && !string.IsNullOrWhiteSpace(emitente.Cidade.Codigo))
                return;
            // The reload needs a positive CidadeId; if the cache has no such row, Cidade becomes
            // null, and with no usable id the object is left unchanged.
            if (emitente.CidadeId.HasValue && emitente.CidadeId.Value > 0)
            {
                emitente.Cidade = BuscarCidadePorId(emitente.CidadeId.Value);
            }
        }

        /// <summary>
        /// Remove todos os registros de emitente exceto o que tem o id informado (canônico).
        /// Deve ser chamado na inicialização para manter apenas um emitente no banco.
        /// </summary>
        public void RemoverEmitentesExceto(int idCanonico)
        {
            // Non-positive ids return early, so this call can never empty the whole emitente
            // table.
            if (idCanonico <= 0) return;
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var cmd = connection.CreateCommand();
            // Deletes every row whose id differs from the one given; when only that row exists,
            // nothing is removed.
            cmd.CommandText = "DELETE FROM emitente WHERE id != $id;";
            cmd.Parameters.AddWithValue("$id", idCanonico);
            cmd.ExecuteNonQuery();
        }

        // Métodos para Emitente
        public void SalvarEmitente(Emitente emitente)
        {
            // Writes the full emitente record in one statement, so any field left unset on the
            // object overwrites the stored value too.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // INSERT OR REPLACE deletes a row that conflicts on a unique key and inserts this one,
            // so every column is rewritten from the object.
            command.CommandText = @"
                INSERT OR REPLACE INTO emitente (
                    id, nome, nome_fantasia, cpf_cnpj, aut_xml, ie, email, celular, status, cep, rua, numero, 
                    bairro, complemento, cidade_id, numero_ultima_nfe_producao, numero_ultima_nfe_homologacao, 
                    numero_serie_nfe, numero_ultima_nfce_producao, numero_ultima_nfce_homologacao, 
                    numero_serie_nfce, numero_ultima_cte_producao, numero_ultima_cte_homologacao, 
                    numero_serie_cte, numero_ultima_mdfe_producao, numero_ultima_mdfe_homologacao, 
                    numero_serie_mdfe, numero_ultima_nfse, numero_serie_nfse, csc, csc_id, ambiente, 
                    tributacao, token_ibpt, limite_cadastro_empresas, perc_ap_cred, exclusao_icms_pis_cofins, 
                    observacao_padrao_nfe, observacao_padrao_nfce, mensagem_aproveitamento_credito, 
                    dia_vencimento_boleto, receber_com_boleto, asaas_id, created_at, updated_at, logo
                ) VALUES (
                    $id, $nome, $nome_fantasia, $cpf_cnpj, $aut_xml, $ie, $email, $celular, $status, $cep, $rua, $numero, 
                    $bairro, $complemento, $cidade_id, $numero_ultima_nfe_producao, $numero_ultima_nfe_homologacao, 
                    $numero_serie_nfe, $numero_ultima_nfce_producao, $numero_ultima_nfce_homologacao, 
                    $numero_serie_nfce, $numero_ultima_cte_producao, $numero_ultima_cte_homologacao, 
                    $numero_serie_cte, $numero_ultima_mdfe_producao, $numero_ultima_mdfe_homologacao, 
                    $numero_serie_mdfe, $numero_ultima_nfse, $numero_serie_nfse, $csc, $csc_id, $ambiente, 
                    $tributacao, $token_ibpt, $limite_cadastro_empresas, $perc_ap_cred, $exclusao_icms_pis_cofins, 
                    $observacao_padrao_nfe, $observacao_padrao_nfce, $mensagem_aproveitamento_credito, 
                    $dia_vencimento_boleto, $receber_com_boleto, $asaas_id, $created_at, $updated_at, $logo
                )";

            // Each nullable reference or value is mapped to DBNull so the column stores SQL NULL;
            // Status, Ambiente and LimiteCadastroEmpresas are bound as they are, without that
            // mapping.
            command.Parameters.AddWithValue("$id", emitente.Id);
            command.Parameters.AddWithValue("$nome", emitente.Nome ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$nome_fantasia", emitente.NomeFantasia ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$cpf_cnpj", emitente.CpfCnpj ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$aut_xml", emitente.AutXml ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ie", emitente.Ie ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$email", emitente.Email ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$celular", emitente.Celular ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$status", emitente.Status);
            command.Parameters.AddWithValue("$cep", emitente.Cep ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$rua", emitente.Rua ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero", emitente.Numero ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$bairro", emitente.Bairro ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$complemento", emitente.Complemento ?? (object)DBNull.Value);
            // CidadeId is the key HidratarCidadeEmitente later uses to reload the city from the
            // cidades table.
            command.Parameters.AddWithValue("$cidade_id", emitente.CidadeId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_nfe_producao", emitente.NumeroUltimaNfeProducao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_nfe_homologacao", emitente.NumeroUltimaNfeHomologacao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_serie_nfe", emitente.NumeroSerieNfe ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_nfce_producao", emitente.NumeroUltimaNfceProducao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_nfce_homologacao", emitente.NumeroUltimaNfceHomologacao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_serie_nfce", emitente.NumeroSerieNfce ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_cte_producao", emitente.NumeroUltimaCteProducao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_cte_homologacao", emitente.NumeroUltimaCteHomologacao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_serie_cte", emitente.NumeroSerieCte ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_mdfe_producao", emitente.NumeroUltimaMdfeProducao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_mdfe_homologacao", emitente.NumeroUltimaMdfeHomologacao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_serie_mdfe", emitente.NumeroSerieMdfe ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_ultima_nfse", emitente.NumeroUltimaNfse ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$numero_serie_nfse", emitente.NumeroSerieNfse ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$csc", emitente.Csc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$csc_id", emitente.CscId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ambiente", emitente.Ambiente);
            command.Parameters.AddWithValue("$tributacao", emitente.Tributacao ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$token_ibpt", emitente.TokenIbpt ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$limite_cadastro_empresas", emitente.LimiteCadastroEmpresas);
            command.Parameters.AddWithValue("$perc_ap_cred", emitente.PercApCred ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$exclusao_icms_pis_cofins", emitente.ExclusaoIcmsPisCofins ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$observacao_padrao_nfe", emitente.ObservacaoPadraoNfe ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$observacao_padrao_nfce", emitente.ObservacaoPadraoNfce ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$mensagem_aproveitamento_credito", emitente.MensagemAproveitamentoCredito ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$dia_vencimento_boleto", emitente.DiaVencimentoBoleto ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$receber_com_boleto", emitente.ReceberComBoleto ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$asaas_id", emitente.AsaasId ?? (object)DBNull.Value);
            // An unset timestamp (default DateTime) is stored as NULL; any other is written as
            // fixed-width text with a 24-hour clock, which BuscarCidadePorId-style TryParse reads
            // back.
            command.Parameters.AddWithValue("$created_at", emitente.CreatedAt == default ? (object)DBNull.Value : emitente.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("$updated_at", emitente.UpdatedAt == default ? (object)DBNull.Value : emitente.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("$logo", emitente.Logo ?? (object)DBNull.Value);

            // Nothing is returned; a failing constraint or SQL error surfaces as an exception from
            // this call.
            command.ExecuteNonQuery();
        }

        // Métodos para Cidades
        public void SalvarCidades(List<Cidade> cidades)
        {
            // A null list throws when the loop starts; an empty one opens and commits a
            // transaction with no writes.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // All rows share one transaction; if any insert throws, the using disposal rolls back
            // every row written so far, so the cache is replaced all at once or not at all.
            using var transaction = connection.BeginTransaction();

            foreach (var cidade in cidades)
            {
                // A fresh command per row keeps each row's parameters separate; reusing one
                // command would collide on the already added parameter names.
                var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT OR REPLACE INTO cidades (
                        id, codigo, nome, uf, created_at, updated_at, info
                    ) VALUES (
                        $id, $codigo, $nome, $uf, $created_at, $updated_at, $info
                    )";

                // The city's own Id is written as the key, so reloading the same list overwrites
                // rows instead of duplicating them.
                command.Parameters.AddWithValue("$id", cidade.Id);
                command.Parameters.AddWithValue("$codigo", cidade.Codigo ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$nome", cidade.Nome ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$uf", cidade.Uf ?? (object)DBNull.Value);
                // CreatedAt and UpdatedAt are nullable here; a null date becomes SQL NULL,
                // otherwise the same text format as the emitente timestamps.
                command.Parameters.AddWithValue("$created_at", cidade.CreatedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$updated_at", cidade.UpdatedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$info", cidade.Info ?? (object)DBNull.Value);

                command.ExecuteNonQuery();
            }

            // Nothing is visible to other connections until this commit runs.
            transaction.Commit();
        }

        // Métodos para Tipos de Pagamento
        public void SalvarTiposPagamento(List<TipoPagamento> tiposPagamento)
        {
            // Same all-or-nothing pattern as SalvarCidades: one transaction, rolled back on
            // disposal unless the commit below is reached.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // Salva todos os tipos de pagamento
            foreach (var tipoPagamento in tiposPagamento)
            {
                // The check runs on the text form of Id, so a value of 0 still produces "0" and is
                // written.
                if (!string.IsNullOrWhiteSpace(tipoPagamento.Id.ToString()))
                {
                    var command = connection.CreateCommand();
                    command.CommandText = @"
                        INSERT OR REPLACE INTO tipos_pagamento (id, nome) 
                        VALUES ($id, $nome)";

                    // The id is bound as text, which GetTiposPagamento reads back with GetString
                    // and parses into an int.
                    command.Parameters.AddWithValue("$id", tipoPagamento.Id.ToString());
                    // Rows are written with INSERT OR REPLACE, so a type whose id already exists
                    // has its nome replaced.
                    command.Parameters.AddWithValue("$nome", tipoPagamento.Nome ?? (object)DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }

            // Types already in the table but absent from the list are kept; this method only adds
            // or overwrites.
            transaction.Commit();
        }

        /// <summary>
        /// Returns an empty list, not null, when the table has no rows.
        /// </summary>
        public List<TipoPagamento> GetTiposPagamento()
        {
            var tiposPagamento = new List<TipoPagamento>();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT id, nome FROM tipos_pagamento ORDER BY id";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL id is read as "0" so the int parse below always gets a string.
                var idStr = reader.IsDBNull(0) ? "0" : reader.GetString(0);
                // A NULL nome becomes an empty string, so callers never receive a null Nome from
                // this method.
                var nome = reader.IsDBNull(1) ? "" : reader.GetString(1);
                // Ids that do not parse as an int, such as "abc", become 0, so several bad rows
                // can share id 0 in the result.
                int id = int.TryParse(idStr, out int result) ? result : 0;

                tiposPagamento.Add(new TipoPagamento
                {
                    Id = id,
                    Nome = nome ?? ""
                });
            }

            return tiposPagamento;
        }

        // ==================== MÉTODOS PARA PRODUTOS ====================

        /// <summary>
        /// Busca um produto por ID
        /// </summary>
        public Produto BuscarProdutoPorId(int id)
        {
            // Returns null, not an empty Produto, when no row has the id.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Runs on the same open connection before the SELECT, which reads variacao_modelo_id
            // and preco_livre.
            EnsureProdutosVariacaoColumns(connection);

            var command = connection.CreateCommand();
            // COALESCE fills unidade with 'UN' and estoque_quantidade, grade and preco_livre with
            // 0 in SQL, so those columns rarely reach the IsDBNull fallbacks below.
            command.CommandText = @"
                    SELECT id, nome, codigo_barras, valor_unitario,
                           COALESCE(unidade, 'UN') as unidade,
                           balanca_pdv, referencia_balanca,
                           referencia, numero_sequencial,
                           COALESCE(estoque_quantidade, 0) as estoque_quantidade,
                           gerenciar_estoque, imgApp,
                           COALESCE(grade, 0) as grade, str_grade, referencia_grade,
                           variacao_modelo_id, COALESCE(preco_livre, 0) as preco_livre
                    FROM produtos
                    WHERE id = $id";
            // The reader uses positional ordinals 0 to 16 in this SELECT's order, so adding or
            // moving a column means renumbering every GetXxx call.
            command.Parameters.AddWithValue("$id", id);

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Stock management and quantity are read first because both decide whether Estoque
                // is built.
                var gerenciarEstoque = reader.IsDBNull(10) ? 0 : reader.GetInt32(10);
                // Column 9 is read as decimal; a stored quantity of 3 becomes 3.0m.
                var quantidadeEstoque = reader.IsDBNull(9) ? 0.0m : reader.GetDecimal(9);
                // Estoque is set only when gerenciar_estoque is exactly 1; any other value, such
                // as 0 or 2, leaves it null even if a quantity is stored. ValorUnitario is kept as
                // text and defaults to "0".
                return new Produto
                {
                    Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                    Nome = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    CodigoBarras = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    ValorUnitario = reader.IsDBNull(3) ? "0" : reader.GetString(3),
                    Unidade = reader.IsDBNull(4) ? "UN" : reader.GetString(4),
                    BalancaPdv = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    ReferenciaBalanca = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                    Referencia = reader.IsDBNull(7) ? null : reader.GetString(7),
                    NumeroSequencial = reader.IsDBNull(8) ? null : reader.GetString(8),
                    GerenciarEstoque = gerenciarEstoque,
                    Estoque = gerenciarEstoque == 1 ? new EstoqueProduto { Quantidade = quantidadeEstoque } : null,
                    ImgApp = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Grade = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                    StrGrade = reader.IsDBNull(13) ? null : reader.GetString(13),
                    ReferenciaGrade = reader.IsDBNull(14) ? null : reader.GetString(14),
                    VariacaoModeloId = reader.IsDBNull(15) ? (int?)null : reader.GetInt32(15),
                    PrecoLivre = reader.IsDBNull(16) ? 0 : reader.GetInt32(16)
                };
            }
            // Reached when the id matches no product, including non-positive ids, which are not
            // checked before the query.
            return null;
        }
    }
}
