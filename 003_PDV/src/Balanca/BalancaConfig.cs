/*
 * Holds the scale settings as static properties and keeps them in Balanca.ini in the application
 * data directory as key=value lines. Load reads the file into the properties and, when no file
 * exists, writes one with the current values; Save writes every property back. Neither method
 * throws: failures go to the console and the properties keep the values they had.
 */
namespace PDV.Balanca
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using PDV.Core.Shared.Constants;

    public static class BalancaConfig
    {
        /// <summary>
        /// Computed once, when the type is initialized.
        /// </summary>
        private static string _iniPath = Path.Combine(ApplicationConstants.GetDataDirectory(), "Balanca.ini");

        public static int ModeloBalanca { get; set; } = 1;
        public static string MarcaBalanca { get; set; } = "Toledo";
        /// <summary>
        /// These defaults match BalancaCheckout's, except for the port, which is "COM1" here
        /// instead of empty.
        /// </summary>
        public static string PortaBalanca { get; set; } = "COM1";
        public static int BaudRateBalanca { get; set; } = 9600;
        public static Parity ParityBalanca { get; set; } = Parity.None;
        public static int DataBitsBalanca { get; set; } = 8;
        public static StopBits StopBitsBalanca { get; set; } = StopBits.One;
        public static Handshake HandShakeBalanca { get; set; } = Handshake.None;
        public static int TimeOutBalanca { get; set; } = 500;
        public static PadraoEtiquetaBalanca PadraoEtiqueta { get; set; } = PadraoEtiquetaBalanca.Automatico;

        public static void Load()
        {
            // Se o arquivo não existe, salva com valores padrão e retorna
            if (!File.Exists(_iniPath))
            {
                // Creates the file with the default values so there is one to edit, and keeps
                // those defaults.
                Save();
                return;
            }

            try
            {
                var lines = File.ReadAllLines(_iniPath);
                foreach (var line in lines)
                {
                    // Blank lines and lines that start with ';' after trimming are comments.
                    if (string.IsNullOrWhiteSpace(line) || line.Trim().StartsWith(";"))
                        continue;

                    var delIndex = line.IndexOf('=');
                    // Lines without '=', or with '=' as the first character, have no key and are
                    // skipped; a value may itself contain '=', because only the first one splits
                    // the line.
                    if (delIndex <= 0) continue;

                    var key = line.Substring(0, delIndex).Trim();
                    var value = line.Substring(delIndex + 1).Trim();

                    // Keys match regardless of case, unknown keys are ignored, and a key that
                    // appears twice takes its last value.
                    switch (key.ToUpper())
                    {
                        case "MODELOBALANCA":
                            // A value that does not parse leaves the property unchanged rather
                            // than resetting it.
                            if (int.TryParse(value, out int modelo)) ModeloBalanca = modelo;
                            break;
                        case "MARCABALANCA":
                            MarcaBalanca = value;
                            break;
                        case "PORTABALANCA":
                            PortaBalanca = value;
                            break;
                        case "BAUDRATEBALANCA":
                            if (int.TryParse(value, out int baud)) BaudRateBalanca = baud;
                            break;
                        case "PARITYBALANCA":
                            if (Enum.TryParse<Parity>(value, out Parity par)) ParityBalanca = par;
                            break;
                        case "DATABITSBALANCA":
                            if (int.TryParse(value, out int db)) DataBitsBalanca = db;
                            break;
                        case "STOPBITSBALANCA":
                            if (Enum.TryParse<StopBits>(value, out StopBits sb)) StopBitsBalanca = sb;
                            break;
                        case "HANDSHAKEBALANCA":
                            if (Enum.TryParse<Handshake>(value, out Handshake hs)) HandShakeBalanca = hs;
                            break;
                        case "TIMEOUTBALANCA":
                            if (int.TryParse(value, out int timeout)) TimeOutBalanca = timeout;
                            break;
                        case "PADRAOETIQUETA":
                            if (Enum.TryParse<PadraoEtiquetaBalanca>(value, out var padrao)) PadraoEtiqueta = padrao;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error stops the loop, and properties already set from earlier lines keep
                // their new values.
                Console.WriteLine($"[BalancaConfig] Erro ao carregar configurações: {ex.Message}");
            }
        }

        public static void Save()
        {
            try
            {
                // Enum values are written by name, which is the form Enum.TryParse in Load reads
                // back.
                var lines = new System.Collections.Generic.List<string>
                {
                    "; Configuração da Balança",
                    "; Modelo: 1=Toledo/Filizola Serial, 2=Outros, 3=Urano DLL, 4=ACBr, 5=Magna, 6=Filizola CI-30, 7=Urano Direta",
                    "; Marca: Toledo, Filizola, Urano, Urano6, UranoPop, Magna",
                    "",
                    $"ModeloBalanca={ModeloBalanca}",
                    $"MarcaBalanca={MarcaBalanca}",
                    $"PortaBalanca={PortaBalanca}",
                    $"BaudRateBalanca={BaudRateBalanca}",
                    $"ParityBalanca={ParityBalanca}",
                    $"DataBitsBalanca={DataBitsBalanca}",
                    $"StopBitsBalanca={StopBitsBalanca}",
                    $"HandShakeBalanca={HandShakeBalanca}",
                    $"TimeOutBalanca={TimeOutBalanca}",
                    $"PadraoEtiqueta={PadraoEtiqueta}"
                };

                File.WriteAllLines(_iniPath, lines);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a caller cannot tell that the file was not written.
                Console.WriteLine($"[BalancaConfig] Erro ao salvar configurações: {ex.Message}");
            }
        }
    }
}
