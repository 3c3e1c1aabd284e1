using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.Configuration
{
    /// <summary>
    /// Configuração OEM (White-Label) para URL base customizada.
    /// Lida de AppData/Local/FenneVel_PDV/oem.bin
    /// </summary>
    public static class OemConfig
    {
        /// <summary>
        /// Cache for the oem.bin contents; a null here with _tentouCarregar set means "no OEM
        /// configured", not "not loaded yet".
        /// </summary>
        private static OemConfigData? _cachedConfig;
        /// <summary>
        /// Once true, the file is never read again until LimparCache is called, even if it appears
        /// or changes on disk.
        /// </summary>
        private static bool _tentouCarregar = false;

        /// <summary>
        /// Obtém a URL base configurada pelo OEM.
        /// Retorna string.Empty se não foi configurado.
        /// </summary>
        public static string ObterBaseUrl()
        {
            var config = CarregarConfig();
            return config?.BaseUrl ?? string.Empty;
        }

        /// <summary>
        /// Obtém o token administrativo OEM descriptografado.
        /// Retorna string.Empty se não foi configurado.
        /// </summary>
        public static string ObterAdminToken()
        {
            var config = CarregarConfig();
            return config?.AdminToken ?? string.Empty;
        }

        /// <summary>
        /// Salva a configuração OEM em AppData/Local/FenneVel_PDV/oem.bin
        /// </summary>
        public static void SalvarConfig(string baseUrl, string adminToken)
        {
            try
            {
                // Null arguments are stored as empty strings, so a saved file never holds null
                // fields.
                var configData = new OemConfigData
                {
                    BaseUrl = baseUrl?.Trim() ?? string.Empty,
                    AdminToken = adminToken?.Trim() ?? string.Empty
                };

                var json = JsonConvert.SerializeObject(configData, Formatting.Indented);
                var criptografado = AppSettingsCrypto.Criptografar(json);

                var caminhoOem = ApplicationConstants.GetCaminhoOemConfig();
                // The cache is updated only after the write succeeds; on failure the previous
                // cache stays and the exception is rethrown after logging.
                File.WriteAllText(caminhoOem, criptografado, Encoding.UTF8);

                _cachedConfig = configData;
                _tentouCarregar = true;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Erro ao salvar oem.bin: {ex.Message}", "OemConfig");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the file is absent, empty after decryption, or unreadable; the error
        /// is logged and never propagated.
        /// </summary>
        private static OemConfigData? CarregarConfig()
        {
            if (_tentouCarregar)
                return _cachedConfig;

            // Set before reading so a failing file is tried once per process instead of on every
            // call.
            _tentouCarregar = true;
            
            try
            {
                var caminhoOem = ApplicationConstants.GetCaminhoOemConfig();

                if (!File.Exists(caminhoOem))
                {
                    // OEM não configurado — comportamento padrão sem WhiteLabel
                    _cachedConfig = null;
                    return null;
                }

                // A plain-text file is also accepted, so a hand-written JSON file works without
                // encryption.
                var conteudoCriptografado = File.ReadAllText(caminhoOem, Encoding.UTF8);
                
                // Descriptografa
                var json = AppSettingsCrypto.EstaCriptografado(conteudoCriptografado)
                    ? AppSettingsCrypto.Descriptografar(conteudoCriptografado)
                    : conteudoCriptografado;

                if (string.IsNullOrEmpty(json))
                {
                    _cachedConfig = null;
                    return null;
                }

                _cachedConfig = JsonConvert.DeserializeObject<OemConfigData>(json);
                return _cachedConfig;
            }
            catch (Exception ex)
            {
                // Não propaga a exceção — OEM config é opcional (White-Label)
                Logger.Warning($"Erro ao carregar oem.bin: {ex.Message}", "OemConfig");
                _cachedConfig = null;
                return null;
            }
        }

        /// <summary>
        /// Verifica se a configuração OEM existe.
        /// </summary>
        public static bool Existe()
        {
            // Checks only that the file exists, so it can be true while ObterBaseUrl returns empty
            // because the file could not be read.
            var caminhoOem = ApplicationConstants.GetCaminhoOemConfig();
            return File.Exists(caminhoOem);
        }

        /// <summary>
        /// Limpa o cache da configuração (útil para testes ou refresh).
        /// </summary>
        public static void LimparCache()
        {
            _cachedConfig = null;
            _tentouCarregar = false;
        }
    }

    /// <summary>
    /// Classe interna para serialização/desserialização do oem.bin.
    /// </summary>
    internal class OemConfigData
    {
        /// <summary>
        /// Property names are fixed so the JSON inside oem.bin stays readable if these properties
        /// are renamed.
        /// </summary>
        [JsonProperty("BaseUrl")]
        public string? BaseUrl { get; set; }

        [JsonProperty("AdminToken")]
        public string? AdminToken { get; set; }
    }
}
