/*
 * Runs one card transaction through the CliSiTef interactive calls and turns the outcome into a
 * TefRetornoResult. ExecutarTransacao configures the library, starts the function, then polls
 * ContinuaFuncaoSiTefInterativo. While polling, it passes display text to onMensagemVisor and
 * hands the receipt to onComprovante, whose answer decides whether
 * FinalizaTransacaoSiTefInterativo confirms or undoes the transaction. Failures at every step come
 * back as a result with Sucesso false and a code rather than as an exception. A confirmed receipt
 * is parsed by ExtrairResultadoComprovante for the authorization and NSU values.
 */
using System;
using System.Text;
using System.Threading;
using PDV.Integrations.Tef;

namespace PDV.Core.Infrastructure.External.Integrations.Tef
{
    /// <summary>
    /// TEF via Sitef: executa o fluxo interativo completo usando CliSiTef32I.dll.
    /// Exibe mensagens do TEF (visor) e processa tela de comprovante.
    /// </summary>
    public static class SitefTefHelper
    {
        private const int RetornoContinua = 10000;
        private const int RetornoFimFluxo = -9;
        private const int RetornoSucesso = 0;
        /// <summary>
        /// When ContinuaFuncaoSiTefInterativo reports this field type, the buffer holds the receipt
        /// text and the confirmation branch of the loop runs.
        /// </summary>
        private const int TipoCampoComprovante = 121;

