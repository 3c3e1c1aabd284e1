/*
 * Wraps the native SiTef interactive library behind ITefService. Settings come from the Tef:Sitef
 * configuration section, and the TEFCONFIG.ini in the data directory can override them. Every
 * operation follows the same order. InicializarInterno configures the library.
 * IniciaFuncaoSiTefInterativo starts a function code. If that returns RET_CONTINUA,
 * ContinuaFuncaoSitef loops over the DLL's field requests, storing collected values in the _T_
 * fields or raising UI events whose answers are written back to the DLL. RetornoParaTefResult then
 * turns the final code into a result and confirms successful operations. The per-operation fields
 * are shared by every entry point, and all methods run synchronously, returning completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using PDV.Core.Shared.Constants;
using PDV.Core.Infrastructure.External.Integrations.Tef.Sitef;
using PDV.Integrations.Tef;

namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    /// <summary>
    /// Implementação nativa C# do TefService baseada em SiTefInterativoExemplo.c.
    /// Usa SiTEFDLL x64 (caminho de 64 bits).
    /// </summary>
    public class SitefService : ITefService
    {
        /// <summary>
        /// Return code meaning the dialog goes on. Each entry point only enters the continue loop
        /// on this value. The loop stops on any other value, which becomes the operation's result
        /// code, and 0 is treated as success.
        /// </summary>
        private const int RET_CONTINUA = 10000;

        /// <summary>
        /// Used by every configure call. ApplyTefConfigIniIfExists may overwrite its store, CNPJ
        /// and terminal after construction. The object given to the second constructor is kept by
        /// reference.
        /// </summary>
        private readonly SitefConfig _config;
        /// <summary>
        /// Only InicializarAsync assigns this. Other entry points call InicializarInterno without
        /// storing its result, so they reconfigure on every call until InicializarAsync has
        /// succeeded.
        /// </summary>
        private bool _inicializado;
        /// <summary>
        /// Handlers set -1 to stop or 1 to go back. The loop turns this into proximoComando for the
        /// very next DLL call and resets it to 0, so it affects only that call.
        /// </summary>
        private int _resultado;
        /// <summary>
        /// QR-code panel model opened by field type 50. It is kept so types 51 and 52 can close the
        /// same panel and read its answer, and it is cleared after type 51.
        /// </summary>
        private TefFuncaoInterativa? _objForm50;
        /// <summary>
        /// True only while ExecutarPendenciasAsync runs. It sends codes 134, 161, 163, 164, 211 and
        /// 1319 into pending records and stops RetornoParaTefResult from sending a confirmation.
        /// </summary>
        private bool _coletarPendencias;
        /// <summary>
        /// Receives each completed record when code 1319 arrives. It is created fresh at the start
        /// of each pending-collection run.
        /// </summary>
        private List<PendenciaTEF>? _pendenciasList;
        /// <summary>
        /// Record being built. Code 160 creates it, and code 1319 completes and appends it. Field
        /// codes arriving while it is null are dropped.
        /// </summary>
        private PendenciaTEF? _pendenciaAtual;

        /// <summary>
        /// Carries operator text plus an int that the loop passes as 100, 250 or 1000; an empty
        /// string with 0 clears the display. The int is only forwarded, so its use is up to the
        /// handler.
        /// </summary>
        public event Action<string, int>? OnMessageClient;
        /// <summary>
        /// Raised synchronously. The loop reads RespostaSitef, Interromper and Voltar right after
        /// Invoke returns, so a handler must fill them before returning.
        /// </summary>
        public event Action<TefFuncaoInterativa>? OnCallForm;
        /// <summary>
        /// Raised for field type 50 with the model kept in _objForm50.
        /// </summary>
        public event Action<TefFuncaoInterativa>? OnCallPanelQrCode;
        /// <summary>
        /// Raised by types 51 and 52 with FormFechar already set to true.
        /// </summary>
        public event Action<TefFuncaoInterativa>? OnClosePanelQrCode;

        /// <summary>
        /// Shared in/out buffer for ContinuaFuncaoSiTefInterativo. The DLL writes field text into
        /// it, and a reply for the next call is copied into it. Its full length is passed as the
        /// buffer size.
        /// </summary>
        private readonly byte[] _valorBuffer = new byte[22000];
        /// <summary>
        /// Set by field type 4 and used as the title of the next type 21 menu. Types 14, 16 and 51
        /// clear it.
        /// </summary>
        private string _cabecalhoMenu = "";
        /// <summary>
        /// Filled by code 161 outside pending collection. When non-empty it is sent as
        /// NumeroPagamentoCupom in the confirmation.
        /// </summary>
        private string _numPagamentoTEF = "";
        /// <summary>
        /// Values captured by TratarComando0 from specific field codes and read by
        /// RetornoParaTefResult. LimparCamposT resets all of them before each dialog.
        /// </summary>
        private string _T_012 = "";
        private string _T_095 = "";
        private string _T_027 = "";
        private string _T_010_001 = "";
        private string _T_010_005 = "";
        private string _T_022 = "";
        private string _T_023 = "";
        private string _T_029 = "";
        private string _T_029_000 = "";
        private string _T_010_004 = "";
        private string _T_041 = "";
        private string _T_018 = "";
        private string _T_014 = "";
        /// <summary>
        /// Document, date (yyyyMMdd) and time (HHmmss) sent when a function starts.
        /// RetornoParaTefResult reuses them for the confirmation, so both calls carry the same
        /// identifiers.
        /// </summary>
        private string _cupomFiscalAtual = "";
        private string _dataFiscalAtual = "";
        private string _horarioFiscalAtual = "";
        /// <summary>Última mensagem amigável do SiTef (ex.: CIELO - Funcao nao ativado). Exibida em negações.</summary>
        private string _ultimaMensagemSitef = "";

        /// <summary>
        /// Missing keys get defaults. An absent Tef_Empresa becomes "00000000", an absent
        /// Tef_Terminal becomes "000001", and an absent Tef_PinPadVerificar means true.
        /// </summary>
        public SitefService(IConfiguration configuration)
        {
            var sitefSection = configuration.GetSection("Tef").GetSection("Sitef");
            _config = new SitefConfig
            {
                Tef_Ip = sitefSection["Tef_Ip"] ?? "",
                Tef_Empresa = sitefSection["Tef_Empresa"] ?? "00000000",
                Tef_EmpresaCnpj = sitefSection["Tef_EmpresaCnpj"] ?? "",
                Tef_Terminal = sitefSection["Tef_Terminal"] ?? "000001",
                Tef_SoftwareHouseCnpj = sitefSection["Tef_SoftwareHouseCnpj"] ?? "",
                Tef_PinPadMensagem = sitefSection["Tef_PinPadMensagem"] ?? "    PDV Sistema   ",
                Tef_PinPadVerificar = sitefSection.GetValue<bool>("Tef_PinPadVerificar", true)
            };
            // Runs after the section is read, so values found in the ini file win over
            // configuration for the store, CNPJ and terminal.
            ApplyTefConfigIniIfExists();
        }

        public SitefService(SitefConfig config)
        {
            // This path skips the ini file, so the given object is used exactly as supplied.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>Melhor esforço: preenche Tef_Empresa, Tef_EmpresaCnpj e Tef_Terminal a partir do TEFCONFIG.ini (NUM_ESTABELECIMENTO, CNPJ_ESTABELECIMENTO, NUM_TERMINAL) da pasta de dados.</summary>
        private void ApplyTefConfigIniIfExists()
        {
            // A missing file leaves the configuration unchanged.
            var path = Path.Combine(PDV.Core.Shared.Constants.ApplicationConstants.GetDataDirectory(), "TEFCONFIG.ini");
            if (!File.Exists(path)) return;
            try
            {
                var lines = File.ReadAllLines(path);
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines)
                {
                    // Each line is split at its first '='. Lines with no '=' or starting with '='
                    // are skipped. Keys are case-insensitive, and a later duplicate key overwrites
                    // an earlier one.
                    var idx = line.IndexOf('=');
                    if (idx > 0)
                    {
                        var key = line.Substring(0, idx).Trim();
                        var val = line.Substring(idx + 1).Trim();
                        if (!string.IsNullOrEmpty(key))
                            dict[key] = val;
                    }
                }
                // Blank values are ignored. The store number is left-padded to 8 digits, so "1234"
                // becomes "00001234"; longer values are not cut.
                if (dict.TryGetValue("NUM_ESTABELECIMENTO", out var num) && !string.IsNullOrWhiteSpace(num))
                    _config.Tef_Empresa = num.Trim().PadLeft(8, '0');
                // Dots, dashes and slashes are removed, leaving the CNPJ as one unbroken string.
                if (dict.TryGetValue("CNPJ_ESTABELECIMENTO", out var cnpj) && !string.IsNullOrWhiteSpace(cnpj))
                    _config.Tef_EmpresaCnpj = cnpj.Trim().Replace(".", "").Replace("-", "").Replace("/", "");
                if (dict.TryGetValue("NUM_TERMINAL", out var term) && !string.IsNullOrWhiteSpace(term))
                    _config.Tef_Terminal = term.Trim();
            }
            catch (Exception ex)
            {
                // Read errors are only logged, and the configuration keeps whatever it held
                // before.
                Logger.TefWarn($"SitefService: erro ao ler TEFCONFIG.ini: {ex.Message}");
            }
        }

        public Task<bool> InicializarAsync(TefConfig config)
        {
            // Stores the result, so later entry points skip reinitialization only after this call
            // succeeded.
            _inicializado = InicializarInterno();
            return Task.FromResult(_inicializado);
        }

        /// <summary>Normaliza terminal para SiTef: aceita apenas 2 letras + 6 dígitos (ex.: RD000001). Se só número, converte para RDnnnnnn.</summary>
        private static string NormalizarTerminalSiTef(string? valor)
        {
            // Null or blank becomes "RD000001".
            if (string.IsNullOrWhiteSpace(valor)) return "RD000001";
            valor = valor.Trim();
            // Só números (ex.: "1")? Converte para RD000001 (2 letras + 6 dígitos).
            if (valor.Length > 0 && valor.All(c => char.IsDigit(c)))
                return "RD" + valor.PadLeft(6, '0');
            // Já tem 2 letras + dígitos (ex.: RD000001)?
            if (valor.Length >= 2 && char.IsLetter(valor[0]) && char.IsLetter(valor[1]))
            {
                // Takes only the digits that directly follow the two letters. For example, "RD12X"
                // gives "12", which becomes "RD000012". A run longer than six digits is kept
                // whole, because PadLeft never truncates.
                var digitos = valor.Length > 2 ? new string(valor.Skip(2).TakeWhile(c => char.IsDigit(c)).ToArray()) : "";
                if (digitos.Length > 0)
                    return valor.Substring(0, 2) + digitos.PadLeft(6, '0');
            }
            // Anything else, such as "XY" with no digits or "1A", is returned trimmed but
            // otherwise unchanged.
            return valor;
        }

        private bool InicializarInterno()
        {
            try
            {
                var ip = _config.Tef_Ip;
                // Store code is padded to 8 digits, so "123" becomes "00000123".
                var empresa = _config.Tef_Empresa.PadLeft(8, '0');
                var terminal = NormalizarTerminalSiTef(_config.Tef_Terminal); // SiTef exige XXnnnnnn (2 letras + 6 dígitos), ex.: RD000001
                var cnpjLoja = _config.Tef_EmpresaCnpj?.Trim() ?? "";
                var cnpjSh = _config.Tef_SoftwareHouseCnpj?.Trim() ?? "";
                // Se CNPJ loja vazio, tentar ler do TEFCONFIG.ini (CNPJ_ESTABELECIMENTO)
                if (string.IsNullOrEmpty(cnpjLoja))
                {
                    // Fallback ini read for the CNPJ only. Lines are split into at most two parts
                    // so an '=' inside the value survives. The first matching line wins here, and
                    // read errors are swallowed.
                    var iniPath = Path.Combine(PDV.Core.Shared.Constants.ApplicationConstants.GetDataDirectory(), "TEFCONFIG.ini");
                    if (File.Exists(iniPath))
                    {
                        try
                        {
                            foreach (var line in File.ReadAllLines(iniPath))
                            {
                                var parts = line.Split(new[] { '=' }, 2);
                                if (parts.Length == 2 && parts[0].Trim().Equals("CNPJ_ESTABELECIMENTO", StringComparison.OrdinalIgnoreCase))
                                {
                                    cnpjLoja = parts[1].Trim().Replace(".", "").Replace("-", "").Replace("/", "");
                                    break;
                                }
                            }
                        }
                        catch { /* ignorar */ }
                    }
                }
                // ParmsClient: formato "1=CNPJ_LOJA;2=CNPJ_SH"
                var sbParams = new StringBuilder();
                // The trailing ';' is only appended after the store CNPJ, and TrimEnd removes it
                // when the software-house CNPJ is absent.
                if (!string.IsNullOrEmpty(cnpjLoja))
                    sbParams.Append("1=").Append(cnpjLoja).Append(";");
                if (!string.IsNullOrEmpty(cnpjSh))
                    sbParams.Append("2=").Append(cnpjSh);
                // With both CNPJs L and S this produces
                // "[MultiplosCupons=1];[ParmsClient=1=L;2=S]". With only L it produces
                // "[MultiplosCupons=1];[ParmsClient=1=L]". With neither, the next line replaces it
                // with "[MultiplosCupons=1]".
                var parametrosConfig = "[MultiplosCupons=1];[ParmsClient=" + sbParams.ToString().TrimEnd(';') + "]";
                if (string.IsNullOrEmpty(cnpjLoja) && string.IsNullOrEmpty(cnpjSh))
                    parametrosConfig = "[MultiplosCupons=1]";

                // Configures the library with store, normalized terminal and the parameter string.
                // Any non-zero return aborts initialization. Codes 1 to 3 get specific messages,
                // and other codes get a generic one.
                var ret = SiTEFDLL.ConfiguraIntSiTefInterativoEx(ip, empresa, terminal, "0", parametrosConfig);
                Logger.TefInfo($"SitefService Inicializar: ConfiguraIntSiTefInterativoEx empresa={empresa} terminal={terminal} ret={ret}");
                if (ret != 0)
                {
                    var msg = ret switch
                    {
                        1 => "Endereço IP inválido ou não resolvido.",
                        2 => "Código da loja inválido.",
                        3 => "Código de terminal inválido. Use formato XXnnnnnn (2 letras + 6 dígitos), ex: RD000001.",
                        _ => $"Erro de configuração SiTef (código {ret})."
                    };
                    Logger.TefError($"SitefService Inicializar falhou: {ret} - {msg}", null);
                    return false;
                }
                // When enabled, a PinPad check returning zero or less fails initialization even
                // though configuration succeeded. On success, the permanent PinPad message is
                // written.
                if (_config.Tef_PinPadVerificar)
                {
                    ret = SiTEFDLL.VerificaPresencaPinPad();
                    if (ret <= 0)
                    {
                        Logger.TefWarn($"SitefService PinPad não encontrado: {ret}");
                        return false;
                    }
                    SiTEFDLL.EscreveMensagemPermanentePinPad(_config.Tef_PinPadMensagem);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a DLL load failure, is logged and reported as an
                // initialization failure.
                Logger.TefError("SitefService Inicializar exceção: " + ex.Message, ex);
                return false;
            }
        }

        /// <param name="valor">Valor da operação.</param>
        /// <param name="formaPagamento">Forma de pagamento (ver TefMeiosPagamento no SelneLio). Algumas São no banco de dados, outras são casos especiais, com acesso a config devolhas do Sitef</param>
        /// <param name="documentoVinculado">Documento/cupom vinculado.</param>

        public Task<TefRetornoResult> IniciarTransacaoAsync(decimal valor, string? formaPagamento, string? documentoVinculado = "")
        {
            try
            {
                // Initialization is retried here, but a success does not set _inicializado, so the
                // next call retries again.
                if (!_inicializado && !InicializarInterno())
                {
                    return Task.FromResult(new TefRetornoResult
                    {
                        Sucesso = false,
                        Mensagem = "SiTef não inicializado. Verifique configurações.",
                        CodigoRetorno = -1
                    });
                }

                // The PinPad is rechecked before every sale. A missing PinPad returns code 50001,
                // which MensagemErroSitef also maps.
                if (_config.Tef_PinPadVerificar)
                {
                    var pinPadRet = SiTEFDLL.VerificaPresencaPinPad();
                    if (pinPadRet <= 0)
                    {
                        Logger.TefWarn($"SitefService IniciarTransacao: PinPad não encontrado (VerificaPresencaPinPad={pinPadRet})");
                        return Task.FromResult(new TefRetornoResult
                        {
                            Sucesso = false,
                            Mensagem = "PinPad não encontrado. Conecte o leitor de cartão e tente novamente.",
                            CodigoRetorno = 50001
                        });
                    }
                }

                var funcao = ObterFuncaoSiTef(formaPagamento);
                // Log text documents the three codes ObterFuncaoSiTef can return.
                Logger.TefInfo($"SitefService IniciarTransacao: formaPagamento=\"{formaPagamento ?? ""}\" -> funcao SiTef={funcao} (2=Débito, 3=Crédito, 122=PIX - SelneLio)");
                // The value is formatted without thousands separators and with a comma decimal, so 1234.5 becomes "1234,50".
                var valorStr = valor.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                // An empty document number is replaced with the current time as HHmmss. The values
                // are stored in fields so the confirmation in RetornoParaTefResult sends the same
                // identifiers.
                _cupomFiscalAtual = string.IsNullOrEmpty(documentoVinculado) ? DateTime.Now.ToString("HHmmss") : documentoVinculado;
                _dataFiscalAtual = DateTime.Now.ToString("yyyyMMdd");
                _horarioFiscalAtual = DateTime.Now.ToString("HHmmss");
                var docVinc = _cupomFiscalAtual;
                var dataFisc = _dataFiscalAtual;
                var horaFisc = _horarioFiscalAtual;
                var operador = "PDV";
                var parametros = "{TipoTratamento=4}";
                // PIX (function 122) adds the QR-code parameters to the standard TipoTratamento
                // one.
                if (funcao == 122)
                    parametros = "{TelaUnicaQRCode=1}{TipoTratamento=4}{DevolveStringQRCode=1}";

                var ret = SiTEFDLL.IniciaFuncaoSiTefInterativo(funcao, valorStr, docVinc, dataFisc, horaFisc, operador, parametros);
                Logger.TefInfo($"SitefService IniciarTransacao: IniciaFuncaoSiTefInterativo funcao={funcao} ret={ret}");

                // Any return other than RET_CONTINUA, including 0, skips the loop. The fields are
                // cleared and the result is built with "Transação não iniciada." as fallback text.
                if (ret != RET_CONTINUA)
                {
                    LimparCamposT();
                    return Task.FromResult(RetornoParaTefResult(ret, "Transação não iniciada."));
                }

                // No message argument is passed, so a failure text comes from the last SiTef
                // message or the code table.
                ret = ContinuaFuncaoSitef();
                return Task.FromResult(RetornoParaTefResult(ret));
            }
            catch (Exception ex)
            {
                // Exceptions become a failed result with code -100, which maps to the
                // internal-error text.
                Logger.TefError("SitefService IniciarTransacaoAsync exceção: " + ex.Message, ex);
                return Task.FromResult(new TefRetornoResult
                {
                    Sucesso = false,
                    Mensagem = ex.Message,
                    CodigoRetorno = -100
                });
            }
        }

        /// <summary>
        /// Drives the DLL dialog until it returns something other than RET_CONTINUA, and returns
        /// that final code.
        /// </summary>
        private int ContinuaFuncaoSitef()
        {
            // Clears the collected fields and the last SiTef message before the first request.
            LimparCamposT();
            var proximoComando = 0;
            int ret;
            var enviarCliente = false;

            do
            {
                int tipoCampo = 0;
                long tamMinimoBuffer = 0;
                short tamMaximoBuffer = 0;
                short continua = 0;

                // The buffer is zeroed before each call unless the previous iteration placed a
                // reply in it, which must reach the DLL intact.
                if (!enviarCliente)
                    Array.Clear(_valorBuffer, 0, _valorBuffer.Length);
                enviarCliente = false;

                // The ref arguments come back holding the field type, sizes and continue flag for
                // this request. proximoComando carries a stop or go-back command for this one call
                // only.
                ret = SiTEFDLL.ContinuaFuncaoSiTefInterativo(ref tipoCampo, ref tamMinimoBuffer, ref tamMaximoBuffer, ref continua, _valorBuffer, _valorBuffer.Length, proximoComando);
                proximoComando = 0;

                // Reads the buffer as ASCII, drops NUL padding and trims whitespace to get the
                // field text.
                string mensagem = Encoding.ASCII.GetString(_valorBuffer).Replace("\0", "").Trim();
                string comandoRetornado = "";

                // Field handling only happens while the dialog continues. The request that ends
                // the loop is not processed.
                if (ret == RET_CONTINUA)
                {
                    switch (tipoCampo)
                    {
                        case 0:
                            // For type 0, the value the DLL returned in tamMinimoBuffer is passed
                            // as the code that selects which field is being stored.
                            TratarComando0((int)tamMinimoBuffer, mensagem);
                            break;
                        case 1:
                        case 2:
                            // Non-blank display text is remembered so a later denial can show it
                            // instead of a generic code message.
                            if (!string.IsNullOrWhiteSpace(mensagem))
                                _ultimaMensagemSitef = mensagem;
                            OnMessageClient?.Invoke(mensagem, 100);
                            break;
                        case 3:
                            comandoRetornado = TratarComando3(mensagem);
                            break;
                        case 4:
                            _cabecalhoMenu = mensagem;
                            break;
                        case 11:
                        case 12:
                        case 13:
                            // Types 11 to 13 clear the operator display.
                            OnMessageClient?.Invoke("", 0);
                            break;
                        case 14:
                        case 16:
                            _cabecalhoMenu = "";
                            break;
                        case 20:
                            comandoRetornado = TratarComando20(mensagem);
                            break;
                        case 21:
                            comandoRetornado = TratarComando21(mensagem);
                            break;
                        case 22:
                            TratarComando22(mensagem);
                            break;
                        case 30:
                            comandoRetornado = TratarComando30((int)tamMinimoBuffer, tamMaximoBuffer, continua, mensagem);
                            break;
                        case 34:
                            comandoRetornado = TratarComando34((int)tamMinimoBuffer, tamMaximoBuffer, continua, mensagem);
                            break;
                        case 50:
                            TratarComando50(mensagem);
                            break;
                        case 51:
                            comandoRetornado = TratarComando51(mensagem);
                            break;
                        case 52:
                            comandoRetornado = TratarComando52();
                            break;
                    }

                    // A handler's stop (-1) or go-back (1) becomes the command for the next DLL
                    // call and is then reset.
                    if (_resultado == -1)
                    {
                        proximoComando = -1;
                        _resultado = 0;
                    }
                    else if (_resultado == 1)
                    {
                        proximoComando = 1;
                        _resultado = 0;
                    }

                    if (!string.IsNullOrEmpty(comandoRetornado))
                    {
                        // Each reply is zero-padded to 22000 characters and copied into the
                        // buffer. enviarCliente then prevents the next iteration from clearing it.
                        var bytes = Encoding.ASCII.GetBytes(comandoRetornado + new string((char)0, 22000 - comandoRetornado.Length));
                        Array.Copy(bytes, _valorBuffer, Math.Min(bytes.Length, _valorBuffer.Length));
                        enviarCliente = true;
                    }
                }
            } while (ret == RET_CONTINUA);

            return ret;
        }

        private void LimparCamposT()
        {
            // Covers every collected value and the payment number, plus the last SiTef message.
            // The fiscal document fields and the menu header are left as they are.
            _T_012 = _T_095 = _T_027 = _T_010_001 = _T_010_005 = "";
            _T_022 = _T_023 = _T_029 = _T_029_000 = _T_010_004 = _T_041 = _T_018 = _T_014 = "";
            _numPagamentoTEF = "";
            _ultimaMensagemSitef = "";
        }

        /// <summary>
        /// The parameter holds the field code, not the field type. Codes not listed are ignored.
        /// </summary>
        private void TratarComando0(int tipoCampo, string mensagem)
        {
            switch (tipoCampo)
            {
                // Code 100 also presets the authorization code to "0", which a later code 135
                // overwrites.
                case 100: _T_014 = mensagem; _T_027 = "0"; break;
                case 105:
                    if (mensagem.Length >= 14)
                    {
                        // Needs at least 14 characters laid out as YYYYMMDDhhmmss. The first eight
                        // become DDMMYYYY in _T_022, and the next six, hhmmss, go to _T_023.
                        // Shorter values are ignored.
                        _T_022 = mensagem.Substring(6, 2) + mensagem.Substring(4, 2) + mensagem.Substring(0, 4);
                        _T_023 = mensagem.Substring(8, 6);
                    }
                    break;
                // Newlines become '|' so a multi-line receipt fits in one field.
                case 121: _T_029 = mensagem?.Replace("\n", "|") ?? ""; break;
                case 122: _T_029_000 = mensagem?.Replace("\n", "|") ?? ""; break;
                case 130: _T_041 = mensagem; break;
                case 131: _T_010_001 = mensagem; break;
                case 133:
                // Both codes write _T_012, so whichever arrives last wins. Code 133 is padded to 9
                // digits, so "123" becomes "000000123", while 614 is kept as sent.
                case 614: _T_012 = tipoCampo == 133 ? mensagem.PadLeft(9, '0') : mensagem; break;
                case 134:
                    // While collecting pending records the value goes to the current record
                    // unpadded. Otherwise it is padded to 9 digits.
                    if (_coletarPendencias && _pendenciaAtual != null) _pendenciaAtual.NSU = mensagem ?? "";
                    else _T_095 = mensagem.PadLeft(9, '0');
                    break;
                case 135: _T_027 = mensagem; break;
                case 136: _T_010_004 = mensagem; break;
                case 156: _T_010_005 = mensagem; break;
                // A new 160 before a 1319 replaces the unfinished record, which is then lost.
                case 160: if (_coletarPendencias) _pendenciaAtual = new PendenciaTEF { NoCupom = mensagem ?? "" }; break;
                // Outside pending collection this is the payment number later sent with the
                // confirmation.
                case 161: if (_coletarPendencias && _pendenciaAtual != null) _pendenciaAtual.IdPag = mensagem ?? ""; else _numPagamentoTEF = mensagem ?? ""; break;
                case 163: if (_coletarPendencias && _pendenciaAtual != null) _pendenciaAtual.DataFiscal = mensagem ?? ""; break;
                case 164: if (_coletarPendencias && _pendenciaAtual != null) _pendenciaAtual.HoraFiscal = mensagem ?? ""; break;
                case 211: if (_coletarPendencias && _pendenciaAtual != null) _pendenciaAtual.CodDaFuncao = mensagem ?? ""; break;
                case 1319:
                    // Code 1319 is the last field of a pending record. It completes the record,
                    // appends it, and clears the current record for the next 160.
                    if (_coletarPendencias && _pendenciaAtual != null)
                    {
                        _pendenciaAtual.ValOriginal = mensagem ?? "";
                        _pendenciasList?.Add(_pendenciaAtual);
                        _pendenciaAtual = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Only shows the text, with 250 passed as the int, and returns an empty reply, so nothing
        /// is written back for this field.
        /// </summary>
        private string TratarComando3(string mensagem)
        {
            var objForm = new TefFuncaoInterativa { DataType = TefDataTypeEnum.Message, TipoCampo = 3, Mensagem = mensagem ?? "Confirma?" };
            OnMessageClient?.Invoke(mensagem ?? "", 250);
            return "";
        }

        private string TratarComando20(string mensagem)
        {
            // Default answer is "0" unless the handler changes RespostaSitef.
            var model = new TefFuncaoInterativa
            {
                DataType = TefDataTypeEnum.Confirmation,
                TipoCampo = 20,
                RespostaSitef = "0",
                Mensagem = string.IsNullOrEmpty(mensagem) ? "Confirma?" : mensagem
            };
            OnCallForm?.Invoke(model);
            // Interrupting sets the stop command and sends no reply. Otherwise the handler's
            // answer is sent.
            _resultado = model.Interromper ? -1 : 0;
            return (model.Interromper ? "" : (model.RespostaSitef ?? ""));
        }

        private string TratarComando21(string mensagem)
        {
            // The menu text is split on ';' and each part trimmed. Empty entries are dropped, and
            // an empty menu gets a single "1:Sem opções" item so the form always has something to
            // show.
            var partes = (mensagem ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var itens = new List<string>();
            foreach (var p in partes)
            {
                var t = p.Trim();
                if (!string.IsNullOrEmpty(t)) itens.Add(t);
            }
            if (itens.Count == 0) itens.Add("1:Sem opções");
            var model = new TefFuncaoInterativa
            {
                DataType = TefDataTypeEnum.Menu,
                Titulo = _cabecalhoMenu ?? "TEF - Selecione uma opção",
                ItensMenu = itens.ToArray()
            };
            Logger.TefInfo($"SitefService Menu (21): exibindo {itens.Count} opções");
            OnCallForm?.Invoke(model);
            // Interromper is checked before Voltar, so a stop wins when a handler sets both.
            _resultado = model.Interromper ? -1 : (model.Voltar ? 1 : 0);
            var resp = (model.RespostaSitef ?? "").Trim();
            // A blank answer becomes "0" so the DLL always receives a reply unless the operator
            // stopped.
            if (string.IsNullOrEmpty(resp)) resp = "0";
            Logger.TefInfo($"SitefService Menu (21): resposta={resp} Interromper={model.Interromper} Voltar={model.Voltar}");
            return model.Interromper ? "" : resp;
        }

        private void TratarComando22(string mensagem)
        {
            // Also remembered as the last SiTef message for denial texts.
            if (!string.IsNullOrWhiteSpace(mensagem))
                _ultimaMensagemSitef = mensagem;
            // Empty text falls back to "Aguarde ....." before the wait form is raised. No reply is
            // returned.
            var model = new TefFuncaoInterativa { DataType = TefDataTypeEnum.Await, Mensagem = string.IsNullOrEmpty(mensagem) ? "Aguarde ....." : mensagem };
            Logger.TefInfo($"SitefService Aguarde (22): {model.Mensagem}");
            OnCallForm?.Invoke(model);
        }

        private string TratarComando30(int tipoCampo, int tamMin, int tamMax, string mensagem)
        {
            var model = new TefFuncaoInterativa
            {
                DataType = TefDataTypeEnum.Numeric,
                TipoCampo = tipoCampo,
                TamanhoMinimo = (short)tamMin,
                TamanhoMaximo = (short)tamMax,
                Titulo = mensagem
            };
            // Returns whatever the handler typed. An empty answer writes nothing back, and the
            // buffer is cleared on the next iteration.
            OnCallForm?.Invoke(model);
            _resultado = model.Interromper ? -1 : (model.Voltar ? 1 : 0);
            return model.RespostaSitef ?? "";
        }

        private string TratarComando34(int tipoCampo, int tamMin, int tamMax, string mensagem)
        {
            var model = new TefFuncaoInterativa
            {
                DataType = TefDataTypeEnum.Currency,
                TipoCampo = tipoCampo,
                TamanhoMinimo = (short)tamMin,
                TamanhoMaximo = (short)tamMax,
                Titulo = mensagem
            };
            // Same flow as TratarComando30, but the model is marked as a currency entry.
            OnCallForm?.Invoke(model);
            _resultado = model.Interromper ? -1 : (model.Voltar ? 1 : 0);
            return model.RespostaSitef ?? "";
        }

        private void TratarComando50(string mensagem)
        {
            // Opens the QR-code panel and keeps its model so types 51 and 52 can close it. No
            // reply is sent at this step.
            _objForm50 = new TefFuncaoInterativa { DataType = TefDataTypeEnum.QrCode, TipoCampo = 50, Mensagem = mensagem, FormAberto = true };
            OnCallPanelQrCode?.Invoke(_objForm50);
        }

        private string TratarComando51(string mensagem)
        {
            // Shows the text with 1000 passed as the int. Only when the type 50 panel is still
            // open is it closed, and its answer and stop flag used.
            OnMessageClient?.Invoke(mensagem ?? "", 1000);
            var strRet = "";
            if (_objForm50 != null && _objForm50.FormAberto)
            {
                _objForm50.FormFechar = true;
                OnClosePanelQrCode?.Invoke(_objForm50);
                strRet = _objForm50.RespostaSitef ?? "";
                _resultado = _objForm50.Interromper ? -1 : 0;
            }
            // The panel model and menu header are cleared even when no panel was open.
            _objForm50 = null;
            _cabecalhoMenu = "";
            return strRet;
        }

        private string TratarComando52()
        {
            // Acts only when the open panel was interrupted by the operator. It closes the panel,
            // sets the stop command, and returns the panel's answer. Otherwise it returns an empty
            // reply.
            if (_objForm50 != null && _objForm50.FormAberto && _objForm50.Interromper)
            {
                _objForm50.FormFechar = true;
                OnClosePanelQrCode?.Invoke(_objForm50);
                _resultado = -1;
                return _objForm50.RespostaSitef ?? "";
            }
            return "";
        }

        /// <summary>Mapeia forma de pagamento para função SiTef. 3=Crédito, 2=Débito, 122=PIX. Usa palavras-chave no texto; sem sufixo (D/C/P) para não poluir o termo enviado.</summary>
        private static int ObterFuncaoSiTef(string? formaPagamento)
        {
            if (string.IsNullOrEmpty(formaPagamento)) return 3;
            if (formaPagamento.IndexOf("Débito", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (formaPagamento.IndexOf("Debito", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (formaPagamento.IndexOf("Crédito", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (formaPagamento.IndexOf("Credito", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (string.Equals(formaPagamento, "PIX", StringComparison.OrdinalIgnoreCase)) return 122;
            if (string.Equals(formaPagamento, "TEF POS", StringComparison.OrdinalIgnoreCase)) return 3;
            return 3;
        }

        private TefRetornoResult RetornoParaTefResult(int ret, string? msgExtra = null)
        {
            // Only 0 counts as success. Administrative, activation and cancellation results also
            // pass through here, so a 0 confirms them too.
            if (ret == 0)
            {
                var dataHora = "";
                // The date-time text is filled only when both the date and time codes arrived.
                if (!string.IsNullOrEmpty(_T_022) && !string.IsNullOrEmpty(_T_023))
                    dataHora = _T_022 + " " + _T_023;

                if (!_coletarPendencias)
                {
                    var paramAdic = string.IsNullOrEmpty(_numPagamentoTEF) ? "" : "NumeroPagamentoCupom=" + _numPagamentoTEF;
                    // Confirms with the same document, date and time sent at the start. The first
                    // argument is 1, while CancelarTransacaoAsync passes 0. This is skipped while
                    // collecting pending records.
                    SiTEFDLL.FinalizaFuncaoSiTefInterativo(1, _cupomFiscalAtual, _dataFiscalAtual, _horarioFiscalAtual, paramAdic);
                }

                var resultado = new SitefTransacaoData
                {
                    PaymentUniqueid = int.TryParse(_T_012, out var pu) ? pu : 0,
                    PaymentStatus = 4,
                    PaymentMessage = "Autorizado",
                    CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    PaymentData = new SitefPaymentData
                    {
                        AuthorizationCode = _T_027,
                        NSU = _T_095,
                        Brand = _T_010_001,
                        Operadora = _T_010_005,
                        DataHora = dataHora,
                        ViaCliente = _T_029,
                        ViaCaixa = _T_029_000
                    }
                };

                return new TefRetornoResult
                {
                    Sucesso = true,
                    CodigoAutorizacao = _T_027,
                    NsuHost = _T_095,
                    NsuLocal = _T_012,
                    DataHoraTransacao = DateTime.TryParse(_T_022 + " " + _T_023, out var dt) ? dt : DateTime.Now,
                    Bandeira = _T_010_001,
                    UltimosDigitos = _T_010_004,
                    Mensagem = "Transação autorizada",
                    CodigoRetorno = 0,
                    DadosAdicionais = JsonConvert.SerializeObject(resultado)
                };
            }

            // Failures still return whatever fields were collected before the dialog ended.
            return new TefRetornoResult
            {
                Sucesso = false,
                CodigoAutorizacao = _T_027,
                NsuHost = _T_095,
                NsuLocal = _T_012,
                Bandeira = _T_010_001,
                Mensagem = ObterMensagemNegacao(ret, msgExtra),
                CodigoRetorno = ret
            };
        }

        /// <summary>Retorna mensagem para negação/erro: prioriza mensagem amigável do SiTef (ex.: Funcao nao ativado) para o operador entender.</summary>
        private string ObterMensagemNegacao(int ret, string? msgExtra)
        {
            // Priority is the last non-blank SiTef message, then the caller's label, then the code
            // table. For example, ret -40 with no SiTef message and no label gives "Transação
            // negada pelo SiTef".
            var baseMsg = msgExtra ?? MensagemErroSitef(ret);
            if (!string.IsNullOrWhiteSpace(_ultimaMensagemSitef))
                baseMsg = _ultimaMensagemSitef.Trim();
            // Configuration-related texts get an operator hint about terminal activation and the
            // TEF settings appended.
            if (baseMsg?.IndexOf("não configurado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                baseMsg?.IndexOf("nao configurado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                baseMsg?.IndexOf("nao ativado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                baseMsg?.IndexOf("não ativado", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                baseMsg += "\n\nDica: No Menu TEF, execute 'Ativação do terminal'. Em Config Sistema > TEF/Sitef, confira Empresa (Loja), Terminal e CNPJ da loja.";
            }
            return baseMsg ?? MensagemErroSitef(ret);
        }

        private static string MensagemErroSitef(int codigo)
        {
            // Unknown codes produce "Erro TEF: " followed by the code.
            return codigo switch
            {
                -1 => "Módulo não inicializado",
                -2 => "Operação cancelada pelo operador",
                -3 => "Código de função inválido",
                -5 => $"Sem comunicação com o SiTef",
                -6 => "Operação cancelada pelo usuário",
                -40 => "Transação negada pelo SiTef",
                -43 => "Falha no PinPad",
                -50 => "Transação não segura",
                -100 => "Erro interno do módulo",
                50001 => "PinPad não encontrado",
                _ => $"Erro TEF: {codigo}"
            };
        }

        public Task<bool> ConfirmarTransacaoAsync(string codigoAutorizacao, string? nsuHost = null, string? documentoVinculado = "")
        {
            try
            {
                // Confirms with the current date and time rather than those of the original start.
                // It returns true whenever the call does not throw.
                var data = DateTime.Now.ToString("yyyyMMdd");
                var hora = DateTime.Now.ToString("HHmmss");
                SiTEFDLL.FinalizaFuncaoSiTefInterativo(1, documentoVinculado ?? "", data, hora, "");
                return Task.FromResult(true);
            }
            catch { return Task.FromResult(false); }
        }

        public Task<bool> CancelarTransacaoAsync(string codigoAutorizacao, string? nsuHost = null, string? documentoVinculado = "", DateTime? dataTransacao = null)
        {
            try
            {
                // Sends 0 as the first argument. The transaction's own date and time are used when
                // supplied, otherwise the current ones.
                var data = (dataTransacao ?? DateTime.Now).ToString("yyyyMMdd");
                var hora = (dataTransacao ?? DateTime.Now).ToString("HHmmss");
                SiTEFDLL.FinalizaFuncaoSiTefInterativo(0, documentoVinculado ?? "", data, hora, "");
                return Task.FromResult(true);
            }
            catch { return Task.FromResult(false); }
        }

        public bool VerificarDisponibilidade()
        {
            // Without an IP or store code this reports unavailable without touching the library.
            if (string.IsNullOrEmpty(_config.Tef_Ip) || string.IsNullOrEmpty(_config.Tef_Empresa))
                return false;
            try
            {
                // Tries initialization when not yet done. The result is not stored in
                // _inicializado.
                return _inicializado || InicializarInterno();
            }
            catch { return false; }
        }

        /// <summary>Testa comunicação com o SiTef no endereço/IP do cliente (connect = IP). Informa endereço na mensagem.</summary>
        public Task<TefRetornoResult> TestarComunicacaoAsync()
        {
            // An empty IP falls back to the local loopback address, which also appears in every
            // message.
            var enderecoTef = string.IsNullOrEmpty(_config.Tef_Ip) ? "127.0.0.1" : _config.Tef_Ip.Trim();
            try
            {
                // Sempre reconfigura com os valores atuais do config.
                var codigoLoja = _config.Tef_Empresa.PadLeft(8, '0');
                var numeroTerminal = NormalizarTerminalSiTef(_config.Tef_Terminal);
                // Both CNPJs are always included, even when empty, and a VersaoAutomacaoCielo
                // parameter is added. This reconfigures the library with a parameter string
                // different from InicializarInterno's.
                var parmsClient = "[VersaoAutomacaoCielo=G310];[ParmsClient=1=" + _config.Tef_EmpresaCnpj + ";2=" + _config.Tef_SoftwareHouseCnpj + "]";
                int retNative = SiTEFDLL.ConfiguraIntSiTefInterativoEx(enderecoTef, codigoLoja, numeroTerminal, "0", parmsClient);
                Logger.TefInfo($"SitefService TestarComunicacao: ConfiguraIntSiTefInterativoEx endereco={enderecoTef} ret={retNative}");
                if (retNative != 0)
                {
                    var msg = $"Falha na configuração SiTef em {enderecoTef}. Código: {retNative}.";
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = msg, CodigoRetorno = retNative });
                }

                var data = DateTime.Now.ToString("yyyyMMdd");
                var hora = DateTime.Now.ToString("HHmmss");
                // The pending-transaction count serves as the connectivity probe. -5 means no
                // communication, -13 is accepted as success, any other negative fails, and zero or
                // more is success.
                var test = SiTEFDLL.ObtemQuantidadeTransacoesPendentes(data, hora);
                Logger.TefInfo($"SitefService TestarComunicacao: ObtemQuantidadeTransacoesPendentes ret={test}");
                if (test == -5)
                {
                    var msg = $"Sem comunicação com o SiTef em {enderecoTef}. Verifique se o cliente SiTef está em execução.";
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = msg, CodigoRetorno = -5 });
                }
                if (test < 0 && test != -13) // -13 = sem transações pendentes ok
                {
                    var msg = $"Falha ao testar SiTef em {enderecoTef}. Código: {test}. {MensagemErroSitef(test)}";
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = msg, CodigoRetorno = test });
                }
                return Task.FromResult(new TefRetornoResult
                    { Sucesso = true, Mensagem = $"SiTef ativo em {enderecoTef}. Comunicação OK.", CodigoRetorno = 0 });
            }
            catch (Exception ex)
            {
                Logger.TefError("SitefService TestarComunicacao exceção: " + ex.Message, ex);
                return Task.FromResult(new TefRetornoResult
                {
                    Sucesso = false,
                    Mensagem = $"Erro ao testar SiTef em {enderecoTef}: {ex.Message}",
                    CodigoRetorno = -100
                });
            }
        }

        /// <summary>Abre o Menu TEF (função 110). Permite ativação do terminal, pendências, reimpressão etc.</summary>
        public Task<TefRetornoResult> ExecutarAdministrativoAsync(string? documentoVinculado = "")
        {
            try
            {
                Logger.TefInfo("SitefService ExecutarAdministrativoAsync: iniciando função 110");
                if (!_inicializado && !InicializarInterno())
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = "SiTef não inicializado", CodigoRetorno = -1 });

                var valorStr = "0,00";
                // Only null gets a time-based document. An empty string, the default, is sent as
                // empty.
                var docVinc = documentoVinculado ?? DateTime.Now.ToString("HHmmss");
                var dataFisc = DateTime.Now.ToString("yyyyMMdd");
                var horaFisc = DateTime.Now.ToString("HHmmss");
                _cupomFiscalAtual = docVinc;
                _dataFiscalAtual = dataFisc;
                _horarioFiscalAtual = horaFisc;
                var operador = "PDV";
                var parametros = "{TipoTratamento=4}";

                // Function 110 opens the administrative menu. The continue loop runs only if the
                // start asked for it.
                LimparCamposT();
                var ret = SiTEFDLL.IniciaFuncaoSiTefInterativo(110, valorStr, docVinc, dataFisc, horaFisc, operador, parametros);
                Logger.TefInfo($"SitefService ExecutarAdministrativoAsync: IniciaFuncao 110 ret={ret}");
                if (ret == RET_CONTINUA)
                    ret = ContinuaFuncaoSitef();
                Logger.TefInfo($"SitefService ExecutarAdministrativoAsync: fim ret={ret}");
                // A failure without a SiTef message falls back to the label "Administrativo".
                return Task.FromResult(RetornoParaTefResult(ret, "Administrativo"));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = ex.Message, CodigoRetorno = -100 });
            }
        }

        /// <summary>Ativa o terminal SiTef (função 111). Obrigatório a cada instalação antes de usar.</summary>
        public Task<TefRetornoResult> ExecutarAtivacaoAsync()
        {
            try
            {
                if (!_inicializado && !InicializarInterno())
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = "SiTef não inicializado", CodigoRetorno = -1 });

                var valorStr = "0,00";
                // The document number is always the current time as HHmmss.
                var docVinc = DateTime.Now.ToString("HHmmss");
                var dataFisc = DateTime.Now.ToString("yyyyMMdd");
                var horaFisc = DateTime.Now.ToString("HHmmss");
                _cupomFiscalAtual = docVinc;
                _dataFiscalAtual = dataFisc;
                _horarioFiscalAtual = horaFisc;
                var operador = "PDV";
                var parametros = "{TipoTratamento=4}";

                LimparCamposT();
                var ret = SiTEFDLL.IniciaFuncaoSiTefInterativo(111, valorStr, docVinc, dataFisc, horaFisc, operador, parametros);
                Logger.TefInfo($"SitefService Ativação: IniciaFuncaoSiTefInterativo 111 ret={ret}");
                if (ret == RET_CONTINUA)
                    ret = ContinuaFuncaoSitef();
                // Ao final: PinPad com a mensagem da loja.
                if (ret == 0 && _config.Tef_PinPadVerificar)
                    SiTEFDLL.EscreveMensagemPermanentePinPad(_config.Tef_PinPadMensagem);
                return Task.FromResult(RetornoParaTefResult(ret, "Ativação"));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = ex.Message, CodigoRetorno = -100 });
            }
        }

        /// <summary>Realiza cancelamento de venda no SiTef. Função 200 = cancelamento; 210 = cancelamento estorno (crédito).</summary>
        public Task<TefRetornoResult> ExecutarCancelamentoAsync(string documentoVinculado, string? operador = "", int funcao = 200)
        {
            try
            {
                // A blank document becomes the current time, and a blank operator becomes "PDV".
                // The function code defaults to 200.
                if (string.IsNullOrWhiteSpace(documentoVinculado))
                    documentoVinculado = DateTime.Now.ToString("HHmmss");
                if (!_inicializado && !InicializarInterno())
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = "SiTef não inicializado", CodigoRetorno = -1 });

                var valorStr = "0,00";
                var docVinc = documentoVinculado;
                var dataFisc = DateTime.Now.ToString("yyyyMMdd");
                var horaFisc = DateTime.Now.ToString("HHmmss");
                _cupomFiscalAtual = docVinc;
                _dataFiscalAtual = dataFisc;
                _horarioFiscalAtual = horaFisc;
                var oper = string.IsNullOrEmpty(operador) ? "PDV" : operador;
                var parametros = "{TipoTratamento=4}";

                LimparCamposT();
                var ret = SiTEFDLL.IniciaFuncaoSiTefInterativo(funcao, valorStr, docVinc, dataFisc, horaFisc, oper, parametros);
                Logger.TefInfo($"SitefService Cancelamento: IniciaFuncaoSiTefInterativo funcao={funcao} ret={ret}");
                if (ret == RET_CONTINUA)
                    ret = ContinuaFuncaoSitef();
                // Success goes through RetornoParaTefResult, which sends the confirmation with
                // first argument 1.
                return Task.FromResult(RetornoParaTefResult(ret, "Cancelamento"));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = ex.Message, CodigoRetorno = -100 });
            }
        }

        /// <summary>Coleta pendências de transações SiTef (função 130). Coleta os campos de cada pendência, do 160 ao 1319.</summary>
        public Task<TefRetornoResult> ExecutarPendenciasAsync()
        {
            try
            {
                if (!_inicializado && !InicializarInterno())
                    return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = "SiTef não inicializado", CodigoRetorno = -1 });

                // The flag must be set before the dialog starts so codes 160 to 1319 are routed
                // into records. It is cleared after the loop and in the exception handler.
                _coletarPendencias = true;
                _pendenciasList = new List<PendenciaTEF>();
                _pendenciaAtual = null;
                // Document "0" and no extra parameters are sent for this query.
                _cupomFiscalAtual = "0";
                _dataFiscalAtual = DateTime.Now.ToString("yyyyMMdd");
                _horarioFiscalAtual = DateTime.Now.ToString("HHmmss");
                var valorStr = "0,00";
                var docVinc = _cupomFiscalAtual;
                var dataFisc = _dataFiscalAtual;
                var horaFisc = _horarioFiscalAtual;
                var operador = "PDV";
                var parametros = "";

                LimparCamposT();
                var ret = SiTEFDLL.IniciaFuncaoSiTefInterativo(130, valorStr, docVinc, dataFisc, horaFisc, operador, parametros);
                Logger.TefInfo($"SitefService ExecutarPendenciasAsync: IniciaFuncaoSiTefInterativo 130 ret={ret}");
                if (ret == RET_CONTINUA)
                    ret = ContinuaFuncaoSitef();
                _coletarPendencias = false;
                if (ret == 0)
                {
                    // On success the confirmation is sent here instead of through
                    // RetornoParaTefResult. The collected records are returned as JSON, an empty
                    // array when none arrived.
                    SiTEFDLL.FinalizaFuncaoSiTefInterativo(1, docVinc, dataFisc, horaFisc, "");
                    var pendencias = _pendenciasList ?? new List<PendenciaTEF>();
                    return Task.FromResult(new TefRetornoResult
                    {
                        Sucesso = true,
                        Mensagem = "Pendências obtidas.",
                        CodigoRetorno = 0,
                        DadosAdicionais = JsonConvert.SerializeObject(pendencias)
                    });
                }
                // Failures use the shared result builder with "Pendências" as fallback text. The
                // flag is already cleared at this point, so the builder behaves as for any other
                // operation.
                return Task.FromResult(RetornoParaTefResult(ret, "Pendências"));
            }
            catch (Exception ex)
            {
                _coletarPendencias = false;
                return Task.FromResult(new TefRetornoResult { Sucesso = false, Mensagem = ex.Message, CodigoRetorno = -100 });
            }
        }
    }
}
