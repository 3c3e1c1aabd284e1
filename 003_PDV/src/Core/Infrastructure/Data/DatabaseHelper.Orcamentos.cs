/*
 * Creates the local schema for quotes: an orcamentos header table, item_orcamentos lines and
 * fatura_orcamentos installments, with each child row tied to its header by orcamento_id. Every
 * statement uses IF NOT EXISTS, so the method can run at each start without error and leaves
 * existing tables as they are, even if their columns differ. All statements run in order on one
 * connection, parent table first, then children, then indexes.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;  
using System.Collections.Generic; // Adicionado para List<>  
using System.Buffers;  
using System.Diagnostics;  
using Microsoft.Data.Sqlite;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {

        /// <summary>
        /// Cria as tabelas para orçamentos e seus itens/faturas.
        /// </summary>
        public void CriarTabelasOrcamentos()
        {
            try
            {
                using (var backendDb = new SqliteConnection(_connectionString))
                {
                    backendDb.Open();

                    // Criar tabela orcamentos
                    var createOrcamentosTable = backendDb.CreateCommand();
                    // Totals, discount and surcharge are REAL and default to 0. sincronizado
                    // starts at 0 for each new row. created_at and updated_at default to SQLite's
                    // CURRENT_TIMESTAMP, which is UTC text in the form YYYY-MM-DD HH:MM:SS.
                    createOrcamentosTable.CommandText = @"
                CREATE TABLE IF NOT EXISTS orcamentos (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    empresa_id INTEGER NOT NULL,
                    cliente_id INTEGER,
                    usuario_id INTEGER,
                    funcionario_id INTEGER,
                    natureza_id INTEGER,
                    valor_total REAL NOT NULL DEFAULT 0,
                    desconto REAL NOT NULL DEFAULT 0,
                    acrescimo REAL NOT NULL DEFAULT 0,
                    forma_pagamento TEXT,
                    tipo_pagamento TEXT,
                    observacao TEXT,
                    pedido_delivery_id INTEGER,
                    tipo_finalizado TEXT,
                    venda_id INTEGER,
                    codigo TEXT,
                    bandeira_cartao TEXT,
                    cnpj_cartao TEXT,
                    cAut_cartao TEXT,
                    descricao_pag_outros TEXT,
                    rascunho INTEGER NOT NULL DEFAULT 0,
                    status INTEGER NOT NULL DEFAULT 0,
                    local_id INTEGER,
                    sincronizado INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                );";
                    createOrcamentosTable.ExecuteNonQuery();

                    // Criar tabela item_orcamentos
                    var createItemOrcamentosTable = backendDb.CreateCommand();
                    // ON DELETE CASCADE removes a header's items when the header is deleted, but
                    // SQLite applies it only on connections where foreign-key enforcement is
                    // turned on.
                    createItemOrcamentosTable.CommandText = @"
                CREATE TABLE IF NOT EXISTS item_orcamentos (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    orcamento_id INTEGER NOT NULL,
                    produto_id INTEGER NOT NULL,
                    variacao_id INTEGER,
                    quantidade REAL NOT NULL,
                    valor REAL NOT NULL,
                    observacao TEXT,
                    cfop INTEGER,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (orcamento_id) REFERENCES orcamentos(id) ON DELETE CASCADE
                );";
                    createItemOrcamentosTable.ExecuteNonQuery();

                    // Criar tabela fatura_orcamentos
                    var createFaturaOrcamentosTable = backendDb.CreateCommand();
                    // Installments reference the header in the same way as the item lines, so
                    // deleting an orcamento also removes its fatura rows under the same
                    // foreign-key condition.
                    createFaturaOrcamentosTable.CommandText = @"
                CREATE TABLE IF NOT EXISTS fatura_orcamentos (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    orcamento_id INTEGER NOT NULL,
                    valor_parcela REAL NOT NULL,
                    tipo_pagamento TEXT,
                    vencimento TEXT,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (orcamento_id) REFERENCES orcamentos(id) ON DELETE CASCADE
                );";
                    createFaturaOrcamentosTable.ExecuteNonQuery();

                    // Criar índices para orcamentos
                    var createOrcamentosEmpresaIdIndex = backendDb.CreateCommand();
                    // Creates one index per lookup column: empresa_id and cliente_id on headers,
                    // and orcamento_id on each child table. The foreign-key checks and cascading
                    // deletes search the child tables by that column.
                    createOrcamentosEmpresaIdIndex.CommandText = "CREATE INDEX IF NOT EXISTS idx_orcamentos_empresa_id ON orcamentos(empresa_id);";
                    createOrcamentosEmpresaIdIndex.ExecuteNonQuery();

                    var createOrcamentosClienteIdIndex = backendDb.CreateCommand();
                    createOrcamentosClienteIdIndex.CommandText = "CREATE INDEX IF NOT EXISTS idx_orcamentos_cliente_id ON orcamentos(cliente_id);";
                    createOrcamentosClienteIdIndex.ExecuteNonQuery();

                    // Criar índices para item_orcamentos
                    var createItemOrcamentosOrcamentoIdIndex = backendDb.CreateCommand();
                    createItemOrcamentosOrcamentoIdIndex.CommandText = "CREATE INDEX IF NOT EXISTS idx_item_orcamentos_orcamento_id ON item_orcamentos(orcamento_id);";
                    createItemOrcamentosOrcamentoIdIndex.ExecuteNonQuery();

                    // Criar índices para fatura_orcamentos
                    var createFaturaOrcamentosOrcamentoIdIndex = backendDb.CreateCommand();
                    createFaturaOrcamentosOrcamentoIdIndex.CommandText = "CREATE INDEX IF NOT EXISTS idx_fatura_orcamentos_orcamento_id ON fatura_orcamentos(orcamento_id);";
                    createFaturaOrcamentosOrcamentoIdIndex.ExecuteNonQuery();

                    Logger.Debug("Tabelas de orçamentos criadas com sucesso", "DatabaseHelper.CriarTabelasOrcamentos");
                }
            }
            catch (Exception ex)
            {
                // Unlike the audit helpers that swallow errors, failures here are logged and then
                // rethrown, so a schema problem stops the caller.
                Logger.Error("Erro ao criar tabelas de orçamentos", ex, "DatabaseHelper.CriarTabelasOrcamentos");
                throw;
            }
        }
    }
}
