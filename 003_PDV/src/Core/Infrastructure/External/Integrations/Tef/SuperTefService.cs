/*
 * Implements ITefService over the SuperTEF HTTP API through SuperTefClient. Settings come either
 * from the Tef section of the decrypted application settings or from a SuperTefConfig passed in.
 * The shared client exists only once both Token and ClienteChave are set. A sale creates one
 * payment and polls its details until it is paid, cancelled or the timeout passes, reporting
 * progress through OnMessageClient. Confirmation reports success and cancellation reports failure
 * without calling the API; the administrative, test, activation, TEF cancellation and pendency
 * operations return code -3.
 */
using System;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using PDV.Integrations.Tef;
using PDV.Core.Infrastructure;
using PDV.Core.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;

namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    /// <summary>
    /// Serviço TEF usando SuperTEF API (HTTP).
    /// </summary>
    public class SuperTefService : ITefService
    {
        /// <summary>
        /// Null until both Token and ClienteChave are non-empty. It is not readonly because
        /// InicializarAsync can create it later. While it is null, a sale returns -1 and
        /// availability is false.
        /// </summary>
        private SuperTefClient _client;
        private readonly SuperTefConfig _config;
        private const int INTERVALO_POLL_MS = 2500;
        private const int STATUS_PAGO = 4;
        private const int STATUS_CANCELADO = 5;

        /// <summary>
        /// Receives a progress text and an int that this class always sends as 0. It fires once
        /// after the payment is created and again after each poll that is neither paid nor
        /// cancelled.
        /// </summary>
        public event Action<string, int> OnMessageClient;
        public event Action<TefFuncaoInterativa> OnCallForm;
        public event Action<TefFuncaoInterativa> OnCallPanelQrCode;
        public event Action<TefFuncaoInterativa> OnClosePanelQrCode;

        /// <summary>
        /// Reads the settings the same way as the fiscal configuration loader. A missing file gives
        /// "{}", which leaves BaseUrl at its default, Token and ClienteChave empty, PosId 0 and a
        /// 120-second timeout, so no client is created.
        /// </summary>
        public SuperTefService()
        {
            Logger.TefInfo("SuperTefService: Carregando configuração do appsettings.json");
            string content;
            try { content = AppSettingsManager.GetDecryptedJsonContent(); }
            catch (System.IO.FileNotFoundException) { content = "{}"; }
            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
            {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonStream(ms)
                .Build();

            // TimeoutTransacao is read from the Tef section itself, while the credentials and
            // PosId come from Tef:SuperTef; a missing or non-numeric PosId becomes 0.
            var tefSection = configuration.GetSection("Tef");
            var superTefSection = tefSection.GetSection("SuperTef");

            _config = new SuperTefConfig
            {
                BaseUrl = superTefSection["BaseUrl"] ?? "https://api.supertef.com.br/api",
                Token = superTefSection["Token"] ?? "",
                ClienteChave = superTefSection["ClienteChave"] ?? "",
                PosId = int.TryParse(superTefSection["PosId"], out var posId) ? posId : 0,
                TimeoutSegundos = int.TryParse(tefSection["TimeoutTransacao"], out var timeout) ? timeout : 120
            };

            // The log shows at most the first 8 characters of ClienteChave followed by "***", and
            // only whether Token is set; a key of 8 characters or fewer appears in full.
            Logger.TefInfo($"SuperTefService: Config carregada | BaseUrl={_config.BaseUrl} | ClienteChave={(string.IsNullOrEmpty(_config.ClienteChave) ? "(vazio)" : _config.ClienteChave.Substring(0, Math.Min(8, _config.ClienteChave.Length)) + "***")} | Token={(string.IsNullOrEmpty(_config.Token) ? "(vazio)" : "***")} | PosId={_config.PosId}");

            if (!string.IsNullOrEmpty(_config.Token) && !string.IsNullOrEmpty(_config.ClienteChave))
            {
                _client = new SuperTefClient(_config.BaseUrl, _config.Token);
                Logger.TefInfo("SuperTefService: Cliente HTTP criado com sucesso");
            }
            else
            {
                Logger.TefWarn("SuperTefService: Cliente NÃO criado - Token ou ClienteChave vazios. Verifique Tef:SuperTef em appsettings.json");
            }
            } // end using (ms)
        }

        /// <summary>
        /// Takes the configuration as given; a null argument throws, and missing credentials leave
        /// the client null without the warning the other constructor logs.
        /// </summary>
        public SuperTefService(SuperTefConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Logger.TefInfo($"SuperTefService(Config): BaseUrl={_config.BaseUrl} | PosId={_config.PosId}");
            if (!string.IsNullOrEmpty(_config.Token) && !string.IsNullOrEmpty(_config.ClienteChave))
            {
                _client = new SuperTefClient(_config.BaseUrl, _config.Token);
                Logger.TefInfo("SuperTefService(Config): Cliente HTTP criado");
            }
        }

        /// <summary>
        /// The TefConfig argument is not read. It creates the client from the stored configuration
        /// only if none exists yet, so repeated calls keep the first client, and it returns whether
        /// a client exists afterwards.
        /// </summary>
        public Task<bool> InicializarAsync(TefConfig config)
        {
            if (_client == null && !string.IsNullOrEmpty(_config.Token) && !string.IsNullOrEmpty(_config.ClienteChave))
                _client = new SuperTefClient(_config.BaseUrl, _config.Token);
            return Task.FromResult(_client != null);
        }

        /// <summary>
        /// Result codes: 0 approved, -1 not configured, -5 timeout, -6 cancelled, -100 any
        /// exception while creating or polling, except a failed status query, which waits for the
        /// next poll.
        /// </summary>
        public async Task<TefRetornoResult> IniciarTransacaoAsync(decimal valor, string formaPagamento, string documentoVinculado = "")
        {
            Logger.TefInfo($"IniciarTransacaoAsync: valor={valor:N2} | formaPagamento={formaPagamento ?? "(null)"} | documentoVinculado={documentoVinculado ?? "(vazio)"}");
            if (_client == null)
            {
                Logger.TefError("IniciarTransacaoAsync: SuperTEF não configurado - ClienteChave ou Token vazios");
                return new TefRetornoResult
                {
                    Sucesso = false,
                    Mensagem = "SuperTEF não configurado. Verifique ClienteChave e Token em appsettings.json.",
                    CodigoRetorno = -1
                };
            }

            // Maps the payment method to the API transaction type, checking in this order: exact
            // "TEF POS" in any case gives "0", then text containing "Crédito" gives "2", "Débito"
            // gives "1" and "PIX" gives "3". Null or unmatched text stays "1"; for example "Cartão
            // de Crédito" gives "2" and "Dinheiro" gives "1".
            string transactionType = "1";
            if (string.Equals(formaPagamento, "TEF POS", StringComparison.OrdinalIgnoreCase))
                transactionType = "0";
            else if (formaPagamento?.Contains("Crédito", StringComparison.OrdinalIgnoreCase) == true)
                transactionType = "2";
            else if (formaPagamento?.Contains("Débito", StringComparison.OrdinalIgnoreCase) == true)
                transactionType = "1";
            else if (formaPagamento?.Contains("PIX", StringComparison.OrdinalIgnoreCase) == true)
                transactionType = "3";

            // Without a linked document, the order id is "PDV_" plus the local time to the second
            // (yyyyMMddHHmmss), so two such sales started in the same second get the same id.
            string orderId = !string.IsNullOrEmpty(documentoVinculado) ? documentoVinculado : $"PDV_{DateTime.Now:yyyyMMddHHmmss}";
            // Formats the amount in Brazilian style whatever the machine culture: 1234.5 gives
            // "Venda PDV - R$ 1.234,50".
            string orderDescription = $"Venda PDV - R$ {valor.ToString("N2", new System.Globalization.CultureInfo("pt-BR"))}";

            // A PosId of 0 or less is sent as null; boxing to object lets the same argument carry
            // either an int or null.
            object posId = _config.PosId > 0 ? (object)_config.PosId : null;

            Logger.TefInfo($"IniciarTransacaoAsync: Enviando para API | transactionType={transactionType} | orderId={orderId} | posId={posId ?? "null"}");

            try
            {
                var pagamento = await _client.CriarPagamentoAsync(
                    _config.ClienteChave,
                    posId,
                    transactionType,
                    installmentCount: 1,
                    installmentType: 1,
                    amount: valor,
                    orderId: orderId,
                    description: orderDescription
                );

                int paymentUniqueid = pagamento.PaymentUniqueid;
                Logger.TefInfo($"IniciarTransacaoAsync: Pagamento criado | payment_uniqueid={paymentUniqueid} | status={pagamento.PaymentStatus} | msg={pagamento.PaymentMessage}");

                OnMessageClient?.Invoke("Aguardando aprovação no PinPad...", 0);

                // Polling até status = 4 (Pago) ou 5 (Cancelado) ou timeout
                var timeout = TimeSpan.FromSeconds(_config.TimeoutSegundos);
                // Elapsed time is measured in UTC, so a change in the local clock offset, such as
                // a daylight-saving shift, does not lengthen or shorten the wait.
                var inicio = DateTime.UtcNow;
                // The deadline is checked before each pause. With the defaults of 120 s and 2500
                // ms this gives at most about 48 queries, and one may start just before the
                // deadline; request time adds to each cycle.
                while (DateTime.UtcNow - inicio < timeout)
                {
                    // The pause comes first, so the first status query happens 2.5 s after the
                    // payment is created.
                    await Task.Delay(INTERVALO_POLL_MS);

                    SuperTefPagamento detalhe;
                    try
                    {
                        detalhe = await _client.DetalharPagamentoAsync(paymentUniqueid);
                    }
                    catch (Exception ex)
                    {
                        // A failed status query does not end the wait, since the payment can still
                        // be approved on the terminal; the next poll asks again.
                        Logger.TefWarn("IniciarTransacaoAsync: consulta de status falhou - " + ex.Message);
                        continue;
                    }
                    pagamento = detalhe;

                    // Paid is checked before cancelled, so a detail that reports both counts as
                    // approved.
                    if (detalhe.EstaPago)
                    {
                        Logger.TefInfo($"IniciarTransacaoAsync: Pagamento APROVADO | payment_uniqueid={paymentUniqueid}");
                        return SuperTefPagamentoParaTefRetorno(detalhe, true);
                    }

                    if (detalhe.EstaCancelado)
                    {
                        Logger.TefWarn($"IniciarTransacaoAsync: Pagamento CANCELADO | payment_uniqueid={paymentUniqueid}");
                        // A cancelled result still carries any authorization code, NSU and brand
                        // the API returned, and uses a fixed message when PaymentMessage is null.
                        return new TefRetornoResult
                        {
                            Sucesso = false,
                            Mensagem = detalhe.PaymentMessage ?? "Pagamento cancelado pelo usuário.",
                            CodigoRetorno = -6,
                            CodigoAutorizacao = detalhe.PaymentData?.AuthorizationCode,
                            NsuHost = detalhe.PaymentData?.NSU,
                            Bandeira = detalhe.PaymentData?.Brand
                        };
                    }

                    OnMessageClient?.Invoke("Aguardando... " + (detalhe.PaymentMessage ?? "Processando"), 0);
                }

                // Reached when no poll saw paid or cancelled before the deadline, including when
                // every status query failed.
                Logger.TefWarn("IniciarTransacaoAsync: Timeout aguardando aprovação no PinPad");
                return new TefRetornoResult
                {
                    Sucesso = false,
                    Mensagem = "Tempo esgotado aguardando aprovação no PinPad.",
                    CodigoRetorno = -5
                };
            }
            catch (Exception ex)
            {
                // Catches failures while creating the payment and anything thrown outside the
                // inner query try; the exception message becomes the result message.
                Logger.TefError("IniciarTransacaoAsync: Exceção - " + ex.Message, ex);
                return new TefRetornoResult
                {
                    Sucesso = false,
                    Mensagem = ex.Message,
                    CodigoRetorno = -100
                };
            }
        }

        /// <summary>
        /// Always reports success without contacting the API; the arguments are not read.
        /// </summary>
        public Task<bool> ConfirmarTransacaoAsync(string codigoAutorizacao, string nsuHost = null, string documentoVinculado = "")
        {
            return Task.FromResult(true);
        }

        public Task<bool> CancelarTransacaoAsync(string codigoAutorizacao, string nsuHost = null, string documentoVinculado = "", DateTime? dataTransacao = null)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Requires the client, both credentials and a non-negative PosId. PosId 0 passes here,
        /// even though a sale then sends a null pos id.
        /// </summary>
        public bool VerificarDisponibilidade()
        {
            var available = _client != null && !string.IsNullOrEmpty(_config.Token) && !string.IsNullOrEmpty(_config.ClienteChave) && _config.PosId >= 0;
            Logger.TefInfo($"SuperTefService.VerificarDisponibilidade: {(available ? "SIM" : "NÃO")} (client={_client != null}, token={!string.IsNullOrEmpty(_config.Token)}, clienteChave={!string.IsNullOrEmpty(_config.ClienteChave)}, posId={_config.PosId})");
            return available;
        }

        /// <summary>
        /// Unsupported operations in this service all return code -3 with a message that gives the
        /// reason.
        /// </summary>
        public Task<TefRetornoResult> ExecutarAdministrativoAsync(string documentoVinculado = "")
        {
            // Não disponível na API SuperTEF
            return Task.FromResult(new TefRetornoResult
            {
                Sucesso = false,
                Mensagem = "Função administrativa não disponível via SuperTEF.",
                CodigoRetorno = -3
            });
        }

        public Task<TefRetornoResult> TestarComunicacaoAsync()
        {
            return Task.FromResult(new TefRetornoResult
            {
                Sucesso = false,
                Mensagem = "Teste de comunicação disponível apenas com Provider SiTef.",
                CodigoRetorno = -3
            });
        }

        public Task<TefRetornoResult> ExecutarAtivacaoAsync()
        {
            return Task.FromResult(new TefRetornoResult
            {
                Sucesso = false,
                Mensagem = "Ativação não disponível via SuperTEF. Use SiTef no Provider.",
                CodigoRetorno = -3
            });
        }

        public Task<TefRetornoResult> ExecutarCancelamentoAsync(string documentoVinculado, string operador = "", int funcao = 200)
        {
            return Task.FromResult(new TefRetornoResult
            {
                Sucesso = false,
                Mensagem = "Cancelamento TEF não disponível via SuperTEF. Use SiTef no Provider.",
                CodigoRetorno = -3
            });
        }

        public Task<TefRetornoResult> ExecutarPendenciasAsync()
        {
            return Task.FromResult(new TefRetornoResult
            {
                Sucesso = false,
                Mensagem = "Pendências disponível apenas com Provider SiTef.",
                CodigoRetorno = -3
            });
        }

        /// <summary>
        /// Builds the approved result. NsuLocal is the payment's unique id, and the authorization
        /// time is parsed with the current culture, falling back to now when it is missing or
        /// unparsable. Card digits are left empty, and the whole payment is serialized to JSON in
        /// DadosAdicionais. CodigoRetorno is 0 whatever sucesso is.
        /// </summary>
        private static TefRetornoResult SuperTefPagamentoParaTefRetorno(SuperTefPagamento p, bool sucesso)
        {
            var data = p.PaymentData;
            var dataValida = DateTime.TryParse(p.PaymentData?.AuthorizationDateTime, out var dt);
            return new TefRetornoResult
            {
                Sucesso = sucesso,
                CodigoAutorizacao = data?.AuthorizationCode ?? "",
                NsuHost = data?.NSU ?? "",
                NsuLocal = p.PaymentUniqueid.ToString(),
                DataHoraTransacao = dataValida ? dt : DateTime.Now,
                Bandeira = data?.Brand ?? "",
                UltimosDigitos = "",
                Mensagem = p.PaymentMessage ?? "Transação autorizada",
                CodigoRetorno = 0,
                DadosAdicionais = Newtonsoft.Json.JsonConvert.SerializeObject(p)
            };
        }
    }

    /// <summary>
    /// Settings for SuperTefService. Token and ClienteChave default to null, which the service
    /// treats like empty, so a new instance gets no client.
    /// </summary>
    public class SuperTefConfig
    {
        public string BaseUrl { get; set; } = "https://api.supertef.com.br/api";
        /// <summary>Token de autenticação.</summary>
        public string Token { get; set; }
        public string ClienteChave { get; set; }
        /// <summary>
        /// Values of 0 or less make a sale send a null pos id.
        /// </summary>
        public int PosId { get; set; }
        /// <summary>
        /// Upper bound, in seconds, on the polling loop after the payment is created.
        /// </summary>
        public int TimeoutSegundos { get; set; } = 120;
    }
}