        /// <summary>
        /// Executa transação completa: Configura -> IniciaFuncao -> Loop (Mensagem/Comprovante) -> Sucesso/Cancelar.
        /// </summary>
        public static TefRetornoResult ExecutarTransacao(
            SitefConfig config,
            int funcao,
            string valor,
            string numeroCupom,
            Action<string>? onMensagemVisor = null,
            Func<string, bool?>? onComprovante = null)
        {
            // This check sits before the try, so a null config or a blank IP returns code -1
            // without touching the library.
            if (config == null || string.IsNullOrWhiteSpace(config.Tef_Ip))
                return new TefRetornoResult { Sucesso = false, Mensagem = "Configuração Sitef inválida ou IP não informado.", CodigoRetorno = -1 };

            try
            {
                // The ?? fallbacks apply only when a caller sets these properties to null, since
                // SitefConfig initializes all of them.
                int rc = CliSiTefInterop.ConfiguraIntSiTefInterativoEx(
                    config.Tef_Ip,
                    config.Tef_Empresa ?? "00000000",
                    config.Tef_Terminal ?? "sw000001",
                    0,
                    "[MultiplosCupons=1]");

                // A non-zero setup code stops here and takes its text from
                // ObterMensagemConfiguracao; for example, rc 3 gives the invalid-terminal message.
                if (rc != 0)
                    return new TefRetornoResult { Sucesso = false, Mensagem = ObterMensagemConfiguracao(rc), CodigoRetorno = rc };

                // The date and time are captured once and reused for the start call and for every
                // finalize call, so all of them carry the same values.
                var dataFiscal = DateTime.Now.ToString("yyyyMMdd");
                var horaFiscal = DateTime.Now.ToString("HHmmss");
                var paramAdic = "001";

                rc = CliSiTefInterop.IniciaFuncaoSiTefInterativo(funcao, valor, numeroCupom, dataFiscal, horaFiscal, paramAdic, "");
                // Only 10000 opens the interactive loop; any other code, 0 included, is returned
                // as a failure.
                if (rc != RetornoContinua)
                    return new TefRetornoResult { Sucesso = false, Mensagem = ObterMensagemRetorno(rc), CodigoRetorno = rc };

                int proximoComando = 0, tipoCampo = 0, tamanhoMinimo = 0, tamanhoMaximo = 0;
                // The library writes each message into this 20000-byte buffer, and the same size
                // is passed as its length argument.
                int bufferSize = 20000;
                var buffer = new byte[bufferSize];
                int continuar = 0;
                string comprovanteCompleto = "";
                bool comprovanteRecebido = false;

                while (true)
                {
                    // The buffer is cleared before each call so bytes left from a longer earlier
                    // message cannot trail a shorter new one. The NUL trim below relies on this.
                    Array.Clear(buffer, 0, buffer.Length);
                    rc = CliSiTefInterop.ContinuaFuncaoSiTefInterativo(
                        ref proximoComando, ref tipoCampo, ref tamanhoMinimo, ref tamanhoMaximo, buffer, bufferSize, continuar);

                    var mensagem = Encoding.ASCII.GetString(buffer).TrimEnd('\0');

                    // Only these command values forward the buffer text to onMensagemVisor; other
                    // commands are polled without display.
                    if (proximoComando == 1 || proximoComando == 3 || proximoComando == 4 || proximoComando == 21 || proximoComando == 22 || proximoComando == 30)
                        onMensagemVisor?.Invoke(mensagem);

                    // The receipt check runs before the return code is examined, so a receipt is
                    // handled even on the call that ends the flow.
                    if (tipoCampo == TipoCampoComprovante)
                    {
                        comprovanteCompleto = mensagem;
                        comprovanteRecebido = true;
                        var confirm = onComprovante?.Invoke(mensagem);
                        // A null answer finalizes with 0 and reports a cancellation with code -15.
                        // This also happens when no onComprovante callback was given.
                        if (confirm == null)
                        {
                            CliSiTefInterop.FinalizaTransacaoSiTefInterativo(0, numeroCupom, dataFiscal, horaFiscal);
                            return new TefRetornoResult { Sucesso = false, Mensagem = "Operação cancelada.", CodigoRetorno = -15 };
                        }
                        // An answer of true finalizes with 1 and leaves the loop for parsing;
                        // false finalizes with 0 and returns code -2.
                        CliSiTefInterop.FinalizaTransacaoSiTefInterativo((short)(confirm.Value ? 1 : 0), numeroCupom, dataFiscal, horaFiscal);
                        if (!confirm.Value)
                            return new TefRetornoResult { Sucesso = false, Mensagem = "Transação desfeita.", CodigoRetorno = -2 };
                        break;
                    }

                    // Any code other than 10000 ends the flow. A code of 0 leaves the loop, a
                    // positive code is reported as a denial carrying that code, and a negative
                    // one, -9 included, takes its text from ObterMensagemRetorno.
                    if (rc == RetornoFimFluxo || rc != RetornoContinua)
                    {
                        if (rc == RetornoSucesso)
                            break;
                        if (rc > 0)
                            return new TefRetornoResult { Sucesso = false, Mensagem = $"Transação negada (código {rc}).", CodigoRetorno = rc };
                        return new TefRetornoResult { Sucesso = false, Mensagem = ObterMensagemRetorno(rc), CodigoRetorno = rc };
                    }

                    // Polls every 150 ms, and the loop has no iteration limit.
                    Thread.Sleep(150);
                }

                // A flow that ends with 0 without a receipt is confirmed here, since the receipt
                // branch is what confirms otherwise. The parse then gets an empty string and
                // returns success.
                if (!comprovanteRecebido)
                    CliSiTefInterop.FinalizaTransacaoSiTefInterativo(1, numeroCupom, dataFiscal, horaFiscal);
                return ExtrairResultadoComprovante(comprovanteCompleto);
            }
            catch (DllNotFoundException)
            {
                return new TefRetornoResult { Sucesso = false, Mensagem = "CliSiTef32I.dll não encontrada. Instale o CliSiTef no diretório da aplicação.", CodigoRetorno = -8 };
            }
            catch (Exception ex)
            {
                return new TefRetornoResult { Sucesso = false, Mensagem = ex.Message, CodigoRetorno = -100 };
            }
        }

