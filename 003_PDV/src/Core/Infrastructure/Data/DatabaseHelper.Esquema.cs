using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Cria todas as tabelas do banco de dados SQLite se não existirem
        /// </summary>
        public void CriarTabelas()
        {
            // Column migrations and the caixa rebuild have their own inner catches, so their
            // failures are logged and the run goes on; anything else thrown in this block reaches
            // the two outer catch clauses, which log it and rethrow.
            try
            {
                // One connection is shared by the local ColunaExiste helper,
                // CriarTabelaConfigGeral, EnsureUsuariosTableMigration and the statements in this
                // block; the using declaration disposes it when the try block ends, before the
                // module methods further down are called.
                using var connection = new SqliteConnection(_connectionString);
                
                // Função helper para verificar se coluna existe
                bool ColunaExiste(string tabela, string coluna)
                {
                    try
                    {
                        var cmd = connection.CreateCommand();
                        cmd.CommandText = $"PRAGMA table_info({tabela})";
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            // Matching uses string equality, which is exact and case-sensitive,
                            // unlike the printer-column check further down, which ignores case.
                            if (reader.GetString(1) == coluna) return true; // índice 1 é o nome da coluna
                        }
                        return false;
                    }
                    catch
                    {
                        // Any exception while probing is reported as a missing column; the caller
                        // then attempts the ALTER TABLE, and if that fails its own SqliteException
                        // handler logs a warning.
                        return false;
                    }
                }
                
                connection.Open();
                SqlitePragmas.AplicarProducao(connection);
                
                // Criar tabela de configurações gerais
                CriarTabelaConfigGeral(connection);

                // Tabela Produtos
                var cmdProdutos = connection.CreateCommand();
                // The column list already contains impressora_producao, impressora_producao_nome,
                // preco_livre, referencia, numero_sequencial and estoque_quantidade, so on a fresh
                // database the migrations for those columns find them present and do nothing.
                // ocultar_mesas is not listed, so it is added by ALTER TABLE even on a new
                // database. Money amounts and tax rates are stored as TEXT here.
                cmdProdutos.CommandText = @"
                CREATE TABLE IF NOT EXISTS produtos (
                    id INTEGER PRIMARY KEY, nome TEXT, codigo_barras TEXT, ncm TEXT, cest TEXT, unidade TEXT,
                    perc_icms TEXT, perc_pis TEXT, perc_cofins TEXT, perc_ipi TEXT, cst_csosn TEXT, cst_pis TEXT,
                    cst_cofins TEXT, cst_ipi TEXT, valor_unitario TEXT, origem INTEGER, perc_red_bc TEXT,
                    cfop_estadual TEXT, cfop_outro_estado TEXT, cEnq TEXT, pST TEXT, categoria_id TEXT,
                    gerenciar_estoque INTEGER, valor_compra TEXT, status INTEGER, marca_id TEXT,
                    cfop_entrada_estadual TEXT, cfop_entrada_outro_estado TEXT, modBCST TEXT, pMVAST TEXT,
                    pICMSST TEXT, redBCST TEXT, balanca_pdv INTEGER, exportar_balanca INTEGER,
                    referencia_balanca INTEGER, updated_at TEXT, imgApp TEXT, marca TEXT, categoria TEXT, referencia TEXT, numero_sequencial TEXT, estoque_quantidade REAL DEFAULT 0, impressora_producao TEXT, impressora_producao_nome TEXT, preco_livre INTEGER DEFAULT 0
                );";
                cmdProdutos.ExecuteNonQuery();
                
                // Migração: Adicionar colunas de impressora de produção se não existirem
                var cmdCheckColumns = connection.CreateCommand();
                // This first migration reads the column list once and checks both printer columns
                // in a single pass, without going through ColunaExiste.
                cmdCheckColumns.CommandText = "PRAGMA table_info(produtos);";
                bool colunaExisteImpressora = false;
                bool colunaExisteImpressoraNome = false;
                using (var reader = cmdCheckColumns.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var colName = reader.GetString(1);
                        // Names are compared ignoring case, so a column stored as
                        // IMPRESSORA_PRODUCAO counts as present and is not added again.
                        if (string.Equals(colName, "impressora_producao", StringComparison.OrdinalIgnoreCase))
                            colunaExisteImpressora = true;
                        if (string.Equals(colName, "impressora_producao_nome", StringComparison.OrdinalIgnoreCase))
                            colunaExisteImpressoraNome = true;
                    }
                }

                // These two ALTER statements have no try/catch of their own. A failure here
                // reaches the outer handler, which logs it, rethrows and ends the whole schema
                // build.
                if (!colunaExisteImpressora)
                {
                    var cmdAddCol = connection.CreateCommand();
                    cmdAddCol.CommandText = "ALTER TABLE produtos ADD COLUMN impressora_producao TEXT;";
                    cmdAddCol.ExecuteNonQuery();
                }

                if (!colunaExisteImpressoraNome)
                {
                    var cmdAddCol = connection.CreateCommand();
                    cmdAddCol.CommandText = "ALTER TABLE produtos ADD COLUMN impressora_producao_nome TEXT;";
                    cmdAddCol.ExecuteNonQuery();
                }
                
                // Migração: Adicionar preco_livre se não existir
                if (!ColunaExiste("produtos", "preco_livre"))
                {
                    // When the column is added, existing rows read 0 through the DEFAULT clause,
                    // so code reading preco_livre on an upgraded database sees 0 rather than NULL.
                    try
                    {
                        var cmdAdd = connection.CreateCommand();
                        cmdAdd.CommandText = "ALTER TABLE produtos ADD COLUMN preco_livre INTEGER DEFAULT 0;";
                        cmdAdd.ExecuteNonQuery();
                        Logger.Debug("Coluna preco_livre adicionada à tabela produtos", "DatabaseHelper.CriarTabelas");
                    }
                    catch (SqliteException ex)
                    {
                        Logger.Warning($"Erro ao adicionar coluna preco_livre: {ex.Message}", "DatabaseHelper.CriarTabelas");
                    }
                }
                
                // Migração: Adicionar ocultar_mesas se não existir
                if (!ColunaExiste("produtos", "ocultar_mesas"))
                {
                    // Because the CREATE TABLE above omits ocultar_mesas, this branch runs the
                    // first time on new and old databases alike; on later runs ColunaExiste finds
                    // the column and skips it. Existing rows read 0.
                    try
                    {
                        var cmdAdd = connection.CreateCommand();
                        cmdAdd.CommandText = "ALTER TABLE produtos ADD COLUMN ocultar_mesas INTEGER DEFAULT 0;";
                        cmdAdd.ExecuteNonQuery();
                        Logger.Debug("Coluna ocultar_mesas adicionada à tabela produtos", "DatabaseHelper.CriarTabelas");
                    }
                    catch (SqliteException ex)
                    {
                        Logger.Warning($"Erro ao adicionar coluna ocultar_mesas: {ex.Message}", "DatabaseHelper.CriarTabelas");
                    }
                }

                // Índices da tabela produtos
                var cmdIdxProdCodBarras = connection.CreateCommand();
                // Inserting a second product with the same non-NULL barcode fails with a
                // constraint error, while rows with NULL barcodes do not conflict, since SQLite
                // treats NULLs as distinct in unique indexes. If an existing database already
                // holds duplicate barcodes, creating this index throws, and the outer handler logs
                // and rethrows.
                cmdIdxProdCodBarras.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS idx_produtos_codigo_barras ON produtos(codigo_barras);";
                cmdIdxProdCodBarras.ExecuteNonQuery();

                var cmdIdxProdNome = connection.CreateCommand();
                // Built with COLLATE NOCASE, so queries that compare or sort nome under NOCASE can
                // use it; comparisons under the default BINARY collation cannot.
                cmdIdxProdNome.CommandText = "CREATE INDEX IF NOT EXISTS idx_produtos_nome ON produtos(nome COLLATE NOCASE);";
                cmdIdxProdNome.ExecuteNonQuery();

                var cmdIdxProdStatusCat = connection.CreateCommand();
                // Column order matters: the index serves filters on status alone or on status plus
                // categoria_id, but not on categoria_id alone.
                cmdIdxProdStatusCat.CommandText = "CREATE INDEX IF NOT EXISTS idx_produtos_status_categoria ON produtos(status, categoria_id);";
                cmdIdxProdStatusCat.ExecuteNonQuery();

                var cmdIdxProdMarca = connection.CreateCommand();
                cmdIdxProdMarca.CommandText = "CREATE INDEX IF NOT EXISTS idx_produtos_marca ON produtos(marca_id);";
                cmdIdxProdMarca.ExecuteNonQuery();

                var cmdIdxProdBalanca = connection.CreateCommand();
                // Partial index: it holds only rows with exportar_balanca = 1, so it stays small
                // and is used only by queries whose WHERE clause includes exportar_balanca = 1.
                cmdIdxProdBalanca.CommandText = "CREATE INDEX IF NOT EXISTS idx_produtos_balanca ON produtos(exportar_balanca, balanca_pdv) WHERE exportar_balanca = 1;";
                cmdIdxProdBalanca.ExecuteNonQuery();
                
                // Tabela Clientes
                var cmdClientes = connection.CreateCommand();
                // clientes has no enviado column at creation; the migration further down adds it,
                // so new and old databases reach the same shape through the same path.
                cmdClientes.CommandText = @"
                CREATE TABLE IF NOT EXISTS clientes (
                    id INTEGER PRIMARY KEY, razao_social TEXT, nome_fantasia TEXT, cpf_cnpj TEXT, ie TEXT,
                    contribuinte INTEGER, consumidor_final INTEGER, email TEXT, telefone TEXT, cidade_id INTEGER,
                    rua TEXT, cep TEXT, numero TEXT, bairro TEXT, complemento TEXT, status INTEGER,
                    valor_credito TEXT, endereco TEXT, info TEXT
                );";
                cmdClientes.ExecuteNonQuery();

                // Faturas dos clientes (débitos para pagamento pelo cliente)
                var cmdFaturasClientes = connection.CreateCommand();
                cmdFaturasClientes.CommandText = @"
                CREATE TABLE IF NOT EXISTS faturas_clientes (
                    id INTEGER PRIMARY KEY,
                    cliente_id INTEGER NOT NULL,
                    descricao TEXT,
                    referencia TEXT,
                    data_vencimento TEXT,
                    valor_integral REAL NOT NULL DEFAULT 0,
                    valor_juros REAL NOT NULL DEFAULT 0,
                    valor_multa REAL NOT NULL DEFAULT 0,
                    valor_receber REAL NOT NULL DEFAULT 0,
                    tipo_pagamento TEXT,
                    tipo_pagamento_label TEXT,
                    FOREIGN KEY (cliente_id) REFERENCES clientes(id)
                );";
                cmdFaturasClientes.ExecuteNonQuery();

                var cmdIdxFaturasCliente = connection.CreateCommand();
                // A FOREIGN KEY clause does not create an index by itself; this one supports
                // finding a customer's invoices by cliente_id.
                cmdIdxFaturasCliente.CommandText = "CREATE INDEX IF NOT EXISTS idx_faturas_clientes_cliente_id ON faturas_clientes(cliente_id);";
                cmdIdxFaturasCliente.ExecuteNonQuery();
                
                // Migração: Adicionar coluna enviado se não existir
                if (!ColunaExiste("clientes", "enviado"))
                {
                        // Customer rows already on disk read 'S' from this default, while
                        // cupom.enviado defaults to 'N'.
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE clientes ADD COLUMN enviado TEXT DEFAULT 'S';";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna enviado adicionada à tabela clientes", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna enviado em clientes: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // Tabela Emitente
                var cmdEmitente = connection.CreateCommand();
                // emitente keeps a series and a last-issued number for each document type, with
                // separate INTEGER columns for production and homologation. logo is in this list
                // and is also covered by a later migration for older databases.
                cmdEmitente.CommandText = @"
                CREATE TABLE IF NOT EXISTS emitente (
                    id INTEGER PRIMARY KEY, nome TEXT, nome_fantasia TEXT, cpf_cnpj TEXT, aut_xml TEXT, ie TEXT,
                    email TEXT, celular TEXT, status INTEGER, cep TEXT, rua TEXT, numero TEXT, bairro TEXT,
                    complemento TEXT, cidade_id INTEGER, numero_ultima_nfe_producao INTEGER,
                    numero_ultima_nfe_homologacao INTEGER, numero_serie_nfe INTEGER,
                    numero_ultima_nfce_producao INTEGER, numero_ultima_nfce_homologacao INTEGER,
                    numero_serie_nfce INTEGER, numero_ultima_cte_producao INTEGER,
                    numero_ultima_cte_homologacao INTEGER, numero_serie_cte INTEGER,
                    numero_ultima_mdfe_producao INTEGER, numero_ultima_mdfe_homologacao INTEGER,
                    numero_serie_mdfe INTEGER, numero_ultima_nfse INTEGER, numero_serie_nfse INTEGER,
                    csc TEXT, csc_id TEXT, ambiente INTEGER, tributacao TEXT, token_ibpt TEXT,
                    limite_cadastro_empresas INTEGER, perc_ap_cred TEXT, exclusao_icms_pis_cofins INTEGER,
                    observacao_padrao_nfe TEXT, observacao_padrao_nfce TEXT,
                    mensagem_aproveitamento_credito TEXT, dia_vencimento_boleto INTEGER,
                    receber_com_boleto INTEGER, asaas_id TEXT, created_at TEXT, updated_at TEXT, logo TEXT
                );";
                cmdEmitente.ExecuteNonQuery();
                
                // Tabela Cidades
                var cmdCidades = connection.CreateCommand();
                cmdCidades.CommandText = @"
                CREATE TABLE IF NOT EXISTS cidades (
                    id INTEGER PRIMARY KEY, codigo TEXT, nome TEXT, uf TEXT, created_at TEXT, updated_at TEXT, info TEXT
                );";
                cmdCidades.ExecuteNonQuery();
                
                // Tabela Tipos de Pagamento
                var cmdTiposPagamento = connection.CreateCommand();
                // Payment type ids are TEXT keys, matching cupom_pagamento.tipo_pagamento_id,
                // which is TEXT NOT NULL.
                cmdTiposPagamento.CommandText = @"
                CREATE TABLE IF NOT EXISTS tipos_pagamento (
                    id TEXT PRIMARY KEY,
                    nome TEXT
                );";
                cmdTiposPagamento.ExecuteNonQuery();
                
                // Tabela Cupom (Venda/Documento Auxiliar)
                var cmdCupom = connection.CreateCommand();
                // cupom references caixa and historico_nfce, which are created later in this
                // method; SQLite accepts a foreign key to a table that does not exist yet and
                // resolves it only when rows are written. caixa_id, tipo_venda, nfce_id and
                // cpf_cnpj_consumidor are listed here and are also handled by the migrations below
                // for databases created before they existed.
                cmdCupom.CommandText = @"
            CREATE TABLE IF NOT EXISTS cupom (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                data_venda TEXT NOT NULL,
                numero_cupom TEXT,
                subtotal REAL NOT NULL,
                total REAL NOT NULL,
                status TEXT DEFAULT 'FINALIZADA',
                cliente_id INTEGER,
                emitente_id INTEGER,
                caixa_id INTEGER,
                tipo_venda TEXT DEFAULT 'NAO_FISCAL',
                nfce_id INTEGER,
                cpf_cnpj_consumidor TEXT,
                enviado TEXT DEFAULT 'N',
                created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                updated_at TEXT DEFAULT CURRENT_TIMESTAMP,
                FOREIGN KEY (caixa_id) REFERENCES caixa(id),
                FOREIGN KEY (nfce_id) REFERENCES historico_nfce(id)
            );";
                cmdCupom.ExecuteNonQuery();
                
                // Migração: Adicionar colunas se não existirem
                if (!ColunaExiste("cupom", "caixa_id"))
                {
                        // Added without a default, so sales stored before the upgrade read NULL in
                        // caixa_id.
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE cupom ADD COLUMN caixa_id INTEGER;";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna caixa_id adicionada à tabela cupom", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna caixa_id: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // Existing sales read 'NAO_FISCAL' from the default, the same value new rows get
                // when tipo_venda is omitted.
                if (!ColunaExiste("cupom", "tipo_venda"))
                {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE cupom ADD COLUMN tipo_venda TEXT DEFAULT 'NAO_FISCAL';";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna tipo_venda adicionada à tabela cupom", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna tipo_venda: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // Added as a nullable INTEGER; sales stored before the upgrade read NULL here.
                if (!ColunaExiste("cupom", "nfce_id"))
                {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE cupom ADD COLUMN nfce_id INTEGER;";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna nfce_id adicionada à tabela cupom", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna nfce_id: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // Added as nullable TEXT; sales stored before the upgrade read NULL.
                if (!ColunaExiste("cupom", "cpf_cnpj_consumidor"))
                {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE cupom ADD COLUMN cpf_cnpj_consumidor TEXT;";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna cpf_cnpj_consumidor adicionada à tabela cupom", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna cpf_cnpj_consumidor: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // This emitente migration sits among the cupom ones but does not depend on them;
                // it needs only the emitente table created above.
                if (!ColunaExiste("emitente", "logo"))
                {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = "ALTER TABLE emitente ADD COLUMN logo TEXT;";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug("Coluna logo adicionada à tabela emitente", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro SQLite ao adicionar coluna logo em emitente: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                }
                
                // Adicionar novas colunas em produtos se não existirem
                foreach (var colNova in new[] { "referencia", "numero_sequencial" })
                {
                    // Each missing column is added in its own try, so a failure on the first name
                    // does not stop the second.
                    if (!ColunaExiste("produtos", colNova))
                    {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            // Column names come from the fixed array above; for 'referencia' the
                            // statement becomes ALTER TABLE produtos ADD COLUMN referencia TEXT;.
                            cmdAdd.CommandText = $"ALTER TABLE produtos ADD COLUMN {colNova} TEXT;";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug($"Coluna {colNova} adicionada à tabela produtos", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro ao adicionar coluna {colNova} em produtos: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                    }
                }
                
                // Migração: Adicionar estoque_quantidade se não existir
                if (!ColunaExiste("produtos", "estoque_quantidade"))
                {
                    // With REAL DEFAULT 0, products on an upgraded database start at zero stock
                    // rather than NULL.
                    try
                    {
                        var cmdAdd = connection.CreateCommand();
                        cmdAdd.CommandText = "ALTER TABLE produtos ADD COLUMN estoque_quantidade REAL DEFAULT 0;";
                        cmdAdd.ExecuteNonQuery();
                        Logger.Debug("Coluna estoque_quantidade adicionada à tabela produtos", "DatabaseHelper.CriarTabelas");
                    }
                    catch (SqliteException ex)
                    {
                        Logger.Warning($"Erro ao adicionar coluna estoque_quantidade em produtos: {ex.Message}", "DatabaseHelper.CriarTabelas");
                    }
                }
                
                // Criar índices para cupom
                var cmdIndexCaixa = connection.CreateCommand();
                // These cupom indexes come after the cupom migrations, so the columns they cover
                // exist on older databases; creating an index on a missing column would fail and
                // end the run through the outer handler.
                cmdIndexCaixa.CommandText = "CREATE INDEX IF NOT EXISTS idx_cupom_caixa_id ON cupom(caixa_id);";
                cmdIndexCaixa.ExecuteNonQuery();
                
                var cmdIndexTipoVenda = connection.CreateCommand();
                cmdIndexTipoVenda.CommandText = "CREATE INDEX IF NOT EXISTS idx_cupom_tipo_venda ON cupom(tipo_venda);";
                cmdIndexTipoVenda.ExecuteNonQuery();
                
                var cmdIndexNfceId = connection.CreateCommand();
                cmdIndexNfceId.CommandText = "CREATE INDEX IF NOT EXISTS idx_cupom_nfce_id ON cupom(nfce_id);";
                cmdIndexNfceId.ExecuteNonQuery();

                // Tabela TEF transações (rastreia pagamentos TEF no cupom)
                var cmdTef = connection.CreateCommand();
                // A tef_transacao row links a card payment to its sale through cupom_id and, when
                // known, to the payment line through cupom_pagamento_id; payment_uniqueid and
                // payment_status are required, and the order and payment data are kept as JSON
                // text.
                cmdTef.CommandText = @"
                CREATE TABLE IF NOT EXISTS tef_transacao (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    cupom_id INTEGER NOT NULL,
                    cupom_pagamento_id INTEGER,
                    payment_uniqueid INTEGER NOT NULL,
                    payment_status INTEGER NOT NULL,
                    payment_message TEXT,
                    payment_created_at TEXT,
                    payment_order_json TEXT,
                    payment_data_json TEXT,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (cupom_id) REFERENCES cupom(id),
                    FOREIGN KEY (cupom_pagamento_id) REFERENCES cupom_pagamento(id)
                );";
                cmdTef.ExecuteNonQuery();

                var cmdIndexTefCupom = connection.CreateCommand();
                cmdIndexTefCupom.CommandText = "CREATE INDEX IF NOT EXISTS idx_tef_transacao_cupom_id ON tef_transacao(cupom_id);";
                cmdIndexTefCupom.ExecuteNonQuery();
                
                // Tabela CupomItem (Itens da Venda)
                var cmdCupomItens = connection.CreateCommand();
                // quantidade is declared INTEGER, but under SQLite's type affinity a value such as
                // 1.5 is kept as REAL rather than truncated. No FOREIGN KEY clause is declared on
                // this table.
                cmdCupomItens.CommandText = @"
            CREATE TABLE IF NOT EXISTS cupom_itens (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                cupom_id INTEGER NOT NULL,
                produto_id INTEGER NOT NULL,
                quantidade INTEGER NOT NULL,
                valor_unitario REAL NOT NULL,
                subtotal REAL NOT NULL,
                created_at TEXT DEFAULT CURRENT_TIMESTAMP
            );";
                cmdCupomItens.ExecuteNonQuery();

                // Tabela CupomPagamento (Formas de Pagamento da Venda)
                var cmdCupomPagamento = connection.CreateCommand();
                // valor_total and valor_pago are required and troco defaults to 0. The TEF and
                // vencimento columns are not in this CREATE statement, so the migrations below add
                // them on new databases as well as old ones.
                cmdCupomPagamento.CommandText = @"
            CREATE TABLE IF NOT EXISTS cupom_pagamento (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                cupom_id INTEGER NOT NULL,
                tipo_pagamento_id TEXT NOT NULL,
                valor_total REAL NOT NULL,
                valor_pago REAL NOT NULL,
                troco REAL DEFAULT 0,
                created_at TEXT DEFAULT CURRENT_TIMESTAMP
            );";
                cmdCupomPagamento.ExecuteNonQuery();

                // Migração: dados TEF e vencimento dos recebíveis
                string[] colunasNovasCupomPagamento = {
                    "codigo_autorizacao", "nsu_host", "nsu_local", "bandeira", "ultimos_digitos", "payment_uniqueid"
                };
                // Each name is checked on its own, so a run that added only some of these columns
                // is completed the next time this method runs.
                foreach (var col in colunasNovasCupomPagamento)
                {
                    if (!ColunaExiste("cupom_pagamento", col))
                    {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            // The type is chosen per name: payment_uniqueid gets INTEGER, matching
                            // tef_transacao.payment_uniqueid, and the other five get TEXT; for
                            // 'bandeira' the statement is ALTER TABLE cupom_pagamento ADD COLUMN
                            // bandeira TEXT;.
                            cmdAdd.CommandText = $"ALTER TABLE cupom_pagamento ADD COLUMN {col} {(col == "payment_uniqueid" ? "INTEGER" : "TEXT")};";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug($"Coluna {col} adicionada à tabela cupom_pagamento", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro ao adicionar coluna {col}: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                    }
                }
                // vencimento is added as TEXT with no default, so existing payment rows read NULL.
                if (!ColunaExiste("cupom_pagamento", "vencimento"))
                {
                    try
                    {
                        var cmdAdd = connection.CreateCommand();
                        cmdAdd.CommandText = "ALTER TABLE cupom_pagamento ADD COLUMN vencimento TEXT;";
                        cmdAdd.ExecuteNonQuery();
                        Logger.Debug("Coluna vencimento adicionada à tabela cupom_pagamento", "DatabaseHelper.CriarTabelas");
                    }
                    catch (SqliteException ex)
                    {
                        Logger.Warning($"Erro ao adicionar coluna vencimento: {ex.Message}", "DatabaseHelper.CriarTabelas");
                    }
                }

                // Tabela Controle NFC-e (gerencia numeração de NFC-e)
                var cmdControleNfce = connection.CreateCommand();
                // CHECK (id = 1) limits the table to a single row holding the NFC-e series and the
                // last numbers used in production and homologation; an insert with any other id
                // fails the check.
                cmdControleNfce.CommandText = @"
                CREATE TABLE IF NOT EXISTS controle_nfce (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    numero_serie INTEGER NOT NULL DEFAULT 1,
                    numero_ultima_producao INTEGER NOT NULL DEFAULT 0,
                    numero_ultima_homologacao INTEGER NOT NULL DEFAULT 0,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                );";
                cmdControleNfce.ExecuteNonQuery();

                // Inserir registro inicial se não existir
                var cmdInsertControle = connection.CreateCommand();
                // INSERT OR IGNORE makes the seed repeatable: the first run writes series 1 and
                // both counters as 0, and on later runs the existing id 1 makes the insert a
                // no-op, leaving the stored counters as they are.
                cmdInsertControle.CommandText = @"
                INSERT OR IGNORE INTO controle_nfce (id, numero_serie, numero_ultima_producao, numero_ultima_homologacao)
                VALUES (1, 1, 0, 0);";
                cmdInsertControle.ExecuteNonQuery();

                // Tabela Histórico NFC-e (auditoria e controle de notas fiscais)
                var cmdHistoricoNfce = connection.CreateCommand();
                // Ties a fiscal note to its sale by cupom_id. serie, numero_nfce, chave_acesso,
                // valor_total, data_emissao and ambiente are required, and status_envio becomes
                // 'PENDENTE' when no value is supplied.
                cmdHistoricoNfce.CommandText = @"
                CREATE TABLE IF NOT EXISTS historico_nfce (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    cupom_id INTEGER NOT NULL,
                    serie INTEGER NOT NULL,
                    numero_nfce INTEGER NOT NULL,
                    chave_acesso TEXT NOT NULL,
                    numero_protocolo TEXT,
                    valor_total REAL NOT NULL,
                    nome_arquivo_xml TEXT,
                    caminho_arquivo_xml TEXT,
                    status_envio TEXT DEFAULT 'PENDENTE',
                    codigo_status INTEGER,
                    mensagem_status TEXT,
                    data_emissao TEXT NOT NULL,
                    data_autorizacao TEXT,
                    ambiente INTEGER NOT NULL,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (cupom_id) REFERENCES cupom(id)
                );";
                cmdHistoricoNfce.ExecuteNonQuery();

                // Criar índices para otimizar buscas
                var cmdIndexChave = connection.CreateCommand();
                // These two indexes support finding a note by its access key and listing the notes
                // of a sale.
                cmdIndexChave.CommandText = @"
                CREATE INDEX IF NOT EXISTS idx_historico_nfce_chave 
                ON historico_nfce(chave_acesso);";
                cmdIndexChave.ExecuteNonQuery();

                var cmdIndexCupom = connection.CreateCommand();
                cmdIndexCupom.CommandText = @"
                CREATE INDEX IF NOT EXISTS idx_historico_nfce_cupom 
                ON historico_nfce(cupom_id);";
                cmdIndexCupom.ExecuteNonQuery();

                // Migração: tipo de emissão e contingência
                foreach (var (coluna, tipo) in new[] { ("tipo_emissao", "INTEGER DEFAULT 1"), ("dh_cont", "TEXT"), ("x_just", "TEXT") })
                {
                    // Each tuple pairs a column with its full type clause. For ('tipo_emissao',
                    // 'INTEGER DEFAULT 1') the statement is ALTER TABLE historico_nfce ADD COLUMN
                    // tipo_emissao INTEGER DEFAULT 1;, so existing notes read 1, while dh_cont and
                    // x_just read NULL.
                    if (!ColunaExiste("historico_nfce", coluna))
                    {
                        try
                        {
                            var cmdAdd = connection.CreateCommand();
                            cmdAdd.CommandText = $"ALTER TABLE historico_nfce ADD COLUMN {coluna} {tipo};";
                            cmdAdd.ExecuteNonQuery();
                            Logger.Debug($"Coluna {coluna} adicionada à tabela historico_nfce", "DatabaseHelper.CriarTabelas");
                        }
                        catch (SqliteException ex)
                        {
                            Logger.Warning($"Erro ao adicionar coluna {coluna} em historico_nfce: {ex.Message}", "DatabaseHelper.CriarTabelas");
                        }
                    }
                }

                // Tabela Usuarios
                var cmdUsuarios = connection.CreateCommand();
                // usuario_id and empresa_id are separate from the local AUTOINCREMENT id.
                // created_at and updated_at are NOT NULL with no default, so every insert must
                // supply them.
                cmdUsuarios.CommandText = @"
                CREATE TABLE IF NOT EXISTS usuarios (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    usuario_id INTEGER NOT NULL,
                    name TEXT NOT NULL,
                    email TEXT NOT NULL,
                    admin INTEGER NOT NULL DEFAULT 0,
                    notificacao_cardapio INTEGER NOT NULL DEFAULT 0,
                    notificacao_marketplace INTEGER NOT NULL DEFAULT 0,
                    notificacao_ecommerce INTEGER NOT NULL DEFAULT 0,
                    escolher_localidade_venda INTEGER NOT NULL DEFAULT 0,
                    status INTEGER NOT NULL DEFAULT 1,
                    empresa_id INTEGER NOT NULL,
                    empresa_nome TEXT,
                    app_name TEXT,
                    app_description TEXT,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    imagem TEXT,
                    tema_padrao TEXT,
                    finalizacao_pdv TEXT,
                    senha_hash TEXT
                );";
                cmdUsuarios.ExecuteNonQuery();

                // Column upgrades for usuarios are delegated to EnsureUsuariosTableMigration on
                // the same open connection, after the CREATE above has made sure the table exists.
                EnsureUsuariosTableMigration(connection);
                
                // Tabela Caixa (controle de abertura e fechamento)
                // NOTA: Não usar AUTOINCREMENT pois precisamos especificar o ID manualmente nas importações
                var cmdCaixa = connection.CreateCommand();
                // With INTEGER PRIMARY KEY and no AUTOINCREMENT, an explicit id is stored as
                // given, and when id is omitted SQLite assigns one above the current largest id.
                cmdCaixa.CommandText = @"
                CREATE TABLE IF NOT EXISTS caixa (
                    id INTEGER PRIMARY KEY,
                    empresa_id INTEGER NOT NULL,
                    usuario_id INTEGER NOT NULL,
                    valor_abertura TEXT NOT NULL DEFAULT '0.00',
                    conta_empresa_id INTEGER,
                    observacao TEXT,
                    status INTEGER NOT NULL DEFAULT 1,
                    data_fechamento TEXT,
                    valor_fechamento TEXT DEFAULT '0.00',
                    valor_dinheiro TEXT,
                    valor_cheque TEXT,
                    valor_outros TEXT,
                    local_id INTEGER,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                );";
                cmdCaixa.ExecuteNonQuery();
                
                // Migração: Remover AUTOINCREMENT se a tabela foi criada com ele
                // Verificar se a tabela foi criada com AUTOINCREMENT e recriar se necessário
                try
                {
                    // The stored CREATE statement in sqlite_master shows how caixa was defined; a
                    // table created by the statement above has no AUTOINCREMENT, so the rebuild is
                    // skipped.
                    var cmdCheckSchema = connection.CreateCommand();
                    cmdCheckSchema.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='caixa'";
                    // ExecuteScalar returns null when no row matches, and the null-conditional
                    // turns that into a null schema, which the check below skips.
                    var schema = cmdCheckSchema.ExecuteScalar()?.ToString();
                    
                    // The decision to rebuild rests on a plain substring test of the stored SQL
                    // text.
                    if (schema != null && schema.Contains("AUTOINCREMENT"))
                    {
                        Logger.Info("Migrando tabela caixa para remover AUTOINCREMENT", "DatabaseHelper");
                        
                        // Criar tabela temporária sem AUTOINCREMENT
                        var cmdCreateTemp = connection.CreateCommand();
                        // caixa_temp repeats the current caixa columns in the same order as the
                        // CREATE above, because the copy below matches columns by position.
                        cmdCreateTemp.CommandText = @"
                        CREATE TABLE caixa_temp (
                            id INTEGER PRIMARY KEY,
                            empresa_id INTEGER NOT NULL,
                            usuario_id INTEGER NOT NULL,
                            valor_abertura TEXT NOT NULL DEFAULT '0.00',
                            conta_empresa_id INTEGER,
                            observacao TEXT,
                            status INTEGER NOT NULL DEFAULT 1,
                            data_fechamento TEXT,
                            valor_fechamento TEXT DEFAULT '0.00',
                            valor_dinheiro TEXT,
                            valor_cheque TEXT,
                            valor_outros TEXT,
                            local_id INTEGER,
                            created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                            updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                        )";
                        cmdCreateTemp.ExecuteNonQuery();
                        
                        // Copiar dados
                        var cmdCopy = connection.CreateCommand();
                        // INSERT ... SELECT * matches columns by position, not by name, so the old
                        // caixa must have the same number of columns in the same order; if the
                        // counts differ, SQLite raises an error, which the catch below logs as a
                        // warning. The id column is copied as well, so existing cash-register ids
                        // are kept.
                        cmdCopy.CommandText = @"
                        INSERT INTO caixa_temp SELECT * FROM caixa";
                        cmdCopy.ExecuteNonQuery();
                        
                        // Remover tabela antiga
                        var cmdDropOld = connection.CreateCommand();
                        // The old table is dropped only after the copy statement has completed.
                        cmdDropOld.CommandText = "DROP TABLE caixa";
                        cmdDropOld.ExecuteNonQuery();
                        
                        // Renomear tabela temporária
                        var cmdRename = connection.CreateCommand();
                        // After the rename the table is called caixa again and its stored SQL has
                        // no AUTOINCREMENT, so later runs skip this branch.
                        cmdRename.CommandText = "ALTER TABLE caixa_temp RENAME TO caixa";
                        cmdRename.ExecuteNonQuery();
                        
                        Logger.Info("Migração da tabela caixa concluída", "DatabaseHelper");
                    }
                }
                catch (Exception ex)
                {
                    // A failed check or rebuild is logged, and the method goes on with the
                    // remaining tables instead of rethrowing.
                    Logger.Warning($"Erro ao verificar/migrar tabela caixa: {ex.Message}", "DatabaseHelper");
                }

                // Tabela Não Fiscal (registro de valores não fiscais)
                var cmdNaoFiscal = connection.CreateCommand();
                // nao_fiscal keeps an AUTOINCREMENT id, so SQLite does not reuse the ids of
                // deleted rows; ex defaults to 0.
                cmdNaoFiscal.CommandText = @"
                CREATE TABLE IF NOT EXISTS nao_fiscal (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    descricao TEXT NOT NULL,
                    valor REAL NOT NULL,
                    observacao TEXT,
                    codvendedor INTEGER,
                    conta_id INTEGER,
                    tipo_pagamento INTEGER,
                    ex INTEGER DEFAULT 0,
                    created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                );";
                cmdNaoFiscal.ExecuteNonQuery();

                // Índice na tabela nao_fiscal
                var cmdIdxNaoFiscalEx = connection.CreateCommand();
                // Speeds up queries that filter non-fiscal entries on the ex flag.
                cmdIdxNaoFiscalEx.CommandText = "CREATE INDEX IF NOT EXISTS idx_nao_fiscal_ex ON nao_fiscal(ex);";
                cmdIdxNaoFiscalEx.ExecuteNonQuery();
            }
            catch (SqliteException sqlEx)
            {
                // SqliteException is matched first; both catch clauses log the error and use a
                // bare throw, so the caller receives the original exception with its stack trace.
                Logger.Error("Erro SQLite ao criar tabelas", sqlEx, "DatabaseHelper.CriarTabelas");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao criar tabelas", ex, "DatabaseHelper.CriarTabelas");
                // Because of this rethrow, CriarTabelasMesas and the other module methods below
                // run only when the base schema block finished without an unhandled error.
                throw;
            }
            
            // Criar tabelas de mesas após as demais
            CriarTabelasMesas();

            // Criar tabelas de pedidos delivery
            CriarTabelasDelivery();

            // Criar tabelas de listas de preço
            CriarTabelasListaPreco();

            // Tabela de autenticação de usuários
            CriarTabelaAuth();

            // Orçamentos + NF-e
            CriarTabelasOrcamentos();
            // The module methods are called in this fixed order after the shared connection has
            // been disposed, so they run once the base tables above exist.
            CriarTabelasNfe();
            CriarTabelasPizza();
            // GarantirColunasCupomItemPizza runs right after CriarTabelasPizza and after
            // cupom_itens was created in the block above.
            GarantirColunasCupomItemPizza();

            // Auditoria
            CriarTabelaAuditoria();

            // Módulo SNGPC (Anvisa)
            CriarTabelasSngpc();
        }
        
    }
}
