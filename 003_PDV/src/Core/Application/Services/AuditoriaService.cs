/*
 * Records sensitive cashier operations in a local database first and then pushes pending records
 * to the back office in batches, so a failed upload never blocks the operation being audited.
 * Registrar builds an EventoAuditoria, saves it through DatabaseHelper and then starts
 * EnviarPendentesAsync in the background. RegistrarDescontoAcrescimo is a shortcut that calls
 * Registrar once per nonzero amount. The sender drains the queue in batches of TamanhoLote, marks
 * the UUIDs the server confirms, and counts an extra attempt for the rest. A semaphore lets only
 * one send run at a time, and UltimaFalha keeps the latest outcome for display.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Shared.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Auditoria de operações sensíveis do caixa.
    ///
    /// Sempre grava o registro LOCAL primeiro (nunca bloqueia a operação) e depois tenta
    /// enviar em lote para a retaguarda. Se não conseguir enviar (sem internet), o registro
    /// fica na fila e é reenviado na próxima oportunidade — o operador não percebe a queda.
    /// </summary>
    public static class AuditoriaService
    {
        /// <summary>
        /// A single client is shared by every send, and its 20-second timeout applies to each batch
        /// request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // Só uma rotina de envio por vez.
        private static readonly SemaphoreSlim EnvioEmAndamento = new SemaphoreSlim(1, 1);

        /// <summary>Última falha de envio para a retaguarda (null quando está tudo certo).</summary>
        public static string UltimaFalha { get; private set; }

        /// <summary>
        /// These are the only two authorization labels that RegistrarDescontoAcrescimo writes; the
        /// password text itself is never stored.
        /// </summary>
        public const string AutorizacaoSenha = "senha";
        public const string AutorizacaoSemSenha = "sem_senha";

        /// <summary>
        /// Each loop pass in EnviarPendentesAsync sends at most this many events in one request.
        /// </summary>
        private const int TamanhoLote = 100;

        /// <summary>
        /// Registra um evento de auditoria (grava local e envia em segundo plano).
        /// </summary>
        public static void Registrar(
            string tipo,
            string descricao,
            string motivo = null,
            string autorizacao = null,
            int? caixaId = null,
            string referencia = null,
            int? produtoId = null,
            string produtoNome = null,
            decimal? quantidade = null,
            decimal? valor = null,
            decimal? valorAnterior = null,
            object dados = null,
            int? usuarioId = null,
            string usuarioNome = null)
        {
            // Any failure while saving locally is logged and swallowed, so the caller never gets
            // an exception, and no send is scheduled for that call.
            try
            {
                var db = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());

                // Usa o caixa informado; caso contrário, o caixa aberto do usuário.
                var usuarioEfetivo = usuarioId ?? Sessao.UsuarioID;
                // The database lookup for the user's open register happens only when caixaId is
                // null.
                int? caixaEfetivo = caixaId ?? db.ObterCaixaAbertoIdAuditoria(usuarioEfetivo);

                // A blank motivo becomes null, so the log suffix and the payload omit it. Dados is
                // stored as serialized JSON text and parsed back into a JSON node at send time.
                var evento = new EventoAuditoria
                {
                    Tipo = tipo,
                    Descricao = descricao,
                    Motivo = string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim(),
                    Autorizacao = autorizacao,
                    CaixaId = caixaEfetivo,
                    UsuarioId = usuarioEfetivo,
                    UsuarioNome = usuarioNome ?? Sessao.UsuarioNome ?? string.Empty,
                    Referencia = referencia,
                    ProdutoId = produtoId,
                    ProdutoNome = produtoNome,
                    Quantidade = quantidade,
                    Valor = valor,
                    ValorAnterior = valorAnterior,
                    DadosJson = dados == null ? null : JsonConvert.SerializeObject(dados),
                    Terminal = Environment.MachineName,
                    OcorridoEm = DateTime.Now
                };

                // The local save must finish before the background send starts, so the new event
                // is already in the pending queue that the send reads.
                db.SalvarAuditoria(evento);
                Logger.Info($"[AUDITORIA] {tipo}: {descricao}" + (evento.Motivo != null ? $" | Motivo: {evento.Motivo}" : ""), "Auditoria");
            }
            catch (Exception ex)
            {
                Logger.Error($"Falha ao registrar auditoria ({tipo})", ex, "Auditoria");
                // Returning here also skips the background send, because nothing new was saved.
                return;
            }

            // Envio sem segurar a tela.
            _ = Task.Run(EnviarPendentesAsync);
        }

        /// <summary>
        /// Atalho para auditar desconto/acréscimo de um cupom (chamado quando o cupom fecha).
        /// Registra um evento separado para cada valor, para poder filtrar um de cada vez.
        /// </summary>
        public static void RegistrarDescontoAcrescimo(
            decimal desconto,
            decimal acrescimo,
            decimal totalBruto,
            string referencia,
            string senhaManipulacao,
            string origem = "PDV")
        {
            // Only whether a manipulation password was given is recorded, as one of the two label
            // constants.
            string autorizacao = string.IsNullOrWhiteSpace(senhaManipulacao)
                ? AutorizacaoSemSenha
                : AutorizacaoSenha;

            string sufixo = string.IsNullOrWhiteSpace(referencia) ? "" : $" (cupom {referencia})";

            // Only positive amounts produce an event, so a sale with no discount and no surcharge
            // records nothing.
            if (desconto > 0)
            {
                string tipo = "desconto";
                string descricao = $"Desconto na venda{sufixo} · {origem}";
                // The percentage is relative to the gross total. For example, a discount of 5 on a
                // total of 50 gives 10.00, and a gross total of 0 gives 0, which avoids a division
                // by zero.
                Registrar(
                    tipo, descricao,
                    autorizacao: autorizacao, referencia: referencia,
                    valor: desconto, valorAnterior: totalBruto,
                    dados: new { totalBruto, percentual = totalBruto > 0 ? Math.Round(desconto / totalBruto * 100, 2) : 0 });
            }

            // Handled apart from the discount, so one sale can produce two events that share the
            // same referencia.
            if (acrescimo > 0)
            {
                string tipo = "acrescimo";
                string descricao = $"Acréscimo na venda{sufixo} · {origem}";
                Registrar(
                    tipo, descricao,
                    autorizacao: autorizacao, referencia: referencia,
                    valor: acrescimo, valorAnterior: totalBruto,
                    dados: new { totalBruto, percentual = totalBruto > 0 ? Math.Round(acrescimo / totalBruto * 100, 2) : 0 });
            }
        }

        /// <summary>Envia todos os eventos pendentes em lotes. Retorna quantos foram confirmados.</summary>
        public static async Task<int> EnviarPendentesAsync()
        {
            // With no URL or token configured, it returns 0 without reading the queue and leaves
            // UltimaFalha unchanged.
            if (string.IsNullOrWhiteSpace(Sessao.BaseURL) || string.IsNullOrWhiteSpace(Sessao.Token))
            {
                return 0;
            }

            // A timeout of zero makes this a non-blocking try. If a send is already running, this
            // call gives up at once and its events stay queued for a later call.
            if (!await EnvioEmAndamento.WaitAsync(0))
            {
                UltimaFalha = "Já existe um envio em andamento. Tente novamente em alguns segundos.";
                return 0;
            }

            int confirmados = 0;

            try
            {
                var db = new DatabaseHelper(ApplicationConstants.GetCaminhoBanco());
                // TrimEnd keeps a base URL that ends in '/' from producing a double slash before
                // the path.
                string url = Sessao.BaseURL.TrimEnd('/') + "/api/pdv/auditoria";

                // The loop ends when the queue is empty, when a batch fails, or when the server
                // confirms only part of a batch.
                while (true)
                {
                    var pendentes = db.BuscarAuditoriaPendente(TamanhoLote);
                    if (pendentes.Count == 0)
                    {
                        break;
                    }

                    var recebidos = await EnviarLoteAsync(url, pendentes);

                    // A null result means the request failed. Every event in the batch gets an
                    // extra attempt counted, and the loop stops so the same batch is not resent
                    // right away.
                    if (recebidos == null)
                    {
                        db.IncrementarTentativaAuditoria(pendentes.Select(p => p.Uuid));
                        break;
                    }

                    if (recebidos.Count > 0)
                    {
                        db.MarcarAuditoriaEnviada(recebidos);
                    }

                    confirmados += recebidos.Count;

                    // Suppose 100 are sent and 97 come back confirmed. Those 97 are marked as
                    // sent, the other 3 get an attempt counted, and the loop stops so they wait
                    // for a later call.
                    if (recebidos.Count < pendentes.Count)
                    {
                        db.IncrementarTentativaAuditoria(pendentes.Select(p => p.Uuid).Except(recebidos));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever was confirmed before the exception is still returned.
                Logger.Error("Falha ao enviar auditoria pendente", ex, "Auditoria");
            }
            finally
            {
                // The release sits in finally so an exception cannot leave future sends locked
                // out.
                EnvioEmAndamento.Release();
            }

            return confirmados;
        }

        /// <summary>
        /// Returns the UUIDs the server confirmed. It returns an empty list when the reply has no
        /// "recebidos" array, and null on an HTTP error or any exception.
        /// </summary>
        private static async Task<List<string>> EnviarLoteAsync(string url, List<EventoAuditoria> eventos)
        {
            // The projection is lazy, so JToken.Parse runs during serialization inside the try.
            // Invalid stored JSON therefore ends up in the communication-failure branch. The local
            // time is sent without an offset.
            var payload = new
            {
                eventos = eventos.Select(e => new
                {
                    uuid = e.Uuid,
                    tipo = e.Tipo,
                    descricao = e.Descricao,
                    caixa_id = e.CaixaId,
                    usuario_id = e.UsuarioId,
                    usuario_nome = e.UsuarioNome,
                    autorizacao = e.Autorizacao,
                    motivo = e.Motivo,
                    referencia = e.Referencia,
                    produto_id = e.ProdutoId,
                    produto_nome = e.ProdutoNome,
                    quantidade = e.Quantidade,
                    valor = e.Valor,
                    valor_anterior = e.ValorAnterior,
                    dados = string.IsNullOrWhiteSpace(e.DadosJson) ? null : JToken.Parse(e.DadosJson),
                    terminal = e.Terminal,
                    ocorrido_em = e.OcorridoEm.ToString("yyyy-MM-dd HH:mm:ss")
                })
            };

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                // The token goes out as the raw header value with no scheme, and
                // TryAddWithoutValidation lets it skip header format checks.
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
                request.Headers.Add("Accept", "application/json");
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                using var resp = await Http.SendAsync(request);
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    int codigo = (int)resp.StatusCode;

                    // Known status codes become operator-facing hints. For a 422, the start of the
                    // server's reply is included.
                    string ajuda = codigo switch
                    {
                        404 or 405 => $"A retaguarda ainda não está atualizada para receber a auditoria (HTTP {codigo}).",
                        401 or 403 => $"A retaguarda não aceitou o token deste PDV (HTTP {codigo}).",
                        422 => $"A retaguarda recusou os dados enviados (HTTP 422): {Recortar(body, 150)}",
                        _ => $"Erro na retaguarda (HTTP {codigo}). Verifique se a atualização do banco (migration da auditoria) foi aplicada."
                    };

                    UltimaFalha = ajuda;
                    Logger.Warning($"Auditoria recusada pela retaguarda: HTTP {codigo} {Recortar(body)}", "Auditoria");
                    return null;
                }

                // A success reply that is not valid JSON throws here and is handled like a failed
                // send.
                var json = JObject.Parse(body);
                var recebidos = json["recebidos"] as JArray;

                UltimaFalha = null;
                // If the array is missing, the empty list makes the caller count an attempt for
                // the whole batch.
                return recebidos?.Select(t => t.ToString()).ToList() ?? new List<string>();
            }
            catch (Exception ex)
            {
                UltimaFalha = $"Sem comunicação com a retaguarda: {ex.Message}";
                Logger.Warning($"Auditoria não enviada (fica na fila): {ex.Message}", "Auditoria");
                return null;
            }
        }

        /// <summary>
        /// Text longer than maximo is cut to its first maximo characters, so a 500-character body
        /// keeps 300. Null or empty text comes back unchanged.
        /// </summary>
        private static string Recortar(string texto, int maximo = 300)
        {
            return string.IsNullOrEmpty(texto) || texto.Length <= maximo ? texto : texto.Substring(0, maximo);
        }
    }
}
