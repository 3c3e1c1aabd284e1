/*
 * Persists and reads the PDV's NFC-e data in SQLite: status and CCe sequence on nfe rows, the
 * single numbering-control row (id=1) in controle_nfe, events, number voids (inutilizações),
 * product tax data and operation natures. Every public method opens its own connection through
 * Conn() and disposes it on return, so no connection or transaction is kept between calls.
 * Numbering runs through GetControleNfe, SincronizarControleNfeDoEmitente and DefinirControleNfe,
 * while ObterProximoNumeroNfeValido only proposes a number that RegistrarUltimoNumeroNfe later
 * records. Sync with the web side rests on the enviado flag: rows with 'N' are listed by the
 * NaoEnviad(a)s queries and the Marcar methods set them to 'S'.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.Data
{
    /// <summary>
    /// Persistência das NFC-e no SQLite do PDV: tabelas nfe, nfe_eventos, nfe_inutilizacoes, controle_nfe
    /// e naturezas_operacao, com acesso via Microsoft.Data.Sqlite.
    /// </summary>
    public partial class DatabaseHelper
    {
        // ----- NFe: numeração -----

        /// <summary>Atualiza o status de uma NFC-e (quando só o status muda). Marca o registro como pendente de envio.</summary>
        public void AtualizarNfeStatus(int nfeId, string status)
        {
            // Resetting enviado to 'N' on every status change puts the note back in
            // BuscarNfesNaoEnviadas, but only if the new status is APROVADA, CANCELADA or
            // DENEGADA. It also holds back its events in BuscarEventosNfeNaoEnviados until the
            // note is marked sent again.
            using var cn = Conn();
            Exec(cn, "UPDATE nfe SET status=$status, enviado='N', updated_at=$ua WHERE id=$id;",
                ("$status", status), ("$ua", Agora()), ("$id", nfeId));
        }

        /// <summary>Atualiza a sequência da CCe (incrementada a cada correção autorizada).</summary>
        public void AtualizarSequenciaCce(int nfeId, int sequencia)
        {
            // Unlike AtualizarNfeStatus, this leaves enviado untouched, so a new CCe sequence
            // alone does not re-queue the note for sending.
            using var cn = Conn();
            Exec(cn, "UPDATE nfe SET sequencia_cce=$seq, updated_at=$ua WHERE id=$id;",
                ("$seq", sequencia), ("$ua", Agora()), ("$id", nfeId));
        }

        /// <summary>Retorna o controle global das NFC-e (série única de emissão).</summary>
        public ControleNfce GetControleNfe()
        {
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Only the row with id=1 is read; the control is a single global row covering both
            // environments.
            cmd.CommandText = "SELECT numero_serie, numero_ultima_producao, numero_ultima_homologacao, updated_at FROM controle_nfe WHERE id=1;";
            using var r = cmd.ExecuteReader();
            // When the row is missing, a fresh ControleNfce with its own default values is
            // returned instead of null, so callers always get an object.
            if (!r.Read())
                return new ControleNfce(); // padrão em caso de registro ausente
            return new ControleNfce
            {
                NumeroSerie = r.GetInt32(0),
                NumeroUltimaProducao = r.GetInt32(1),
                NumeroUltimaHomologacao = r.GetInt32(2),
                UpdatedAt = r.IsDBNull(3) ? DateTime.Now : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture),
            };
        }

        /// <summary>Define a série de emissão única e os últimos números de produção e homologação.</summary>
        public void DefinirControleNfe(int serie, int ultimaProducao, int ultimaHomologacao)
        {
            // A series of zero or less is rejected before any write, so the control row can never
            // hold a non-positive series.
            if (serie <= 0) throw new ArgumentException("Série deve ser maior que zero.");
            using var cn = Conn();
            // Negative last numbers are clamped to zero, e.g. ultimaProducao=-3 is stored as 0.
            // The UPDATE targets only id=1, so if that row does not exist nothing is written.
            Exec(cn, @"
                UPDATE controle_nfe SET numero_serie=$serie, numero_ultima_producao=$prod,
                    numero_ultima_homologacao=$hom, updated_at=$ua
                WHERE id=1;",
                ("$serie", serie), ("$prod", Math.Max(0, ultimaProducao)),
                ("$hom", Math.Max(0, ultimaHomologacao)), ("$ua", Agora()));
        }

        /// <summary>
        /// Sincroniza o controle de numeração com os dados do emitente. Sem notas emitidas, adota a série do
        /// emitente; quando a série do controle coincide com a do emitente, avança os últimos números para o maior valor.
        /// </summary>
        public void SincronizarControleNfeDoEmitente(Emitente emitente)
        {
            // A null emitter is ignored silently, leaving the control untouched.
            if (emitente == null) return;
            var atual = GetControleNfe();
            bool semNotas;
            using (var cn = Conn())
            {
                var cmd = cn.CreateCommand();
                // The count covers every note with a positive number in any environment and
                // series, so a single numbered note in either environment prevents adopting the
                // emitter's series.
                cmd.CommandText = "SELECT COUNT(*) FROM nfe WHERE numero > 0;";
                semNotas = Convert.ToInt32(cmd.ExecuteScalar()) == 0;
            }
            // Example: control series 1, no numbered notes, emitter series 2 gives serie=2. With
            // notes already present, or with an emitter series that is null or not positive, the
            // control's current series is kept.
            var serie = semNotas && emitente.NumeroSerieNfe is > 0 ? emitente.NumeroSerieNfe.Value : atual.NumeroSerie;
            // When the emitter has no series, GetValueOrDefault returns serie itself, so
            // mesmaSerie is true and the emitter's last numbers are still merged.
            var mesmaSerie = serie == emitente.NumeroSerieNfe.GetValueOrDefault(serie);
            var prod = atual.NumeroUltimaProducao;
            var hom = atual.NumeroUltimaHomologacao;
            if (mesmaSerie)
            {
                // Numbers only move forward: control 50 and emitter 40 keeps 50; control 50 and
                // emitter 60 becomes 60. A null emitter number counts as 0.
                prod = Math.Max(prod, emitente.NumeroUltimaNfeProducao ?? 0);
                hom = Math.Max(hom, emitente.NumeroUltimaNfeHomologacao ?? 0);
            }
            // Writing is skipped when nothing changed, so updated_at is only touched by a real
            // change.
            if (serie == atual.NumeroSerie && prod == atual.NumeroUltimaProducao && hom == atual.NumeroUltimaHomologacao)
                return;
            DefinirControleNfe(serie, prod, hom);
        }

        /// <summary>Registra o último número usado em uma NFC-e (atualiza o controle de numeração).</summary>
        public void RegistrarUltimoNumeroNfe(bool isProducao, int numero)
        {
            // The column name is interpolated into the SQL, but it can only be one of these two
            // fixed names, never caller text.
            var coluna = isProducao ? "numero_ultima_producao" : "numero_ultima_homologacao";
            using var cn = Conn();
            // SQLite's two-argument MAX keeps the stored value monotonic: stored 10 and numero 8
            // leave 10, while numero 12 stores 12.
            Exec(cn, $"UPDATE controle_nfe SET {coluna}=MAX({coluna}, $n), updated_at=$ua WHERE id=1;",
                ("$n", numero), ("$ua", Agora()));
        }

        /// <summary>
        /// Retorna o próximo número válido da série no ambiente, considerando o controle, as notas já gravadas
        /// e as inutilizações autorizadas.
        /// </summary>
        public int ObterProximoNumeroNfeValido(bool isProducao, int serie)
        {
            // Reads only; no number is reserved here. Two calls before RegistrarUltimoNumeroNfe
            // return the same value.
            var controle = GetControleNfe();
            var ultimo = isProducao ? controle.NumeroUltimaProducao : controle.NumeroUltimaHomologacao;
            // Ambiente 1 is production and 2 is homologation, the same mapping used by the
            // isProducao flag in RegistrarUltimoNumeroNfe.
            var ambiente = isProducao ? 1 : 2;
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Takes the largest of the highest note number and the highest voided final number in
            // this environment and series, each IFNULL'd to 0 so an empty table yields 0 rather
            // than NULL. Only voids with codigo_status 102 count.
            cmd.CommandText = @"
                SELECT MAX(
                    IFNULL((SELECT MAX(numero) FROM nfe WHERE ambiente=$amb AND serie=$serie), 0),
                    IFNULL((SELECT MAX(numero_final) FROM nfe_inutilizacoes
                            WHERE ambiente=$amb AND serie=$serie AND codigo_status=102), 0));";
            P(cmd, "$amb", ambiente); P(cmd, "$serie", serie);
            var maiorUsado = Convert.ToInt32(cmd.ExecuteScalar());
            // Example: control says 10, the highest note is 12 and an authorized void ends at 15,
            // so the result is 16. With everything empty the first number is 1.
            return Math.Max(ultimo, maiorUsado) + 1;
        }

        /* ----- Eventos (cancelamento, carta de correção) ----- */

        public int SalvarNfeEvento(NfeEvento evento)
        {
            // The INSERT and last_insert_rowid() run in one command on the same connection, so
            // ExecuteScalar returns the id of this new row, which is written back into the event.
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO nfe_eventos (nfe_id, tipo, sequencia, texto, protocolo, codigo_status, motivo_status,
                    caminho_xml, data_evento, enviado)
                VALUES ($nfe_id, $tipo, $seq, $texto, $protocolo, $cs, $motivo, $xml, $data, 'N');
                SELECT last_insert_rowid();";
            // Every new event starts with enviado='N' regardless of the object's Enviado value.
            // Null properties become DBNull through P.
            P(cmd, "$nfe_id", evento.NfeId); P(cmd, "$tipo", evento.Tipo); P(cmd, "$seq", evento.Sequencia);
            P(cmd, "$texto", evento.Texto); P(cmd, "$protocolo", evento.Protocolo);
            P(cmd, "$cs", evento.CodigoStatus); P(cmd, "$motivo", evento.MotivoStatus);
            P(cmd, "$xml", evento.CaminhoXml); P(cmd, "$data", FormatarData(evento.DataEvento));
            evento.Id = Convert.ToInt32(cmd.ExecuteScalar());
            return evento.Id;
        }

        /// <summary>
        /// Public wrapper that opens its own connection; the private overload lets code that
        /// already holds a connection reuse it.
        /// </summary>
        public List<NfeEvento> BuscarEventosNfe(int nfeId)
        {
            using var cn = Conn();
            return BuscarEventosNfe(cn, nfeId);
        }

        private static List<NfeEvento> BuscarEventosNfe(SqliteConnection cn, int nfeId)
        {
            var lista = new List<NfeEvento>();
            var cmd = cn.CreateCommand();
            // Ordering by id returns the events in insertion order, oldest first.
            cmd.CommandText = "SELECT * FROM nfe_eventos WHERE nfe_id=$id ORDER BY id;";
            P(cmd, "$id", nfeId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerEvento(r));
            return lista;
        }

        /* ----- Inutilização ----- */

        public int SalvarNfeInutilizacao(NfeInutilizacao inut)
        {
            // Same insert-then-last_insert_rowid pattern as SalvarNfeEvento; the void is stored as
            // pending sync with enviado='N'.
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO nfe_inutilizacoes (serie, numero_inicial, numero_final, justificativa, ambiente, protocolo,
                    codigo_status, motivo_status, caminho_xml, data, enviado)
                VALUES ($serie, $ini, $fim, $just, $amb, $protocolo, $cs, $motivo, $xml, $data, 'N');
                SELECT last_insert_rowid();";
            P(cmd, "$serie", inut.Serie); P(cmd, "$ini", inut.NumeroInicial); P(cmd, "$fim", inut.NumeroFinal);
            P(cmd, "$just", inut.Justificativa); P(cmd, "$amb", inut.Ambiente);
            P(cmd, "$protocolo", inut.Protocolo); P(cmd, "$cs", inut.CodigoStatus);
            P(cmd, "$motivo", inut.MotivoStatus); P(cmd, "$xml", inut.CaminhoXml);
            P(cmd, "$data", FormatarData(inut.Data));
            inut.Id = Convert.ToInt32(cmd.ExecuteScalar());
            return inut.Id;
        }

        public List<NfeInutilizacao> BuscarNfeInutilizacoes()
        {
            var lista = new List<NfeInutilizacao>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Newest first, unlike BuscarNfeInutilizacoesNaoEnviadas, which lists in insertion
            // order.
            cmd.CommandText = "SELECT * FROM nfe_inutilizacoes ORDER BY id DESC;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerInutilizacao(r));
            return lista;
        }

        /// <summary>Busca os dados fiscais de um produto (NCM, CST, alíquotas) para compor o item da NFC-e.</summary>
        public Produto BuscarProdutoFiscal(int produtoId)
        {
            // Fiscal fields such as percentages and CST codes are kept as strings exactly as read
            // through Str, without numeric parsing.
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, nome, codigo_barras, valor_unitario, unidade, referencia,
                       ncm, cest, origem, cst_csosn, cst_pis, cst_cofins, cst_ipi,
                       perc_icms, perc_pis, perc_cofins, perc_ipi, perc_red_bc,
                       cfop_estadual, cfop_outro_estado, cEnq
                FROM produtos WHERE id=$id;";
            P(cmd, "$id", produtoId);
            using var r = cmd.ExecuteReader();
            // An unknown product id yields null, so callers must check before building the item.
            if (!r.Read()) return null;
            return new Produto
            {
                Id = Int(r, "id"), Nome = Str(r, "nome") ?? string.Empty, CodigoBarras = Str(r, "codigo_barras") ?? string.Empty,
                ValorUnitario = Str(r, "valor_unitario") ?? "0", Unidade = Str(r, "unidade") ?? "UN",
                Referencia = Str(r, "referencia"), Ncm = Str(r, "ncm"), Cest = Str(r, "cest"),
                Origem = int.TryParse(Str(r, "origem"), out var og) ? og : 0,
                CstCsosn = Str(r, "cst_csosn"), CstPis = Str(r, "cst_pis"), CstCofins = Str(r, "cst_cofins"), CstIpi = Str(r, "cst_ipi"),
                PercIcms = Str(r, "perc_icms"), PercPis = Str(r, "perc_pis"), PercCofins = Str(r, "perc_cofins"), PercIpi = Str(r, "perc_ipi"),
                PercRedBc = Str(r, "perc_red_bc"),
                CfopEstadual = Str(r, "cfop_estadual"), CfopOutroEstado = Str(r, "cfop_outro_estado"),
                CEnq = Str(r, "cEnq"),
            };
        }

        /* ----- Leitura de registros ----- */

        private static Nfe LerNfe(SqliteDataReader r) => new Nfe
        {
            Id = Int(r, "id"), Status = Str(r, "status") ?? "RASCUNHO", Ambiente = Int(r, "ambiente"), Serie = Int(r, "serie"),
            Numero = Int(r, "numero"), Chave = Str(r, "chave"), Protocolo = Str(r, "protocolo"), Recibo = Str(r, "recibo"),
            ClienteId = IntN(r, "cliente_id"), NaturezaId = IntN(r, "natureza_id"), NaturezaDescricao = Str(r, "natureza_descricao") ?? string.Empty,
            FinNfe = Int(r, "fin_nfe"), ModFrete = Int(r, "mod_frete"), IdDest = Int(r, "id_dest"), IndFinal = Int(r, "ind_final"),
            ValorProdutos = Dec(r, "valor_produtos"), Desconto = Dec(r, "desconto"), Acrescimo = Dec(r, "acrescimo"), ValorFrete = Dec(r, "valor_frete"), Total = Dec(r, "total"),
            Observacao = Str(r, "observacao"), CodigoStatus = IntN(r, "codigo_status"), MotivoStatus = Str(r, "motivo_status"),
            CaminhoXml = Str(r, "caminho_xml"), DataEmissao = Data(r, "data_emissao"), DataSaida = Data(r, "data_saida"),
            DataAutorizacao = Data(r, "data_autorizacao"), SequenciaCce = Int(r, "sequencia_cce"), Enviado = Str(r, "enviado") ?? "N", WebId = IntN(r, "web_id"),
            CaixaId = IntN(r, "caixa_id"), UsuarioId = IntN(r, "usuario_id"), CreatedAt = Data(r, "created_at") ?? DateTime.Now, UpdatedAt = Data(r, "updated_at") ?? DateTime.Now,
            ClienteNome = Str(r, "cliente_nome"), ClienteCpfCnpj = Str(r, "cliente_cpf_cnpj"),
        };

        /// <summary>
        /// A NULL tipo reads as "CANCELAMENTO" and a NULL data_evento as the current time, so a
        /// partially filled row still produces a usable event.
        /// </summary>
        private static NfeEvento LerEvento(SqliteDataReader r) => new NfeEvento
        {
            Id = Int(r, "id"), NfeId = Int(r, "nfe_id"), Tipo = Str(r, "tipo") ?? "CANCELAMENTO", Sequencia = Int(r, "sequencia"),
            Texto = Str(r, "texto") ?? string.Empty, Protocolo = Str(r, "protocolo"), CodigoStatus = IntN(r, "codigo_status"),
            MotivoStatus = Str(r, "motivo_status"), CaminhoXml = Str(r, "caminho_xml"), DataEvento = Data(r, "data_evento") ?? DateTime.Now,
            Enviado = Str(r, "enviado") ?? "N",
        };

        /// <summary>
        /// Same defaulting approach as LerEvento: empty justification, current time for a NULL
        /// date, and enviado "N" when missing.
        /// </summary>
        private static NfeInutilizacao LerInutilizacao(SqliteDataReader r) => new NfeInutilizacao
        {
            Id = Int(r, "id"), Serie = Int(r, "serie"), NumeroInicial = Int(r, "numero_inicial"), NumeroFinal = Int(r, "numero_final"),
            Justificativa = Str(r, "justificativa") ?? string.Empty, Ambiente = Int(r, "ambiente"), Protocolo = Str(r, "protocolo"),
            CodigoStatus = IntN(r, "codigo_status"), MotivoStatus = Str(r, "motivo_status"), CaminhoXml = Str(r, "caminho_xml"),
            Data = Data(r, "data") ?? DateTime.Now, Enviado = Str(r, "enviado") ?? "N",
        };

        // ----- Naturezas de operação -----

        /// <summary>
        /// Substitui todas as naturezas pelo conteúdo informado.
        /// </summary>
        public void SalvarNaturezasOperacao(IEnumerable<NaturezaOperacao> naturezas)
        {
            // Null entries and entries with Id of zero or less are dropped; a null argument gives
            // an empty list, which leaves the table empty after the DELETE.
            var lista = naturezas?.Where(n => n != null && n.Id > 0).ToList() ?? new List<NaturezaOperacao>();
            using var cn = Conn();
            // DELETE and all INSERTs share one transaction, so a failure before Commit disposes
            // the transaction uncommitted and rolls back to the previous contents.
            using var tx = cn.BeginTransaction();
            ExecTx(cn, tx, "DELETE FROM naturezas_operacao;");
            foreach (var n in lista)
            {
                var cmd = cn.CreateCommand();
                // Microsoft.Data.Sqlite requires each command on a connection with an open
                // transaction to carry that transaction, otherwise execution throws.
                cmd.Transaction = tx;
                cmd.CommandText = @"
                    INSERT INTO naturezas_operacao (id, descricao, cst_csosn, cst_pis, cst_cofins, cst_ipi, cfop_estadual,
                        cfop_outro_estado, perc_icms, perc_pis, perc_cofins, perc_ipi, sobrescrever_cfop, movimentar_estoque, padrao)
                    VALUES ($id, $descricao, $cst_csosn, $cst_pis, $cst_cofins, $cst_ipi, $cfop_estadual,
                        $cfop_outro_estado, $perc_icms, $perc_pis, $perc_cofins, $perc_ipi, $sobrescrever_cfop, $movimentar_estoque, $padrao);";
                // Ids come from the input, not from SQLite, so identifiers supplied by the caller
                // are kept. Blank CST and CFOP strings are stored as NULL and the others are
                // trimmed.
                P(cmd, "$id", n.Id); P(cmd, "$descricao", n.Descricao); P(cmd, "$cst_csosn", VazioParaNull(n.CstCsosn));
                P(cmd, "$cst_pis", VazioParaNull(n.CstPis)); P(cmd, "$cst_cofins", VazioParaNull(n.CstCofins)); P(cmd, "$cst_ipi", VazioParaNull(n.CstIpi));
                P(cmd, "$cfop_estadual", VazioParaNull(n.CfopEstadual)); P(cmd, "$cfop_outro_estado", VazioParaNull(n.CfopOutroEstado));
                P(cmd, "$perc_icms", n.PercIcms); P(cmd, "$perc_pis", n.PercPis); P(cmd, "$perc_cofins", n.PercCofins); P(cmd, "$perc_ipi", n.PercIpi);
                P(cmd, "$sobrescrever_cfop", n.SobrescreverCfop); P(cmd, "$movimentar_estoque", n.MovimentarEstoque);
                P(cmd, "$padrao", n.Padrao);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>Lista as naturezas de operação (padrão primeiro).</summary>
        public List<NaturezaOperacao> BuscarNaturezasOperacao()
        {
            var lista = new List<NaturezaOperacao>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Rows with the highest padrao value come first, then the rest alphabetically by
            // description.
            cmd.CommandText = "SELECT * FROM naturezas_operacao ORDER BY padrao DESC, descricao;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new NaturezaOperacao
                {
                    Id = Int(r, "id"), Descricao = Str(r, "descricao") ?? string.Empty,
                    CstCsosn = Str(r, "cst_csosn"), CstPis = Str(r, "cst_pis"), CstCofins = Str(r, "cst_cofins"), CstIpi = Str(r, "cst_ipi"),
                    CfopEstadual = Str(r, "cfop_estadual"), CfopOutroEstado = Str(r, "cfop_outro_estado"),
                    PercIcms = DecN(r, "perc_icms"), PercPis = DecN(r, "perc_pis"), PercCofins = DecN(r, "perc_cofins"), PercIpi = DecN(r, "perc_ipi"),
                    SobrescreverCfop = Int(r, "sobrescrever_cfop"), MovimentarEstoque = Int(r, "movimentar_estoque"), Padrao = Int(r, "padrao"),
                });
            }
            return lista;
        }

        // ----- NFe: envio e contingência -----

        /// <summary>Lista os IDs de NFC-e pendentes de envio (enviado='N').</summary>
        public List<int> BuscarNfesNaoEnviadas()
        {
            var lista = new List<int>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Drafts and other statuses never show up here even with enviado='N'; ordering by id
            // sends older notes first.
            cmd.CommandText = "SELECT id FROM nfe WHERE enviado='N' AND status IN ('APROVADA','CANCELADA','DENEGADA') ORDER BY id;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetInt32(0));
            return lista;
        }

        /// <summary>
        /// Marca uma NFC-e como enviada (após confirmar envio ao WEB).
        /// Se o webId for informado, atualiza o web_id; caso contrário preserva o existente.
        /// </summary>
        public void MarcarNfeEnviada(int nfeId, int? webId)
        {
            using var cn = Conn();
            // COALESCE keeps the current web_id when webId is null, e.g. web_id 7 with webId null
            // stays 7.
            Exec(cn, "UPDATE nfe SET enviado='S', web_id=COALESCE($web, web_id) WHERE id=$id;",
                ("$web", webId), ("$id", nfeId));
        }

        /// <summary>Marca uma NFC-e pendente de reenvio, preservando o protocolo e o web_id da tentativa anterior.</summary>
        public void MarcarNfeReenvio(int nfeId)
        {
            using var cn = Conn();
            // Only the flag changes, so protocol and web_id stay and a later MarcarNfeEnviada with
            // a null webId keeps the earlier web_id.
            Exec(cn, "UPDATE nfe SET enviado='N' WHERE id=$id;", ("$id", nfeId));
        }

        /// <summary>Lista eventos pendentes (cancelamento/CCe) de NFC-e.</summary>
        public List<NfeEvento> BuscarEventosNfeNaoEnviados()
        {
            var lista = new List<NfeEvento>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // The join holds an event back until its note has enviado='S', so events reach the web
            // side only after their note. Only status codes 135, 136 and 155 are included.
            cmd.CommandText = @"
                SELECT e.* FROM nfe_eventos e
                JOIN nfe n ON n.id = e.nfe_id
                WHERE e.enviado='N' AND e.codigo_status IN (135, 136, 155) AND n.enviado='S'
                ORDER BY e.id;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerEvento(r));
            return lista;
        }

        /// <summary>Marca um evento como sincronizado com o WEB.</summary>
        public void MarcarEventoNfeEnviado(int eventoId)
        {
            using var cn = Conn();
            Exec(cn, "UPDATE nfe_eventos SET enviado='S' WHERE id=$id;", ("$id", eventoId));
        }

        /// <summary>Lista inutilizações autorizadas pendentes de envio.</summary>
        public List<NfeInutilizacao> BuscarNfeInutilizacoesNaoEnviadas()
        {
            var lista = new List<NfeInutilizacao>();
            using var cn = Conn();
            var cmd = cn.CreateCommand();
            // Only voids with codigo_status 102 are synced; any other outcome stays local.
            cmd.CommandText = "SELECT * FROM nfe_inutilizacoes WHERE enviado='N' AND codigo_status=102 ORDER BY id;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerInutilizacao(r));
            return lista;
        }

        /// <summary>Marca uma inutilização como sincronizada com o WEB.</summary>
        public void MarcarNfeInutilizacaoEnviada(int inutilizacaoId)
        {
            using var cn = Conn();
            Exec(cn, "UPDATE nfe_inutilizacoes SET enviado='S' WHERE id=$id;", ("$id", inutilizacaoId));
        }

        /* ----- Helpers internos ----- */

        private static void ExecTx(SqliteConnection cn, SqliteTransaction tx, string sql, params (string, object)[] ps)
        {
            // Same binding rule as P: null values become DBNull.Value, which SQLite stores as
            // NULL.
            var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds null as DBNull.Value, since ADO.NET parameters cannot take a plain null value.
        /// </summary>
        private static void P(SqliteCommand cmd, string nome, object valor)
            => cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);

        /// <summary>
        /// Fixed sortable text format in the invariant culture, so stored timestamps compare
        /// correctly as strings and read back through Data().
        /// </summary>
        private static string Agora() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null input gives null, which P then stores as SQL NULL.
        /// </summary>
        private static string FormatarData(DateTime? data)
            => data.HasValue ? data.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// "  " becomes null and " 5102 " becomes "5102".
        /// </summary>
        private static string VazioParaNull(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Any stored type is turned into invariant-culture text, e.g. an INTEGER 42 becomes "42";
        /// NULL returns null.
        /// </summary>
        private static string Str(SqliteDataReader r, string col)
        {
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NULL reads as 0, so callers cannot tell a missing value from a real zero; use IntN where
        /// that matters.
        /// </summary>
        private static int Int(SqliteDataReader r, string col) => IntN(r, col) ?? 0;

        /// <summary>
        /// SQLite integers arrive as long and are narrowed with Convert.ToInt32, which throws for
        /// values outside the int range or for text that is not an integer.
        /// </summary>
        private static int? IntN(SqliteDataReader r, string col)
        {
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NULL reads as 0m; DecN keeps the null.
        /// </summary>
        private static decimal Dec(SqliteDataReader r, string col) => DecN(r, col) ?? 0m;

        /// <summary>
        /// Text values are parsed with a comma changed to a dot, so "12,5" yields 12.5; text that
        /// still fails to parse yields 0 rather than null.
        /// </summary>
        private static decimal? DecN(SqliteDataReader r, string col)
        {
            int i = r.GetOrdinal(col);
            if (r.IsDBNull(i)) return null;
            var raw = r.GetValue(i);
            if (raw is string s)
                return decimal.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var dec) ? dec : 0m;
            // Non-text values such as REAL are converted and rounded to 6 decimal places, which
            // trims binary floating-point noise like 0.1000000000000000055 to 0.1.
            return Math.Round(Convert.ToDecimal(raw, CultureInfo.InvariantCulture), 6);
        }

        /// <summary>
        /// NULL or unparsable text yields null; the "yyyy-MM-dd HH:mm:ss" values written by Agora()
        /// and FormatarData parse back in the invariant culture.
        /// </summary>
        private static DateTime? Data(SqliteDataReader r, string col)
            => DateTime.TryParse(Str(r, col), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
    }
}