        /// <summary>
        /// The result always has Sucesso true and DataHoraTransacao set to now, with the raw
        /// receipt kept in DadosAdicionais; only the authorization and NSU fields depend on the
        /// text.
        /// </summary>
        private static TefRetornoResult ExtrairResultadoComprovante(string? comprovante)
        {
            var result = new TefRetornoResult { Sucesso = true, DataHoraTransacao = DateTime.Now, DadosAdicionais = comprovante };
            if (string.IsNullOrEmpty(comprovante)) return result;

            // A backslash also counts as a line break here, and empty pieces are dropped.
            var linhas = comprovante.Split(new[] { '\n', '\r', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var l in linhas)
            {
                var t = l.Trim().ToUpperInvariant();
                // The first matching line wins. For "aut: 123456" the uppercased text has AUT: at
                // index 0, and the remainder yields 123456. "AUTORIZACAO: 999" contains no AUT:,
                // so the prefix is removed instead and 999 remains.
                if (t.StartsWith("AUT:") || t.StartsWith("AUTORIZACAO:") || t.Contains("AUT:"))
                {
                    var idx = t.IndexOf("AUT:", StringComparison.Ordinal);
                    if (idx >= 0)
                        result.CodigoAutorizacao = ExtrairValorDepois(t.Substring(idx + 4));
                    else
                        result.CodigoAutorizacao = ExtrairValorDepois(t.Replace("AUTORIZACAO:", ""));
                    break;
                }
            }
            foreach (var l in linhas)
            {
                var t = l.Trim().ToUpperInvariant();
                // Only a line starting with one of these prefixes counts, and the first match
                // wins: "NSU HOST: 0042" yields 0042, still uppercased from above.
                if (t.StartsWith("NSU:") || t.StartsWith("NSU HOST:"))
                {
                    result.NsuHost = ExtrairValorDepois(t.Replace("NSU HOST:", "").Replace("NSU:", ""));
                    break;
                }
            }
            // An authorization line with nothing after it, such as "AUT:", also ends up as OK.
            if (string.IsNullOrEmpty(result.CodigoAutorizacao))
                result.CodigoAutorizacao = "OK";
            return result;
        }

        private static string ExtrairValorDepois(string s)
        {
            // Trims spaces, then trailing colons, then spaces again, so " 123456 :" becomes
            // 123456.
            return s.Trim().TrimEnd(':').Trim();
        }

        private static string ObterMensagemConfiguracao(int codigo)
        {
            return codigo switch
            {
                0 => "SiTef conectado.",
                1 => "Endereço de IP inválido ou não resolvido.",
                2 => "Código de empresa SiTef inválido.",
                3 => "Código de terminal inválido.",
                6 => "Erro na inicialização TCP/IP.",
                7 => "Memória insuficiente.",
                8 => "CliSitef não encontrada ou corrompida.",
                10 => "Sem acesso à pasta da CliSitef ou privilégios insuficientes.",
                _ => $"Erro de configuração SiTef: {codigo}"
            };
        }

        /// <summary>
        /// Unlisted positive codes read as a denial and unlisted negative ones as a generic SiTef
        /// error, both showing the number.
        /// </summary>
        private static string ObterMensagemRetorno(int codigo)
        {
            return codigo switch
            {
                0 => "Sucesso.",
                10000 => "Continuar.",
                -1 => "Módulo não inicializado.",
                -2 => "Operação cancelada pelo operador.",
                -3 => "Função/modalidade inexistente ou inválida.",
                -4 => "Falta de memória.",
                -5 => "Sem comunicação com o SiTef.",
                -6 => "Operação cancelada pelo usuário no pinpad.",
                -9 => "Fluxo encerrado.",
                -10 => "Parâmetro obrigatório não informado.",
                -12 => "Erro na rotina iterativa.",
                -15 => "Operação cancelada pela automação.",
                -20 => "Parâmetro inválido.",
                -30 => "Erro de acesso ao arquivo.",
                -40 => "Transação negada pelo servidor SiTef.",
                -41 => "Dados inválidos.",
                -43 => "Problema no pinpad.",
                -50 => "Transação não segura.",
                -100 => "Erro interno do módulo.",
                _ => codigo > 0 ? $"Transação negada (código {codigo})." : $"Erro SiTef: {codigo}"
            };
        }
    }
}
