/*
 * Writes error entries to daily text files in the folder given by ApplicationConstants: one
 * general file, plus per-type files for API reads, API sends, emission and TEF. The writing
 * methods funnel into Log or LogEspecializado, which drop any level other than ERROR before
 * touching the disk, so info, warning and success calls produce no output. Both writers share one
 * lock and build the file name from today's date on each call. They swallow exceptions, so a
 * failed write never throws to the caller. Files older than 30 days are deleted at type
 * initialization, and after that at most once per calendar day from inside the writers.
 */
using System;
using System.IO;
using System.Linq;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Shared
{
    public static class Logger
    {
        /// <summary>
        /// Set once in the static constructor; every path built by the writers and by the cleanup
        /// is relative to it.
        /// </summary>
        private static readonly string _logsDirectory;
        /// <summary>
        /// Guards the append and the cleanup check in both Log and LogEspecializado, so entries
        /// from different threads of this process are written one at a time.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Starts at MinValue and the static constructor does not change it, so the first write of
        /// the process that reaches the append runs a second cleanup and then records today's date.
        /// </summary>
        private static DateTime _lastCleanupDate = DateTime.MinValue;

        private const bool SomenteErros = true;

        private const string LOG_TYPE_API_CONSUMO = "api-consumo";
        private const string LOG_TYPE_API_ENVIO = "api-envio";
        private const string LOG_TYPE_EMISSAO = "emissao";
        private const string LOG_TYPE_TEF = "tef";

        /// <summary>
        /// The single level filter: only "ERROR", compared case-insensitively, passes; "INFO",
        /// "WARN" or null return false.
        /// </summary>
        private static bool DevePersistir(string nivel)
        {
            return string.Equals(nivel, "ERROR", StringComparison.OrdinalIgnoreCase);
        }

        static Logger()
        {
            // Folder creation failures are ignored here, because each writer tries to create the
            // folder again before appending.
            _logsDirectory = ApplicationConstants.GetCaminhoPastaLogs();
            try
            {
                if (!Directory.Exists(_logsDirectory))
                    Directory.CreateDirectory(_logsDirectory);
            }
            catch { }

            CleanupOldLogs();
        }

        /// <summary>
        /// Routed through Log, whose ERROR-only filter discards INFO, so this call does no file
        /// access.
        /// </summary>
        public static void Info(string mensagem, string? contexto = null)
        {
            Log("INFO", mensagem, contexto);
        }

        /// <summary>
        /// Like Info, the WARN level is rejected by the filter, so nothing is written.
        /// </summary>
        public static void Warning(string mensagem, string? contexto = null)
        {
            Log("WARN", mensagem, contexto);
        }

        /// <summary>Máscara para log de chave fiscal (tokens API).</summary>
        public static string MascararSegredo(string? valor)
        {
            // Null, empty or whitespace-only input yields "(vazio)". Otherwise the trimmed value
            // shows only its length, plus its first four characters when it is longer than eight:
            // "ABCDEFGHIJ" gives "ABCD****(10)", while an eight-character value gives "****(8)".
            if (string.IsNullOrWhiteSpace(valor))
                return "(vazio)";
            var v = valor.Trim();
            if (v.Length > 8)
                return $"{v.Substring(0, 4)}****({v.Length})";
            return $"****({v.Length})";
        }

        public static void Error(string mensagem, string? contexto = null)
        {
            Log("ERROR", mensagem, contexto);
        }

        public static void Error(string mensagem, Exception ex, string? contexto = null)
        {
            // A null message becomes empty so concatenation still works. The exception text and at
            // most three stack-trace lines are appended, joined with " | " so the entry stays on
            // one line.
            string mensagemCompleta = mensagem ?? "";
            if (ex != null)
            {
                mensagemCompleta += $" | Exceção: {ex.Message}";
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackTraceLines = ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    var stackTraceLimitado = string.Join(" | ", stackTraceLines.Take(3));
                    mensagemCompleta += $" | StackTrace: {stackTraceLimitado}";
                }
            }
            Log("ERROR", mensagemCompleta, contexto);
        }

        public static void Debug(string mensagem, string? contexto = null)
        {
            // DEBUG removido do log
        }

        private static string GetLogFilePath()
        {
            // The date is read from local time on every call, so entries after midnight go to a
            // new file with no rollover step; names look like log-yyyy-MM-dd.txt.
            string fileName = $"log-{DateTime.Now:yyyy-MM-dd}.txt";
            return Path.Combine(_logsDirectory, fileName);
        }

        private static void Log(string nivel, string mensagem, string? contexto = null)
        {
            // The filter runs before the lock, so discarded levels cost no locking or file access.
            if (!DevePersistir(nivel))
                return;

            try
            {
                lock (_lockObject)
                {
                    string logPath = GetLogFilePath();
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Entries read "timestamp [LEVEL] [context] message"; the bracketed context is
                    // left out when contexto is null or empty.
                    string contextoStr = !string.IsNullOrEmpty(contexto) ? $"[{contexto}] " : "";
                    string logEntry = $"{timestamp} [{nivel}] {contextoStr}{mensagem}";

                    // Recreates the folder if it was removed after startup or could not be created
                    // in the static constructor.
                    var logDir = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(logDir))
                    {
                        if (!Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                        }
                    }

                    // File.AppendText creates the file when it is absent, and the using block
                    // closes it after each line, so no handle stays open between entries.
                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        sw.WriteLine(logEntry);
                    }

                    // Limpeza automática diária (executa apenas uma vez por dia)
                    if (DateTime.Now.Date != _lastCleanupDate.Date)
                    {
                        // Runs inside the lock, so the cleanup cannot delete a file while another
                        // thread is appending through this class.
                        CleanupOldLogs();
                        _lastCleanupDate = DateTime.Now.Date;
                    }
                }
            }
            catch (Exception)
            {
                // Falha silenciosa - logging é importante mas não pode quebrar a aplicação
            }
        }

        // ============================================
        // MÉTODOS ESPECIALIZADOS PARA API
        // ============================================
        // Os registros de sucesso não são gravados; apenas os erros vão para o log.

        /// <summary>
        /// Registra consumo de uma rota API (GET)
        /// </summary>
        public static void ApiConsumo(
            string endpoint,
            string metodo = "GET",
            int? statusCode = null,
            long? tempoRespostaMs = null,
            int? quantidadeItens = null,
            long? tamanhoRespostaBytes = null,
            string? detalhes = null)
        {
        }

        /// <summary>
        /// Registra erro em consumo de API
        /// </summary>
        public static void ApiConsumoErro(
            string endpoint,
            string metodo = "GET",
            int? statusCode = null,
            string? mensagemErro = null,
            Exception? ex = null,
            long? tempoRespostaMs = null)
        {
            // Fields are appended in a fixed order: method and endpoint, status, time, message,
            // exception; unset ones are skipped. For example, GET /x with status 500 and 1200 ms
            // gives "GET /x | ERRO | Status: 500 | Tempo: 1200ms".
            var logEntry = new System.Text.StringBuilder();
            logEntry.Append($"{metodo} {endpoint} | ERRO");
            if (statusCode.HasValue) logEntry.Append($" | Status: {statusCode}");
            if (tempoRespostaMs.HasValue) logEntry.Append($" | Tempo: {tempoRespostaMs}ms");
            if (!string.IsNullOrEmpty(mensagemErro)) logEntry.Append($" | {mensagemErro}");
            if (ex != null)
            {
                logEntry.Append($" | Exceção: {ex.Message}");
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackTraceLines = ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    // Only the first two stack-trace lines are kept here, one fewer than
                    // Error(string, Exception) keeps.
                    logEntry.Append($" | StackTrace: {string.Join(" | ", stackTraceLines.Take(2))}");
                }
            }

            // Written to the log-api-consumo file only; the general log gets no copy.
            LogEspecializado(LOG_TYPE_API_CONSUMO, "ERROR", logEntry.ToString());
        }

        /// <summary>
        /// Registra envio de dados para API (POST/PUT/DELETE)
        /// </summary>
        public static void ApiEnvio(
            string endpoint,
            string metodo = "POST",
            int? statusCode = null,
            long? tempoRespostaMs = null,
            long? tamanhoPayloadBytes = null,
            long? tamanhoRespostaBytes = null,
            string? identificador = null,
            string? detalhes = null)
        {
        }

        /// <summary>
        /// Registra erro em envio para API
        /// </summary>
        public static void ApiEnvioErro(
            string endpoint,
            string metodo = "POST",
            int? statusCode = null,
            string? mensagemErro = null,
            Exception? ex = null,
            long? tempoRespostaMs = null,
            string? identificador = null,
            string? respostaErro = null)
        {
            var logEntry = new System.Text.StringBuilder();
            logEntry.Append($"{metodo} {endpoint} | ERRO");
            // When given, the identifier is placed right after the method and endpoint, ahead of
            // status and time.
            if (!string.IsNullOrEmpty(identificador)) logEntry.Append($" | ID: {identificador}");
            if (statusCode.HasValue) logEntry.Append($" | Status: {statusCode}");
            if (tempoRespostaMs.HasValue) logEntry.Append($" | Tempo: {tempoRespostaMs}ms");
            if (!string.IsNullOrEmpty(mensagemErro)) logEntry.Append($" | {mensagemErro}");
            if (!string.IsNullOrEmpty(respostaErro))
            {
                // Response bodies over 200 characters are cut to their first 200 followed by
                // "...", so a 350-character body is logged as 203 characters.
                var respostaLimitada = respostaErro.Length > 200 ? respostaErro.Substring(0, 200) + "..." : respostaErro;
                logEntry.Append($" | Resposta: {respostaLimitada}");
            }
            if (ex != null)
            {
                logEntry.Append($" | Exceção: {ex.Message}");
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackTraceLines = ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    logEntry.Append($" | StackTrace: {string.Join(" | ", stackTraceLines.Take(2))}");
                }
            }

            // Written to the log-api-envio file only.
            LogEspecializado(LOG_TYPE_API_ENVIO, "ERROR", logEntry.ToString());
        }

        // ============================================
        // MÉTODOS ESPECIALIZADOS PARA EMISSÃO
        // ============================================

        /// <summary>
        /// Registra início de emissão de NFC-e/NF-e
        /// </summary>
        public static void EmissaoInicio(
            int cupomId,
            string tipo = "NFCe",
            string? ambiente = null)
        {
        }

        /// <summary>
        /// Registra sucesso na emissão de NFC-e/NF-e
        /// </summary>
        public static void EmissaoSucesso(
            int cupomId,
            string chaveAcesso,
            string numeroProtocolo,
            int numeroNfce,
            string tipo = "NFCe",
            long? tempoEmissaoMs = null,
            string? ambiente = null)
        {
        }

        /// <summary>
        /// Registra erro na emissão de NFC-e/NF-e
        /// </summary>
        public static void EmissaoErro(
            int cupomId,
            string tipo = "NFCe",
            int? codigoStatus = null,
            string? mensagemErro = null,
            Exception? ex = null,
            long? tempoEmissaoMs = null,
            string? ambiente = null)
        {
            // Built by concatenation in the order cupom, type, code, time, environment, message,
            // exception. For example, cupom 15 with code 123 gives "ERRO | CupomID: 15 | Tipo:
            // NFCe | Código: 123".
            var logEntry = $"ERRO | CupomID: {cupomId} | Tipo: {tipo}";
            if (codigoStatus.HasValue) logEntry += $" | Código: {codigoStatus}";
            if (tempoEmissaoMs.HasValue) logEntry += $" | Tempo: {tempoEmissaoMs}ms";
            if (!string.IsNullOrEmpty(ambiente)) logEntry += $" | Ambiente: {ambiente}";
            if (!string.IsNullOrEmpty(mensagemErro)) logEntry += $" | {mensagemErro}";
            if (ex != null)
            {
                logEntry += $" | Exceção: {ex.Message}";
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackTraceLines = ex.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    logEntry += $" | StackTrace: {string.Join(" | ", stackTraceLines.Take(2))}";
                }
            }

            // Written to the log-emissao file only; the general log gets no copy.
            LogEspecializado(LOG_TYPE_EMISSAO, "ERROR", logEntry);
        }

        /// <summary>
        /// Registra consulta de status de NFC-e
        /// </summary>
        public static void EmissaoConsulta(
            string operacao,
            string detalhes,
            bool sucesso = true)
        {
            // Consulta bem-sucedida não é registrada
            if (sucesso)
                return;

            // Failed queries go to the same emission file as emission errors, marked with a
            // CONSULTA prefix.
            LogEspecializado(LOG_TYPE_EMISSAO, "ERROR", $"CONSULTA | {operacao} | {detalhes}");
        }

        // ============================================
        // MÉTODOS ESPECIALIZADOS PARA TEF
        // ============================================

        /// <summary>
        /// Registra log TEF em arquivo específico (somente erros no log em disco)
        /// </summary>
        public static void Tef(string mensagem, string nivel = "INFO")
        {
            // Checked here so non-error levels skip both writes. An ERROR message is written
            // twice: to the log-tef file and to the general log tagged [TEF].
            if (!DevePersistir(nivel))
                return;

            LogEspecializado(LOG_TYPE_TEF, nivel, mensagem);
            Log(nivel, mensagem, "TEF");
        }

        /// <summary>
        /// Registra log TEF informativo
        /// </summary>
        public static void TefInfo(string mensagem)
        {
            // Always passes INFO, which the filter in Tef rejects, so nothing reaches disk.
            Tef(mensagem, "INFO");
        }

        /// <summary>
        /// Registra log TEF de aviso
        /// </summary>
        public static void TefWarn(string mensagem)
        {
            // Always passes WARN, which the filter in Tef rejects, so nothing reaches disk.
            Tef(mensagem, "WARN");
        }

        /// <summary>
        /// Registra log TEF de erro
        /// </summary>
        public static void TefError(string mensagem, Exception? ex = null)
        {
            // The TEF file gets the message with only the exception text. When an exception is
            // given, the general log receives two lines: one from Tef, and one from Error with up
            // to three stack-trace lines.
            var logMessage = mensagem;
            if (ex != null)
            {
                logMessage += $" | Exceção: {ex.Message}";
            }

            Tef(logMessage, "ERROR");
            if (ex != null)
            {
                Error(mensagem, ex, "TEF");
            }
        }

        // ============================================
        // MÉTODOS INTERNOS PARA ARQUIVOS ESPECIALIZADOS
        // ============================================

        private static string GetLogFilePathEspecializado(string tipoLog)
        {
            // The type is inserted between prefix and date, so tipoLog "tef" gives
            // log-tef-yyyy-MM-dd.txt. These names also match the log-*.txt cleanup pattern.
            string fileName = $"log-{tipoLog}-{DateTime.Now:yyyy-MM-dd}.txt";
            return Path.Combine(_logsDirectory, fileName);
        }

        private static void LogEspecializado(string tipoLog, string nivel, string mensagem)
        {
            // Same filter as Log, applied before the lock.
            if (!DevePersistir(nivel))
                return;

            try
            {
                lock (_lockObject)
                {
                    string logPath = GetLogFilePathEspecializado(tipoLog);
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Unlike Log there is no context segment; entries read "timestamp [LEVEL]
                    // message".
                    string logEntry = $"{timestamp} [{nivel}] {mensagem}";

                    var logDir = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(logDir))
                    {
                        if (!Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                        }
                    }

                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        sw.WriteLine(logEntry);
                    }

                    // Limpeza automática diária
                    if (DateTime.Now.Date != _lastCleanupDate.Date)
                    {
                        // Shares _lastCleanupDate with Log, so whichever writer runs first on a
                        // new day does the cleanup for both.
                        CleanupOldLogs();
                        _lastCleanupDate = DateTime.Now.Date;
                    }
                }
            }
            catch (Exception)
            {
                // Falha silenciosa - logging é importante mas não pode quebrar a aplicação
            }
        }

        /// <summary>
        /// Formata tamanho em bytes para formato legível (B, KB, MB, GB)
        /// </summary>
        private static string FormatarTamanho(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or GB is reached, and larger sizes
            // stay in GB. For example, 1536 gives "1.5 KB" and 5000000 gives "4.77 MB". The
            // decimal separator follows the current culture.
            string[] sufixos = { "B", "KB", "MB", "GB" };
            double tamanho = bytes;
            int indice = 0;

            while (tamanho >= 1024 && indice < sufixos.Length - 1)
            {
                tamanho /= 1024;
                indice++;
            }

            return $"{tamanho:0.##} {sufixos[indice]}";
        }

        private static void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(_logsDirectory)) return;
                // Age is judged by last write time against now minus 30 days, not by the date in
                // the file name.
                DateTime cutoffDate = DateTime.Now.AddDays(-30);

                // Limpar logs gerais e especializados
                string[] padroesLogs = { "log-*.txt", "log-api-*.txt", "log-emissao-*.txt" };
                
                // "log-*.txt" already matches every file written here, including log-tef files;
                // the later patterns match a subset of it.
                foreach (string padrao in padroesLogs)
                {
                    string[] logFiles = Directory.GetFiles(_logsDirectory, padrao);
                    foreach (string logFile in logFiles)
                    {
                        // The per-file try lets one locked or protected file be skipped without
                        // stopping the rest.
                        try
                        {
                            var fileInfo = new FileInfo(logFile);
                            if (fileInfo.LastWriteTime < cutoffDate) File.Delete(logFile);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
