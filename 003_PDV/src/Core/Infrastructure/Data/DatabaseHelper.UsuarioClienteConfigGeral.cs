/*
 * Reads and writes a local SQLite database for users, clients, the general PDV configuration and
 * cupom item columns. Most public methods open their own connection from _connectionString.
 * CriarTabelaConfigGeral and the private column helpers instead work on a connection the caller
 * passes in. Client duplicate checks run BuscarConflitoCliente, which tries a document match and
 * then a phone match; both go through BuscarClientePorCampoNormalizado and LerClienteDoReader.
 * Configuration is upserted by id and read back as the row with the highest id, and
 * ObterEmpresaIdLocal falls back from that row to the usuarios table. User and client rows are
 * mapped by fixed column position, while configuration rows are mapped by column name.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using System;
using System.IO;
using System.Text.Json;
using PDV.Core.Shared;

#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type
#pragma warning disable CS8604 // Possible null reference argument

namespace PDV.Core.Infrastructure.Data
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Maps one row by fixed position, so the caller's SELECT must list its eighteen columns in
        /// exactly this order: ordinals 13 and 14 hold the dates and 15 to 17 the image, theme and
        /// finalization fields. Each NULL gets a default instead of throwing. Status defaults to 1,
        /// not 0, and the text company and app fields stay null rather than empty.
        /// </summary>
        private static Usuario LerUsuario(SqliteDataReader reader)
        {
            var usuario = new Usuario
            {
                Id                     = reader.IsDBNull(0) ? 0          : reader.GetInt32(0),
                Name                   = reader.IsDBNull(1) ? ""         : reader.GetString(1),
                Email                  = reader.IsDBNull(2) ? ""         : reader.GetString(2),
                Admin                  = reader.IsDBNull(3) ? 0          : reader.GetInt32(3),
                NotificacaoCardapio    = reader.IsDBNull(4) ? 0          : reader.GetInt32(4),
                NotificacaoMarketplace = reader.IsDBNull(5) ? 0          : reader.GetInt32(5),
                NotificacaoEcommerce   = reader.IsDBNull(6) ? 0          : reader.GetInt32(6),
                EscolherLocalidadeVenda= reader.IsDBNull(7) ? 0          : reader.GetInt32(7),
                Status                 = reader.IsDBNull(8) ? 1          : reader.GetInt32(8),
                EmpresaId              = reader.IsDBNull(9) ? 0          : reader.GetInt32(9),
                EmpresaNome            = reader.IsDBNull(10) ? null      : reader.GetString(10),
                AppName                = reader.IsDBNull(11) ? null      : reader.GetString(11),
                AppDescription         = reader.IsDBNull(12) ? null      : reader.GetString(12),
                Imagem                 = reader.IsDBNull(15) ? null      : reader.GetString(15),
                TemaPadrao             = reader.IsDBNull(16) ? null      : reader.GetString(16),
                FinalizacaoPdv         = reader.IsDBNull(17) ? null      : reader.GetString(17)
            };

            // Dates are stored as text and parsed with the current culture. A NULL or unparseable
            // value leaves CreatedAt or UpdatedAt at whatever the Usuario constructor set, with no
            // error raised.
            if (!reader.IsDBNull(13) && DateTime.TryParse(reader.GetString(13), out var ca))
                usuario.CreatedAt = ca;
            if (!reader.IsDBNull(14) && DateTime.TryParse(reader.GetString(14), out var ua))
                usuario.UpdatedAt = ua;

            // Compatibilidade com código legado
            usuario.UsuarioId = usuario.Id;

            return usuario;
        }

        /// <summary>
        /// Reports whether a local account with a password hash exists for the email; rows with a
        /// NULL senha_hash do not count, so the method can be true only for users that have a
        /// stored hash.
        /// </summary>
        public bool ExisteUsuarioLocal(string email)
        {
            try
            {
                // CriarTabelaAuth runs before the query on every call, so the SELECT below can
                // assume the usuarios table is there.
                CriarTabelaAuth();
                using var cn = new SqliteConnection(_connectionString);
                cn.Open();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE email = $email COLLATE NOCASE AND senha_hash IS NOT NULL";
                cmd.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Produces the SHA-256 digest of the UTF-8 bytes of the text as lowercase hexadecimal. The
        /// result is always 64 characters, whatever the input length. A null argument would fail in
        /// GetBytes.
        /// </summary>
        private static string GerarHash(string texto)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(texto));
            return Convert.ToHexString(bytes).ToLower();
        }

        public Cliente? BuscarClientePorDocumento(string? cpfCnpj, int? ignorarId = null)
        {
            // Values whose normalized form has fewer than 11 characters return null without
            // touching the database. A 10-character result, for example, never reaches the query.
            var doc = ClienteFormatacao.SomenteDigitos(cpfCnpj);
            if (doc.Length < 11)
                return null;

            return BuscarClientePorCampoNormalizado(SqlDocNormalizado, doc, ignorarId);
        }

        public Cliente? BuscarClientePorTelefone(string? telefone, int? ignorarId = null)
        {
            // The phone threshold is 10 characters, one less than the document threshold above.
            // Shorter values return null without a query.
            var tel = ClienteFormatacao.SomenteDigitos(telefone);
            if (tel.Length < 10)
                return null;

            return BuscarClientePorCampoNormalizado(SqlTelNormalizado, tel, ignorarId);
        }

        /// <summary>
        /// Thin wrapper over BuscarConflitoCliente that discards the flag saying which field
        /// matched.
        /// </summary>
        public Cliente? BuscarClienteDuplicado(Cliente cliente, int? ignorarId = null)
        {
            var conflito = BuscarConflitoCliente(cliente, ignorarId);
            return conflito?.Conflito;
        }

        /// <summary>
        /// Returns null when cliente is null or nothing matches. The document is checked first, so
        /// a client matching by both document and phone is reported with PorDocumento = true, and
        /// the phone lookup is then skipped.
        /// </summary>
        public (Cliente? Conflito, bool PorDocumento)? BuscarConflitoCliente(Cliente cliente, int? ignorarId = null)
        {
            if (cliente == null)
                return null;

            var porDoc = BuscarClientePorDocumento(cliente.CpfCnpj, ignorarId);
            if (porDoc != null)
                return (porDoc, true);

            var porTel = BuscarClientePorTelefone(cliente.Telefone, ignorarId);
            if (porTel != null)
                return (porTel, false);

            return null;
        }

        /// <summary>
        /// sqlCampo is a SQL expression pasted into the WHERE clause, while the compared value and
        /// the excluded id go in as parameters. The caller's normalized value must match the form
        /// that expression produces from the stored column.
        /// </summary>
        private Cliente? BuscarClientePorCampoNormalizado(string sqlCampo, string valor, int? ignorarId)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The column list must stay in the order LerClienteDoReader reads by position. LIMIT 1
            // without ORDER BY returns whichever matching row SQLite finds first.
            cmd.CommandText = $@"
                SELECT id, razao_social, nome_fantasia, cpf_cnpj, ie, contribuinte, consumidor_final,
                       email, telefone, cidade_id, rua, cep, numero, bairro, complemento, status,
                       valor_credito, endereco, info
                FROM clientes
                WHERE {sqlCampo} = $val
                  AND ($ignorar IS NULL OR id <> $ignorar)
                LIMIT 1;";
            cmd.Parameters.AddWithValue("$val", valor);
            // A null ignorarId is sent as DBNull, making "$ignorar IS NULL" true so no row is
            // excluded. With ignorarId = 7, client 7 is skipped, which lets an edited client avoid
            // matching itself.
            cmd.Parameters.AddWithValue("$ignorar", (object?)ignorarId ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            return LerClienteDoReader(reader);
        }

        /// <summary>
        /// Position-based mapping that pairs with the SELECT in BuscarClientePorCampoNormalizado.
        /// NULL integers become 0, except CidadeId which stays null. ValorCredito is read as text.
        /// </summary>
        private static Cliente LerClienteDoReader(SqliteDataReader reader)
        {
            return new Cliente
            {
                Id              = reader.IsDBNull(0)  ? 0  : reader.GetInt32(0),
                RazaoSocial     = reader.IsDBNull(1)  ? null : reader.GetString(1),
                NomeFantasia    = reader.IsDBNull(2)  ? null : reader.GetString(2),
                CpfCnpj         = reader.IsDBNull(3)  ? null : reader.GetString(3),
                Ie              = reader.IsDBNull(4)  ? null : reader.GetString(4),
                Contribuinte    = reader.IsDBNull(5)  ? 0   : reader.GetInt32(5),
                ConsumidorFinal = reader.IsDBNull(6)  ? 0   : reader.GetInt32(6),
                Email           = reader.IsDBNull(7)  ? null : reader.GetString(7),
                Telefone        = reader.IsDBNull(8)  ? null : reader.GetString(8),
                CidadeId        = reader.IsDBNull(9)  ? (int?)null : reader.GetInt32(9),
                Rua             = reader.IsDBNull(10) ? null : reader.GetString(10),
                Cep             = reader.IsDBNull(11) ? null : reader.GetString(11),
                Numero          = reader.IsDBNull(12) ? null : reader.GetString(12),
                Bairro          = reader.IsDBNull(13) ? null : reader.GetString(13),
                Complemento     = reader.IsDBNull(14) ? null : reader.GetString(14),
                Status          = reader.IsDBNull(15) ? 0   : reader.GetInt32(15),
                ValorCredito    = reader.IsDBNull(16) ? null : reader.GetString(16),
                Endereco        = reader.IsDBNull(17) ? null : reader.GetString(17),
                Info            = reader.IsDBNull(18) ? null : reader.GetString(18),
            };
        }

        // -Config-Geral---------------------------------------

        public void CriarTabelaConfigGeral(SqliteConnection connection)
        {
            // Uses the caller's connection without opening or disposing it, so the connection must
            // already be open. IF NOT EXISTS makes repeated calls harmless and leaves an existing
            // table's columns unchanged.
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS config_geral (
                    id                          INTEGER PRIMARY KEY,
                    empresa_id                  INTEGER NOT NULL,
                    senha_manipula_valor        TEXT,
                    balanca_digito_verificador  TEXT,
                    agrupar_itens               INTEGER,
                    abrir_modal_cartao          INTEGER,
                    modelo                      TEXT,
                    alerta_sonoro               INTEGER,
                    cabecalho_pdv               INTEGER,
                    ticket_troca                INTEGER,
                    mensagem_ticket_troca       TEXT,
                    definir_vendedor_pdv        INTEGER,
                    impressao_sem_janela_cupom  INTEGER,
                    documento_pdv               TEXT,
                    numero_inicial_comanda      INTEGER,
                    numero_final_comanda        INTEGER,
                    margem_lateral_impressao    INTEGER,
                    tipos_pagamento_pdv         TEXT,
                    tipo_comissao               TEXT,
                    mercadopago_public_key_pix  TEXT,
                    mercadopago_access_token_pix TEXT,
                    updated_at                  TEXT
                );";
            cmd.ExecuteNonQuery();
        }

        public void SalvarConfigGeral(ConfigGeral config)
        {
            // A null config is ignored silently. Any database error below is logged and swallowed,
            // so callers get no signal that the save failed.
            if (config == null) return;
            try
            {
                // This method does not create config_geral. If the table is missing, the INSERT
                // throws and only the log records it.
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                var cmd = conn.CreateCommand();
                // Upsert keyed on id: a new id inserts a row, and an existing id overwrites every
                // column with the incoming values. A null property therefore clears the stored
                // value instead of keeping it.
                cmd.CommandText = @"
                    INSERT INTO config_geral (
                        id, empresa_id, senha_manipula_valor, balanca_digito_verificador,
                        agrupar_itens, abrir_modal_cartao, modelo, alerta_sonoro,
                        cabecalho_pdv, ticket_troca, mensagem_ticket_troca,
                        definir_vendedor_pdv, impressao_sem_janela_cupom,
                        documento_pdv, numero_inicial_comanda, numero_final_comanda,
                        margem_lateral_impressao, tipos_pagamento_pdv, tipo_comissao,
                        mercadopago_public_key_pix, mercadopago_access_token_pix, updated_at
                    )
                    VALUES (
                        @id, @empresa_id, @senha_manipula_valor, @balanca_digito_verificador,
                        @agrupar_itens, @abrir_modal_cartao, @modelo, @alerta_sonoro,
                        @cabecalho_pdv, @ticket_troca, @mensagem_ticket_troca,
                        @definir_vendedor_pdv, @impressao_sem_janela_cupom,
                        @documento_pdv, @numero_inicial_comanda, @numero_final_comanda,
                        @margem_lateral_impressao, @tipos_pagamento_pdv, @tipo_comissao,
                        @mercadopago_public_key_pix, @mercadopago_access_token_pix, @updated_at
                    )
                    ON CONFLICT(id) DO UPDATE SET
                        empresa_id                  = excluded.empresa_id,
                        senha_manipula_valor        = excluded.senha_manipula_valor,
                        balanca_digito_verificador  = excluded.balanca_digito_verificador,
                        agrupar_itens               = excluded.agrupar_itens,
                        abrir_modal_cartao          = excluded.abrir_modal_cartao,
                        modelo                      = excluded.modelo,
                        alerta_sonoro               = excluded.alerta_sonoro,
                        cabecalho_pdv               = excluded.cabecalho_pdv,
                        ticket_troca                = excluded.ticket_troca,
                        mensagem_ticket_troca       = excluded.mensagem_ticket_troca,
                        definir_vendedor_pdv        = excluded.definir_vendedor_pdv,
                        impressao_sem_janela_cupom  = excluded.impressao_sem_janela_cupom,
                        documento_pdv               = excluded.documento_pdv,
                        numero_inicial_comanda      = excluded.numero_inicial_comanda,
                        numero_final_comanda        = excluded.numero_final_comanda,
                        margem_lateral_impressao    = excluded.margem_lateral_impressao,
                        tipos_pagamento_pdv         = excluded.tipos_pagamento_pdv,
                        tipo_comissao               = excluded.tipo_comissao,
                        mercadopago_public_key_pix  = excluded.mercadopago_public_key_pix,
                        mercadopago_access_token_pix = excluded.mercadopago_access_token_pix,
                        updated_at                  = excluded.updated_at;";

                cmd.Parameters.AddWithValue("@id", config.Id);
                cmd.Parameters.AddWithValue("@empresa_id", config.EmpresaId);
                // Each nullable property is sent as DBNull when it has no value, because a null
                // parameter value cannot be bound as SQL NULL.
                cmd.Parameters.AddWithValue("@senha_manipula_valor", (object?)config.SenhaManipulaValor ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@balanca_digito_verificador", (object?)config.BalancaDigitoVerificador ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@agrupar_itens", (object?)config.AgruparItens ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@abrir_modal_cartao", (object?)config.AbrirModalCartao ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@modelo", (object?)config.Modelo ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@alerta_sonoro", (object?)config.AlertaSonoro ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cabecalho_pdv", (object?)config.CabecalhoPdv ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ticket_troca", (object?)config.TicketTroca ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mensagem_ticket_troca", (object?)config.MensagemTicketTroca ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@definir_vendedor_pdv", (object?)config.DefinirVendedorPdv ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@impressao_sem_janela_cupom", (object?)config.ImpressaoSemJanela ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@documento_pdv", (object?)config.DocumentoPdv ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@numero_inicial_comanda", (object?)config.NumeroInicialComanda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@numero_final_comanda", (object?)config.NumeroFinalComanda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@margem_lateral_impressao", (object?)config.MargemLateralImpressao ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tipos_pagamento_pdv", (object?)config.TiposPagamentoPdv ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tipo_comissao", (object?)config.TipoComissao ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mercadopago_public_key_pix", (object?)config.MercadopagoPublicKeyPix ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mercadopago_access_token_pix", (object?)config.MercadopagoAccessTokenPix ?? DBNull.Value);
                // UpdatedAt is stored exactly as the string on the object. No timestamp is
                // generated here.
                cmd.Parameters.AddWithValue("@updated_at", (object?)config.UpdatedAt ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao salvar ConfigGeral no banco local", ex, "DatabaseHelper.SalvarConfigGeral");
            }
        }

        /// <summary>
        /// Returns null in three cases: the table does not exist, it has no rows, or any error
        /// occurs. Errors are logged before returning.
        /// </summary>
        public ConfigGeral? GetConfigGeral()
        {
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                // Verifica se a tabela existe antes de consultar (banco pode ser anterior a essa mudança)
                var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='config_geral';";
                // ExecuteScalar returns null when the sqlite_master query finds no row, so a
                // database created before config_geral existed yields null instead of a "no such
                // table" error.
                if (checkCmd.ExecuteScalar() == null) return null;

                var cmd = conn.CreateCommand();
                // Only the row with the highest id is returned, even if several rows are stored.
                cmd.CommandText = "SELECT * FROM config_geral ORDER BY id DESC LIMIT 1;";
                using var reader = cmd.ExecuteReader();
                if (!reader.Read()) return null;
                return MapearConfigGeral(reader);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao buscar ConfigGeral do banco local", ex, "DatabaseHelper.GetConfigGeral");
                return null;
            }
        }

        /// <summary>
        /// Obtém o empresa_id disponível localmente: config_geral → usuarios
        /// </summary>
        public int ObterEmpresaIdLocal()
        {
            // 1. Tenta config_geral
            var config = GetConfigGeral();
            // An EmpresaId of 0 or less counts as missing, so a config row with empresa_id 0 falls
            // through to the usuarios lookup.
            if (config != null && config.EmpresaId > 0)
                return config.EmpresaId;

            // 2. Tenta usuarios
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='usuarios';";
                // Returns 0 instead of querying when usuarios does not exist yet. Callers treat 0
                // as "no company known".
                if (checkCmd.ExecuteScalar() == null) return 0;

                var cmd = conn.CreateCommand();
                // Takes the first positive empresa_id SQLite returns. With no ORDER BY, rows from
                // different companies give no defined preference.
                cmd.CommandText = "SELECT empresa_id FROM usuarios WHERE empresa_id IS NOT NULL AND empresa_id > 0 LIMIT 1;";
                var result = cmd.ExecuteScalar();
                // Both null (no row) and DBNull are checked. Only a real value reaches
                // Convert.ToInt32.
                if (result == null || result == DBNull.Value) return 0;
                
                return Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, as a warning, and the method still returns
                // 0 rather than rethrowing.
                Logger.Warning($"Erro ao obter empresa_id do banco local: {ex.Message}", "DatabaseHelper.ObterEmpresaIdLocal");
                return 0;
            }
        }

        /// <summary>
        /// Maps by column name through GetOrdinal, so the physical column order of config_geral
        /// does not matter. A column missing from an older table makes GetOrdinal throw, and
        /// GetConfigGeral then logs and returns null.
        /// </summary>
        private static ConfigGeral MapearConfigGeral(SqliteDataReader reader)
        {
            // Local helpers turn NULL into null. Integer flags such as agrupar_itens therefore
            // stay null when unset instead of becoming 0.
            string? GetStr(string col)  { int i = reader.GetOrdinal(col); return reader.IsDBNull(i) ? null : reader.GetString(i); }
            int?    GetInt(string col)  { int i = reader.GetOrdinal(col); return reader.IsDBNull(i) ? null : reader.GetInt32(i); }

            return new ConfigGeral
            {
                Id                      = reader.GetInt32(reader.GetOrdinal("id")),
                EmpresaId               = reader.GetInt32(reader.GetOrdinal("empresa_id")),
                SenhaManipulaValor      = GetStr("senha_manipula_valor"),
                BalancaDigitoVerificador= GetStr("balanca_digito_verificador"),
                AgruparItens            = GetInt("agrupar_itens"),
                AbrirModalCartao        = GetInt("abrir_modal_cartao"),
                Modelo                  = GetStr("modelo"),
                AlertaSonoro            = GetInt("alerta_sonoro"),
                CabecalhoPdv            = GetInt("cabecalho_pdv"),
                TicketTroca             = GetInt("ticket_troca"),
                MensagemTicketTroca     = GetStr("mensagem_ticket_troca"),
                DefinirVendedorPdv      = GetInt("definir_vendedor_pdv"),
                ImpressaoSemJanela      = GetInt("impressao_sem_janela_cupom"),
                DocumentoPdv            = GetStr("documento_pdv"),
                NumeroInicialComanda    = GetInt("numero_inicial_comanda"),
                NumeroFinalComanda      = GetInt("numero_final_comanda"),
                MargemLateralImpressao  = GetInt("margem_lateral_impressao"),
                TiposPagamentoPdv       = GetStr("tipos_pagamento_pdv"),
                TipoComissao            = GetStr("tipo_comissao"),
                MercadopagoPublicKeyPix = GetStr("mercadopago_public_key_pix"),
                MercadopagoAccessTokenPix = GetStr("mercadopago_access_token_pix"),
                UpdatedAt               = GetStr("updated_at"),
            };
        }

        /// <summary>
        /// Picks the display name of a cupom item. A non-blank item_descricao wins, trimmed;
        /// otherwise the product name is returned. For example, "  Pizza G  " becomes "Pizza G",
        /// and a blank description falls back to produto_nome.
        /// </summary>
        internal static string LerNomeItemCupom(SqliteDataReader reader)
        {
            // produto_nome must be in the query. Its GetOrdinal sits outside the try, so a missing
            // column throws to the caller. The product name is returned untrimmed.
            var produto = reader.IsDBNull(reader.GetOrdinal("produto_nome"))
                ? string.Empty
                : reader.GetString(reader.GetOrdinal("produto_nome"));

            try
            {
                // item_descricao exists only in queries that select it; when absent, GetOrdinal
                // throws ArgumentOutOfRangeException, which is caught so the product name is used.
                var iDesc = reader.GetOrdinal("item_descricao");
                if (!reader.IsDBNull(iDesc))
                {
                    var desc = reader.GetString(iDesc);
                    if (!string.IsNullOrWhiteSpace(desc))
                        return desc.Trim();
                }
            }
            catch (ArgumentOutOfRangeException) { }

            return produto;
        }

        /// <summary>
        /// Gets a connection from Conn, disposes it when done, and delegates to the overload below.
        /// </summary>
        public void GarantirColunasCupomItemPizza()
        {
            using var cn = Conn();
            GarantirColunasCupomItemPizza(cn);
        }

        /// <summary>
        /// Each column is added only when absent, so running this on every start is harmless. Rows
        /// that already exist get NULL in the new columns, because ALTER TABLE ADD COLUMN sets no
        /// default here.
        /// </summary>
        private static void GarantirColunasCupomItemPizza(SqliteConnection cn)
        {
            if (!ColunaExisteCupom(cn, "descricao"))
                Exec(cn, "ALTER TABLE cupom_itens ADD COLUMN descricao TEXT;");
            if (!ColunaExisteCupom(cn, "tamanho_id"))
                Exec(cn, "ALTER TABLE cupom_itens ADD COLUMN tamanho_id INTEGER;");
            if (!ColunaExisteCupom(cn, "sabores_json"))
                Exec(cn, "ALTER TABLE cupom_itens ADD COLUMN sabores_json TEXT;");
        }

        private static bool ColunaExisteCupom(SqliteConnection cn, string coluna)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(cupom_itens);";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (r.GetString(1) == coluna) return true;
            return false;
        }
    }
}
