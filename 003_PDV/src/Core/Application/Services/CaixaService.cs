/*
 * Keeps the point-of-sale cash register (caixa) for a user in the local database and mirrors each
 * change to a remote HTTP API: opening, closing, cash withdrawals (sangria) and cash additions
 * (suprimento). Every public operation writes through DatabaseHelper first, and the local outcome
 * alone decides its return value; API failures are only logged. The private API helpers block on
 * HTTP calls with .Result, read the session token, company and user from Sessao, and reconcile the
 * local caixa ID with the one the API returns through AtualizarIdCaixaLocal. Sangria and
 * suprimento posts run on background tasks and flag the local record as sent on success;
 * AtualizarCaixa refreshes the open caixa from the API and replays records still not sent.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Serviço de gerenciamento de caixa
    /// Fluxo: Salva LOCALMENTE primeiro, depois sincroniza com API
    /// </summary>
    public class CaixaService : ICaixaService
    {
        /// <summary>
        /// Read again on every API call to resolve the base URL, so a configuration change is
        /// picked up without rebuilding the service.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// One client per service instance, shared by every request here, including those started
        /// on background threads by Task.Run in the sangria and suprimento paths.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The local store that the public reads use as their only source, and that every write
        /// hits before any network call.
        /// </summary>
        private readonly DatabaseHelper _dbHelper;

        public CaixaService(DatabaseHelper dbHelper, IConfiguration configuration)
        {
            // Both dependencies are required; a null argument fails construction at once instead
            // of failing later at the first database or configuration access.
            _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            _httpClient = new HttpClient();

            // Configurar baseUrl do HttpClient
            var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
            // The guard is needed because new Uri throws on an empty string; with no base URL
            // configured the client is still created and BaseAddress stays unset.
            if (!string.IsNullOrEmpty(baseUrl))
            {
                _httpClient.BaseAddress = new Uri(baseUrl);
            }
        }

        /// <summary>
        /// Busca caixa aberto LOCALMENTE (sem depender de API)
        /// </summary>
        public Caixa? BuscarCaixaAberto(int usuarioId)
        {
            // Pure local lookup with no network access; returns null when the database holds no
            // open caixa for this user.
            return _dbHelper.BuscarCaixaAberto(usuarioId);
        }

        /// <summary>
        /// Busca caixa aberto direto na API (usado para verificar sincronização)
        /// </summary>
        private Caixa? BuscarCaixaAbertoAPI(int usuarioId)
        {
            // Asks the API for the user's open caixa via GET /api/v1/caixa/open. Any HTTP error
            // status, exception or empty-looking body yields null, so callers cannot tell "no
            // caixa" apart from "API unreachable".
            try
            {
                var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
                var url = $"{baseUrl}/api/v1/caixa/open?usuario_id={usuarioId}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // TryAddWithoutValidation places the session token into the header exactly as
                // stored, without parsing it or adding any scheme prefix.
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);

                // Blocks the calling thread until the response arrives; the same .Result pattern
                // is used by every API helper in this class.
                var response = _httpClient.SendAsync(request).Result;

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = response.Content.ReadAsStringAsync().Result;

                    // A blank body, an empty object or an empty array are all read as "no open
                    // caixa" before any deserialization is attempted.
                    if (string.IsNullOrEmpty(responseBody) || responseBody == "{}" || responseBody == "[]")
                    {
                        return null;
                    }

                    // First tries the body as a flat Caixa. A wrapped reply such as {"status":...,
                    // "data":{...}} has no top-level id, so this read leaves Id at 0 and triggers
                    // the fallback below.
                    var caixa = JsonConvert.DeserializeObject<Caixa>(responseBody);

                    // Se retornou objeto vazio ou sem ID válido, trata como sem caixa aberto
                    if (caixa == null || caixa.Id == 0)
                    {
                        // Verifica se a resposta tem o formato {status: "sucess", data: {...}}
                        try
                        {
                            // Fallback for wrapped replies: the data property is preferred and
                            // caixa is tried only when data is absent. A parsing error here is
                            // swallowed, keeping whatever the flat read produced.
                            dynamic? jsonObj = JsonConvert.DeserializeObject<dynamic>(responseBody);
                            if (jsonObj?.data != null)
                            {
                                caixa = JsonConvert.DeserializeObject<Caixa>(jsonObj.data.ToString());
                            }
                            else if (jsonObj?.caixa != null)
                            {
                                caixa = JsonConvert.DeserializeObject<Caixa>(jsonObj.caixa.ToString());
                            }
                        }
                        catch
                        {
                            // Ignora erro de parsing alternativo
                        }
                    }

                    // When neither wrapper matched, the returned object can be non-null with Id 0;
                    // callers guard with EstaAberto or Id > 0 where that matters.
                    Logger.Info($"BuscarCaixaAbertoAPI: ID={caixa?.Id}, Status={caixa?.Status}", "Caixa");
                    return caixa;
                }
                else
                {
                    // Non-success statuses fall through to the null return below without reading
                    // the error body.
                    Logger.Error($"Erro HTTP ao buscar caixa: {response.StatusCode}", "Caixa");
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao buscar caixa na API", ex, "Caixa");
                return null;
            }
        }

        /// <summary>
        /// Abre o caixa - Fluxo: 1) Salva local, 2) Tenta sincronizar com API
        /// </summary>
        public bool AbrirCaixa(int usuarioId, decimal valorAbertura, string observacao = "")
        {
            // Opens a caixa for the user, local first. Returns true when the local save completes
            // even if the API sync fails, and false only when an exception escapes the local
            // steps.
            try
            {
                // 1. Verifica se já existe caixa aberto localmente
                var caixaExistente = _dbHelper.BuscarCaixaAberto(usuarioId);

                // Opening is idempotent per user: an already open local caixa returns true at
                // once, with no new row, no API call and no audit entry.
                if (caixaExistente != null)
                {
                    Logger.Info($"Caixa já está aberto localmente (ID: {caixaExistente.Id})", "Caixa");
                    return true;
                }

                // 2. Cria o objeto do caixa
                var caixa = new Caixa
                {
                    EmpresaId = Sessao.WebEmpId,
                    UsuarioId = usuarioId,
                    ValorAbertura = valorAbertura.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    Observacao = observacao,
                    Status = 1,
                    CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                // 3. Salva LOCALMENTE primeiro (IdLocal será gerado automaticamente)
                _dbHelper.SalvarCaixa(caixa);
                // The caixa saved above stores ValorAbertura as an invariant F2 string, so 1234.5
                // becomes "1234.50" on any machine culture; SincronizarAberturaPendente later
                // parses this string back into a decimal.
                Logger.Info($"Caixa aberto e salvo LOCALMENTE - Valor: R$ {valorAbertura:F2}", "Caixa");

                // 4. Tenta sincronizar com a API (não bloqueia em caso de falha)
                bool syncSuccess = AbrirCaixaAPI(usuarioId, valorAbertura, observacao);

                // The sync result only changes logging; a caixa opened offline stays open locally
                // and can be pushed later through SincronizarAberturaPendente.
                if (!syncSuccess)
                {
                    Logger.Warning("Caixa aberto localmente mas não sincronizado com a API - verifique a conexão", "Caixa");
                }

                // The caixa is looked up again here rather than reusing the local object, because
                // AbrirCaixaAPI may have replaced the local ID with the API ID; a whitespace-only
                // observation is stored in the audit as a null reason.
                AuditoriaService.Registrar(
                    tipo: "abertura_caixa",
                    descricao: "Caixa aberto",
                    motivo: string.IsNullOrWhiteSpace(observacao) ? null : observacao,
                    caixaId: _dbHelper.BuscarCaixaAberto(usuarioId)?.Id,
                    valor: valorAbertura
                );

                return true;
            }
            catch (Exception ex)
            {
                // Any exception in the block lands here, including one thrown after the local save
                // succeeded, such as from the audit call, and the method then reports false.
                Logger.Error("Exceção ao abrir caixa localmente", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Sincroniza abertura de caixa com a API
        /// </summary>
        private bool AbrirCaixaAPI(int usuarioId, decimal valorAbertura, string observacao)
        {
            // Posts the opening to /api/v1/caixa/store and, when the response carries a positive
            // ID, aligns the local record with it. Returns true for any success status, even when
            // no ID could be read from the body.
            try
            {
                var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
                var url = $"{baseUrl}/api/v1/caixa/store";

                // Unlike the close request, the opening amount is sent as a JSON number rather
                // than a formatted string; a null observation becomes an empty string.
                var requestData = new
                {
                    usuario_id = usuarioId,
                    valor_abertura = valorAbertura,
                    empresa_id = Sessao.WebEmpId,
                    observacao = observacao ?? ""
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
                request.Content = content;

                var response = _httpClient.SendAsync(request).Result;

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = response.Content.ReadAsStringAsync().Result;

                    // Same two-step parsing as BuscarCaixaAbertoAPI: a flat Caixa first, then the
                    // data or caixa wrapper when the flat read gives no ID.
                    var caixa = Newtonsoft.Json.JsonConvert.DeserializeObject<Caixa>(responseBody);

                    // Tenta extrair o caixa se o formato for {status: "sucess", data: {...}}
                    if (caixa == null || caixa.Id == 0)
                    {
                        try
                        {
                            // The non-generic DeserializeObject returns a JSON token, which is
                            // what makes the dynamic data and caixa member access below work.
                            dynamic? jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(responseBody);
                            if (jsonObj?.data != null)
                            {
                                caixa = Newtonsoft.Json.JsonConvert.DeserializeObject<Caixa>(jsonObj.data.ToString());
                            }
                            else if (jsonObj?.caixa != null)
                            {
                                caixa = Newtonsoft.Json.JsonConvert.DeserializeObject<Caixa>(jsonObj.caixa.ToString());
                            }
                        }
                        catch
                        {
                            // Ignora erro de parsing alternativo
                        }
                    }

                    Logger.Info($"AbrirCaixaAPI resposta: ID={caixa?.Id}, Status={caixa?.Status}", "Caixa");

                    // Se a API retornou um ID válido, atualiza o caixa local ou salva o da API
                    if (caixa != null && caixa.Id > 0)
                    {
                        var caixaLocal = _dbHelper.BuscarCaixaAberto(usuarioId);

                        // Three cases: local caixa with a different ID gets renumbered, for
                        // example local 3 and API 57 calls AtualizarIdCaixaLocal(3, 57, caixa); no
                        // local caixa stores the API copy; same ID changes nothing.
                        if (caixaLocal != null && caixaLocal.Id != caixa.Id)
                        {
                            // Caixa local existe mas com ID diferente, atualiza
                            _dbHelper.AtualizarIdCaixaLocal(caixaLocal.Id, caixa.Id, caixa);
                            Logger.Info($"ID do caixa atualizado: Local {caixaLocal.Id} -> API {caixa.Id}", "Caixa");
                        }
                        else if (caixaLocal == null)
                        {
                            // Não existe caixa local, salva o da API
                            _dbHelper.SalvarCaixa(caixa);
                            Logger.Info($"Caixa da API salvo localmente: ID {caixa.Id}", "Caixa");
                        }
                    }

                    Logger.Info($"Caixa sincronizado com sucesso na API para usuário ID: {usuarioId}", "Caixa");
                    return true;
                }
                else
                {
                    // The error body is read only to include it in the log line.
                    var error = response.Content.ReadAsStringAsync().Result;
                    Logger.Error($"Erro ao sincronizar caixa na API: {response.StatusCode} - {error}", "Caixa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao sincronizar caixa na API", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Fecha o caixa - Fluxo: 1) Atualiza local, 2) Tenta sincronizar com API
        /// </summary>
        public bool FecharCaixa(int empresaId, int usuarioId, decimal valorFechamento,
                               decimal valorDinheiro, decimal valorCheque, decimal valorOutros)
        {
            // Closes the user's caixa locally, then posts the close to the API. The return value
            // reflects only the local close; sync failures are logged as warnings.
            try
            {
                // Captura o ID local do caixa antes de fechar
                var caixaAntesFechar = _dbHelper.BuscarCaixaAberto(usuarioId);
                // The ID is captured before FecharCaixaLocal runs so it stays available for
                // logging, the API call and the audit; with no open caixa it is 0.
                int caixaLocalId = caixaAntesFechar?.Id ?? caixaAntesFechar?.LocalId ?? 0;
                if (caixaLocalId > 0)
                {
                    Logger.Info($"FecharCaixa: ID local = {caixaLocalId}", "Caixa");
                }
                else
                {
                    Logger.Warning("FecharCaixa: nenhum caixa aberto localmente para o usuário", "Caixa");
                }

                // Atualiza local primeiro
                bool localSuccess = _dbHelper.FecharCaixaLocal(usuarioId, valorFechamento.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                                                                valorDinheiro.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                                                                valorCheque.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                                                                valorOutros.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

                // FecharCaixaLocal receives all four amounts as invariant F2 strings, matching how
                // ValorAbertura is stored; false means nothing was closed and no API call or audit
                // follows.
                if (localSuccess)
                {
                    Logger.Info($"Caixa ID {caixaLocalId} fechado e salvo LOCALMENTE - Valor: R$ {valorFechamento:F2}", "Caixa");

                    // Tenta sincronizar com a API (passa o ID local do caixa)
                    bool syncSuccess = FecharCaixaAPI(caixaLocalId, empresaId, usuarioId, valorFechamento,
                                                      valorDinheiro, valorCheque, valorOutros);

                    // An unsynced close stays closed locally; no pending marker is written here
                    // for it.
                    if (!syncSuccess)
                    {
                        Logger.Warning($"Caixa ID {caixaLocalId} fechado localmente mas não sincronizado com a API - verifique a conexão", "Caixa");
                    }

                    // The audit stores a null caixa ID when none was found (0), and keeps the
                    // cash, cheque and other totals in the extra data object.
                    AuditoriaService.Registrar(
                        "fechamento_caixa",
                        "Caixa fechado",
                        caixaId: caixaLocalId > 0 ? caixaLocalId : null,
                        valor: valorFechamento,
                        dados: new { valorDinheiro, valorCheque, valorOutros }
                    );

                    return true;
                }
                else
                {
                    // Reached when the local close returns false, such as when no open caixa
                    // exists for the user.
                    Logger.Error("Não foi possível fechar o caixa localmente - caixa não encontrado ou já estava fechado", "Caixa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup, the local close or the audit all report false.
                Logger.Error("Exceção ao fechar caixa localmente", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Sincroniza fechamento de caixa com a API
        /// </summary>
        private bool FecharCaixaAPI(int caixaId, int empresaId, int usuarioId, decimal valorFechamento,
                                   decimal valorDinheiro, decimal valorCheque, decimal valorOutros)
        {
            // Posts the close to /api/v1/caixa/close with every amount as an invariant F2 string,
            // for example 1500m is sent as "1500.00". On success the response body is not read.
            try
            {
                var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
                var url = $"{baseUrl}/api/v1/caixa/close";

                var requestData = new
                {
                    empresa_id = empresaId,
                    usuario_id = usuarioId,
                    valor_fechamento = valorFechamento.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    valor_dinheiro = valorDinheiro.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    valor_cheque = valorCheque.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    valor_outros = valorOutros.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
                request.Content = content;

                var response = _httpClient.SendAsync(request).Result;

                if (response.IsSuccessStatusCode)
                {
                    // Success is decided by the HTTP status alone.
                    Logger.Info($"Caixa sincronizado com sucesso na API para usuário ID: {usuarioId}", "Caixa");
                    return true;
                }
                else
                {
                    var error = response.Content.ReadAsStringAsync().Result;
                    Logger.Error($"Erro ao sincronizar caixa na API: {response.StatusCode} - {error}", "Caixa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao sincronizar caixa na API", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Verifica se há caixa aberto (apenas local)
        /// </summary>
        public bool VerificarCaixaAberto(int usuarioId)
        {
            // Local only; a record that is found but whose EstaAberto is false still counts as not
            // open.
            var caixa = BuscarCaixaAberto(usuarioId);
            return caixa != null && caixa.EstaAberto;
        }

        /// <summary>
        /// Registra uma sangria (saída de dinheiro do caixa) - Salva LOCAL e sincroniza com API
        /// </summary>
        public bool RegistrarSangria(int caixaId, decimal valor, string observacao = "", int? contaId = null, int? tipoPagamento = null)
        {
            // Records a withdrawal locally under the label "SANGRIA" and returns without waiting
            // for the API. That label is what AtualizarCaixa later matches to choose the sangria
            // endpoint when replaying unsent rows.
            try
            {
                // 1. Salva LOCALMENTE primeiro (chama explicitamente com contaId e tipoPagamento)
                var idLocal = _dbHelper.SalvarNaoFiscal("SANGRIA", valor, observacao, caixaId, contaId, tipoPagamento);
                // idLocal is the local row ID from SalvarNaoFiscal; it is handed to the API task
                // so that a successful post can flag this exact row as sent.
                Logger.Info($"Sangria salva localmente - ID: {idLocal}, Valor: R$ {valor:F2}, Caixa ID: {caixaId}", "Caixa");

                // 2. Sincroniza com API assincrono (passa o ID local para marcar como enviado)
                var caixaIdFinal = caixaId;
                // Values are copied into locals that the background lambda captures.
                var contaIdFinal = contaId;
                var tipoPagamentoFinal = tipoPagamento;
                var idLocalFinal = idLocal;
                // Fire-and-forget: the task's bool result is never observed, so a failed post only
                // leaves the row unsent for AtualizarCaixa to retry.
                Task.Run(() => RegistrarSangriaAPI(caixaIdFinal, valor, observacao, contaIdFinal, tipoPagamentoFinal, idLocalFinal));
                // The audit is written right after scheduling, before the API outcome is known;
                // the reference looks like "#12" for local row 12 and is null when no positive ID
                // came back.
                AuditoriaService.Registrar(
                    "sangria",
                    "Sangria de caixa",
                    motivo: observacao,
                    caixaId: caixaId,
                    referencia: idLocal > 0 ? $"#{idLocal}" : null,
                    valor: valor
                );

                // True here means only that the local save and the audit did not throw.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao registrar sangria localmente", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Sincroniza sangria com a API
        /// </summary>
        private bool RegistrarSangriaAPI(int caixaId, decimal valor, string observacao, int? contaId, int? tipoPagamento, int? idLocal = null)
        {
            // Posts a withdrawal to /api/pdv/store-sangria. Called both from the background task
            // in RegistrarSangria and synchronously from the replay loop in AtualizarCaixa.
            try
            {
                var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
                var url = $"{baseUrl}/api/pdv/store-sangria";

                // The body always carries valor, observacao and caixa_id; the optional keys are
                // added only for positive values, so a contaId of 0 or null leaves conta_id out of
                // the JSON entirely.
                var requestData = new Dictionary<string, object>
                {
                    { "valor", valor },
                    { "observacao", observacao ?? "" },
                    { "caixa_id", caixaId }
                };

                // Adiciona conta_id e tipo_pagamento se fornecidos
                if (contaId.HasValue && contaId.Value > 0)
                    requestData["conta_id"] = contaId.Value;

                if (tipoPagamento.HasValue && tipoPagamento.Value > 0)
                    requestData["tipo_pagamento"] = tipoPagamento.Value;

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
                // Asks the server for a JSON response.
                request.Headers.Add("Accept", "application/json");
                request.Content = content;

                var response = _httpClient.SendAsync(request).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.Info($"Sangria sincronizada com sucesso na API - Caixa ID: {caixaId}", "Caixa");
                    // Marca como enviado no banco local
                    if (idLocal.HasValue && idLocal.Value > 0)
                    {
                        _dbHelper.MarcarNaoFiscalEnviado(idLocal.Value);
                        Logger.Info($"Sangria ID {idLocal.Value} marcada como enviada", "Caixa");
                    }
                    return true;
                }
                else
                {
                    // On failure the row stays unsent, which makes it eligible for the next
                    // AtualizarCaixa replay.
                    var error = response.Content.ReadAsStringAsync().Result;
                    Logger.Error($"Erro ao sincronizar sangria na API: {response.StatusCode} - {error}", "Caixa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao sincronizar sangria na API", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Registra um suprimento (entrada de dinheiro no caixa) - Salva LOCAL e sincroniza com API
        /// </summary>
        public bool RegistrarSuprimento(int caixaId, decimal valor, string observacao = "", int? contaId = null, int? tipoPagamento = null)
        {
            // Mirrors RegistrarSangria with the label "SUPRIMENTO": local save, background API
            // post, then audit, returning true once the local part completes.
            try
            {
                // 1. Salva LOCALMENTE primeiro (chama explicitamente com contaId e tipoPagamento)
                var idLocal = _dbHelper.SalvarNaoFiscal("SUPRIMENTO", valor, observacao, caixaId, contaId, tipoPagamento);
                Logger.Info($"Suprimento salvo localmente - ID: {idLocal}, Valor: R$ {valor:F2}, Caixa ID: {caixaId}", "Caixa");

                // 2. Sincroniza com API assincrono (passa o ID local para marcar como enviado)
                var caixaIdFinal = caixaId;
                var contaIdFinal = contaId;
                var tipoPagamentoFinal = tipoPagamento;
                var idLocalFinal = idLocal;
                // As with sangria, the task result is discarded and a failed post leaves the row
                // for the replay loop.
                Task.Run(() => RegistrarSuprimentoAPI(caixaIdFinal, valor, observacao, contaIdFinal, tipoPagamentoFinal, idLocalFinal));
                AuditoriaService.Registrar(
                    "suprimento",
                    "Suprimento de caixa",
                    motivo: observacao,
                    caixaId: caixaId,
                    referencia: idLocal > 0 ? $"#{idLocal}" : null,
                    valor: valor
                );

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao registrar suprimento localmente", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Sincroniza suprimento com a API
        /// </summary>
        private bool RegistrarSuprimentoAPI(int caixaId, decimal valor, string observacao, int? contaId, int? tipoPagamento, int? idLocal = null)
        {
            // Posts a cash addition to /api/pdv/store-suprimento with the same body rules as the
            // sangria request and the same mark-as-sent step on success.
            try
            {
                var baseUrl = Infrastructure.Configuration.ApiEnvironmentSettings.ResolverBaseUrlApi(_configuration);
                var url = $"{baseUrl}/api/pdv/store-suprimento";

                var requestData = new Dictionary<string, object>
                {
                    { "valor", valor },
                    { "observacao", observacao ?? "" },
                    { "caixa_id", caixaId }
                };

                // Adiciona conta_id e tipo_pagamento se fornecidos
                if (contaId.HasValue && contaId.Value > 0)
                    requestData["conta_id"] = contaId.Value;

                if (tipoPagamento.HasValue && tipoPagamento.Value > 0)
                    requestData["tipo_pagamento"] = tipoPagamento.Value;

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Authorization", Sessao.Token);
                request.Content = content;

                var response = _httpClient.SendAsync(request).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.Info($"Suprimento sincronizado com sucesso na API - Caixa ID: {caixaId}", "Caixa");
                    // Marca como enviado no banco local
                    if (idLocal.HasValue && idLocal.Value > 0)
                    {
                        _dbHelper.MarcarNaoFiscalEnviado(idLocal.Value);
                        Logger.Info($"Suprimento ID {idLocal.Value} marcado como enviado", "Caixa");
                    }
                    return true;
                }
                else
                {
                    var error = response.Content.ReadAsStringAsync().Result;
                    Logger.Error($"Erro ao sincronizar suprimento na API: {response.StatusCode} - {error}", "Caixa");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exceção ao sincronizar suprimento na API", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Sincroniza abertura de caixa pendente com a API
        /// Verifica primeiro se já existe caixa aberto na API antes de tentar reenviar
        /// Evita o erro 422 de "caixa já aberto na API" ao reenviar um caixa já existente
        /// </summary>
        public bool SincronizarAberturaPendente(int usuarioId)
        {
            // Pushes a locally opened caixa that may not have reached the API. The API is checked
            // first so an already open remote caixa is adopted instead of posted again; after a
            // failed post it is checked once more before giving up.
            try
            {
                // 1. Verifica se já existe caixa aberto na API
                var caixaApi = BuscarCaixaAbertoAPI(usuarioId);

                if (caixaApi != null && caixaApi.EstaAberto)
                {
                    Logger.Info($"Caixa já está aberto na API: ID {caixaApi.Id}", "Caixa");

                    // Sincroniza o ID local com o da API
                    var caixaLocal = _dbHelper.BuscarCaixaAberto(usuarioId);
                    // A local caixa with a different ID is renumbered to the API ID; when there is
                    // no local caixa, or the IDs already match, the API copy is saved locally.
                    if (caixaLocal != null && caixaLocal.Id != caixaApi.Id)
                    {
                        _dbHelper.AtualizarIdCaixaLocal(caixaLocal.Id, caixaApi.Id, caixaApi);
                    }
                    else
                    {
                        _dbHelper.SalvarCaixa(caixaApi);
                    }

                    return true;
                }

                // 2. Se não existe na API, tenta reenviar o caixa local
                var caixaLocalParaSync = _dbHelper.BuscarCaixaAberto(usuarioId);
                // Nothing to resend without a local open caixa, so this reports false.
                if (caixaLocalParaSync == null)
                {
                    Logger.Warning("SincronizarAberturaPendente: nenhum caixa aberto localmente", "Caixa");
                    return false;
                }

                // Converte valor de abertura string para decimal de forma segura
                decimal valorAbertura = 0;
                // The stored string has commas turned into dots before parsing with the invariant
                // culture, so "150,00" reads as 150. A null or unparsable value leaves
                // valorAbertura at 0 and the return of TryParse is not checked.
                decimal.TryParse(caixaLocalParaSync.ValorAbertura?.Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out valorAbertura);

                // On success AbrirCaixaAPI already reconciles the local ID with the returned one.
                bool sucesso = AbrirCaixaAPI(usuarioId, valorAbertura, caixaLocalParaSync.Observacao ?? "");

                // Se o resultado é falso, verifica novamente na API (pode ter sido criado concorrentemente)
                if (!sucesso)
                {
                    // A failed post may mean the caixa already exists remotely, for instance
                    // created by another client, so the API is asked again before reporting
                    // failure.
                    var caixaApiPosFalha = BuscarCaixaAbertoAPI(usuarioId);
                    if (caixaApiPosFalha != null && caixaApiPosFalha.EstaAberto)
                    {
                        // Na verdade já existe na API, sincroniza o ID
                        if (caixaLocalParaSync.Id != caixaApiPosFalha.Id)
                        {
                            // Same reconciliation as the first check: renumber when IDs differ,
                            // otherwise overwrite with the API copy.
                            _dbHelper.AtualizarIdCaixaLocal(caixaLocalParaSync.Id, caixaApiPosFalha.Id, caixaApiPosFalha);
                        }
                        else
                        {
                            _dbHelper.SalvarCaixa(caixaApiPosFalha);
                        }
                        Logger.Info($"SincronizarAberturaPendente: caixa encontrado na API após falha no POST (ID {caixaApiPosFalha.Id})", "Caixa");
                        return true;
                    }
                }

                Logger.Info($"SincronizarAberturaPendente: reenvio para API = {sucesso}", "Caixa");
                return sucesso;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao sincronizar abertura pendente do caixa", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Atualiza caixa aberto com dados da API
        /// </summary>
        public bool AtualizarCaixaAberto(int usuarioId)
        {
            // Replaces local caixa data with the API's snapshot. Returns false only when the API
            // returns null; an object with Id 0 is not null, so it takes the else branch and is
            // saved locally, and EstaAberto is not checked.
            try
            {
                var caixa = BuscarCaixaAbertoAPI(usuarioId);
                if (caixa != null)
                {
                    var caixaLocal = _dbHelper.BuscarCaixaAberto(usuarioId);

                    // Se caixa local existe e ID é diferente, atualiza o ID
                    if (caixaLocal != null && caixa.Id > 0 && caixaLocal.Id != caixa.Id)
                    {
                        _dbHelper.AtualizarIdCaixaLocal(caixaLocal.Id, caixa.Id, caixa);
                        Logger.Info($"Caixa atualizado: ID local {caixaLocal.Id} -> API {caixa.Id}", "Caixa");
                    }
                    else
                    {
                        _dbHelper.SalvarCaixa(caixa);
                        Logger.Info($"Caixa atualizado com dados da API: ID {caixa.Id}", "Caixa");
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao atualizar caixa aberto", ex, "Caixa");
                return false;
            }
        }

        /// <summary>
        /// Atualiza o caixa aberto (alias para AtualizarCaixaAberto com usuario da sessão)
        /// </summary>
        public void AtualizarCaixa()
        {
            try
            {
                // The API refresh is skipped when no session user is set, but the pending replay
                // below still runs.
                if (Sessao.UsuarioID > 0)
                {
                    AtualizarCaixaAberto(Sessao.UsuarioID);
                }

                // Sincroniza sangrias/suprimentos pendentes (não enviados para API)
                var pendentes = _dbHelper.BuscarNaoFiscalNaoEnviados();
                // Replays every unsent non-fiscal row synchronously on the caller's thread; return
                // values are ignored, and successful posts are flagged as sent inside the API
                // helpers.
                foreach (var registro in pendentes)
                {
                    var operacao = registro["descricao"].ToString();
                    var valor = Convert.ToDecimal(registro["valor"]);
                    var idLocal = Convert.ToInt32(registro["id"]);
                    // The codvendedor value is what the loop sends as caixa_id below, with 0 when
                    // it is null.
                    int? empresaId = registro["codvendedor"] != null ? Convert.ToInt32(registro["codvendedor"]) : (int?)null;
                    int? contaId = registro["conta_id"] != null ? Convert.ToInt32(registro["conta_id"]) : (int?)null;
                    int? tipoPagamento = registro["tipo_pagamento"] != null ? Convert.ToInt32(registro["tipo_pagamento"]) : (int?)null;
                    var observacao = registro["observacao"]?.ToString() ?? "";

                    // Tenta sincronizar com a API
                    if (operacao == "SANGRIA")
                    {
                        // Passing idLocal lets a successful replay flag this row so it is not sent
                        // again on the next run.
                        RegistrarSangriaAPI(empresaId ?? 0, valor, observacao, contaId, tipoPagamento, idLocal);
                    }
                    else if (operacao == "SUPRIMENTO")
                    {
                        RegistrarSuprimentoAPI(empresaId ?? 0, valor, observacao, contaId, tipoPagamento, idLocal);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a failed conversion of a column value, stops the loop, so
                // the remaining rows wait for the next call.
                Logger.Error("Exceção ao atualizar caixa", ex, "Caixa");
            }
        }
    }
}
