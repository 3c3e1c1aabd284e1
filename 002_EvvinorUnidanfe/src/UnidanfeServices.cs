/*
 * Public entry points, each of which runs the external Evvinor.Unidanfe.Console.exe for one
 * action. Each one builds or takes a UnidanfeConfiguration and passes it to Execute. Execute first
 * initializes once by hooking assembly resolution and unpacking embedded files. It then stores the
 * action, moves inline XML in Arquivo to a temp file, writes the configuration as JSON into the
 * temp folder, and starts the console with that file path and the lowercase action. A result comes
 * back as text between UnidanfeResult tags in the console output, and GetEmailAccounts parses that
 * text as XML.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Enumerations;
using Evvinor.Unidanfe.Exceptions;
using Evvinor.Unidanfe.Shared.Model.Information;
using Evvinor.Unidanfe.Utility;

namespace Evvinor.Unidanfe
{
    [ComVisible(false)]
    public static class UnidanfeServices
    {
        public static bool Initialized { get; private set; } = false;

        static void Initialize()
        {
            if (Initialized is false)
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.AssemblyResolve);
                EmbeddedAssembly.Load();
                Initialized = true;
            }
        }

        /// <summary>
        /// Points unpacking and the console path at directory, then forces Initialize to run again,
        /// which rewrites files that differ from their embedded copies and adds the resolve handler
        /// again.
        /// </summary>
        public static void ConfigureService(string directory)
        {
            EmbeddedAssembly.CurrentDirectory = directory;
            Initialized = false;
            Initialize();
        }

        public static void DisparaEmail() => DisparaEmail("");

        /// <summary>
        /// A blank folder leaves PastaConfiguracao null, so temp files go under the base
        /// directory's Evvinor_EXE.
        /// </summary>
        public static void DisparaEmail(string pastaConfiguracao)
        {
            var config = new UnidanfeConfiguration();
            if (string.IsNullOrWhiteSpace(pastaConfiguracao) is false)
                config.PastaConfiguracao = pastaConfiguracao;

            Execute(config, AcoesDLL.Envia_Email);
        }

        public static void EnviarEmail(UnidanfeConfiguration configuration) => Execute(configuration, AcoesDLL.EmailExt);

        public static void Execute(UnidanfeConfiguration configuration) => Execute(configuration, AcoesDLL.Dfe);

        internal static void Execute(UnidanfeConfiguration configuration, AcoesDLL action) => Execute(configuration, action, out _);

        internal static void Execute(UnidanfeConfiguration configuration, AcoesDLL action, out object result)
        {
            // The Exited handler captures localResult and may run on another thread; the out
            // parameter is assigned from it only after the process is closed.
            var localResult = result = null;

            Initialize();

            // Set before the JSON is written, so the file and the command-line argument carry the
            // same action.
            configuration.AcaoDLL = action;

            // Must run before serializing, so the JSON holds the temp file path instead of the raw
            // XML.
            EnsureArquivoDFe(configuration);

            using (var scope = new ConfigurationScope(configuration))
            {
                // The format gives 16 timestamp digits down to hundredths of a second, and the
                // random suffix separates runs that start within the same hundredth.
                var filename = "Evvinor.Unidanfe.Console_" + DateTime.Now.ToString("yyyyMMddHHmmssff") + "_" + new Random().Next().ToString() + ".json";
                var fi = new FileInfo(Path.Combine(DefinirPastaTemp(configuration, EmbeddedAssembly.CurrentDirectory), filename));

                File.WriteAllText(fi.FullName, JsonConvert.SerializeObject(scope.Current, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

                // Output is redirected and both streams are drained while the console runs; the
                // Exited handler takes what was read.
                var psi = new ProcessStartInfo(Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor.Unidanfe.Console.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Arguments = $"\"{fi.FullName}\" {action.ToAction()}"
                };

                // Filled only inside the Exited handler, so the exception message on a non-zero
                // exit shows whatever text it holds when WaitForExit returns.
                string output = "";
                Task<string> standardError = null, standardOutput = null;

                using (var process = new Process())
                {
                    // Despite the local names, sOutput holds standard error and sError holds
                    // standard output. Non-blank stderr is prefixed "ERROR: ", and stdout always
                    // follows "OUTPUT: ". For example, blank stderr and stdout
                    // "x<UnidanfeResult><info/></UnidanfeResult>" give "OUTPUT:
                    // x<UnidanfeResult>...", from which "<info/>" is extracted.
                    process.Exited += new EventHandler((object sender, EventArgs e) =>
                    {
                        var proc = sender as Process;
                        // Result blocks until each read finishes, which happens when the console
                        // closes that stream.
                        var sOutput = standardError?.Result;
                        var sError = standardOutput?.Result;

                        if (!string.IsNullOrWhiteSpace(sOutput))
                        {
                            output = "ERROR: " + sOutput + Environment.NewLine;
                        }

                        output += "OUTPUT: " + sError;
                        localResult = ExtractUnidanfeResult(output);
                    });

                    process.ErrorDataReceived += (sender, e) => { };

                    process.StartInfo = psi;
                    process.Start();

                    // Read before the console exits, so a full pipe cannot block it. Events are
                    // enabled only after both reads started; Exited is still raised if the console
                    // has already ended.
                    standardError = process.StandardError.ReadToEndAsync();
                    standardOutput = process.StandardOutput.ReadToEndAsync();
                    process.EnableRaisingEvents = true;

                    // Without waiting, the exit code is not checked, and the returned result is
                    // null unless the Exited handler has already run.
                    if (configuration.WaitProcess)
                    {
                        // Has no timeout, so a console that never exits keeps the caller blocked.
                        process.WaitForExit();

                        var errorCode = process.ExitCode;

                        // The throw still leaves through both using blocks, so the process is
                        // disposed and Instance is cleared.
                        if (errorCode != 0)
                        {
                            throw new UnidanfeException($"{output}{Environment.NewLine}ErrorCode:{errorCode}");
                        }
                    }

                    process.Close();
                }
            }

            result = localResult;
        }

        public static void ShowConfigurationScreen() => ShowConfigurationScreen("");

        /// <summary>
        /// Opens the console's configuration action; a blank folder leaves PastaConfiguracao null,
        /// as in DisparaEmail.
        /// </summary>
        public static void ShowConfigurationScreen(string pastaConfiguracao)
        {
            var config = new UnidanfeConfiguration();

            if (string.IsNullOrWhiteSpace(pastaConfiguracao) is false)
                config.PastaConfiguracao = pastaConfiguracao;

            Execute(config, AcoesDLL.Configurar);
        }

        public static void ShowEmailScreen(string pastaConfiguracao = "")
        {
            var config = new UnidanfeConfiguration();

            if (string.IsNullOrWhiteSpace(pastaConfiguracao) is false)
                config.PastaConfiguracao = pastaConfiguracao;

            Execute(config, AcoesDLL.Emails);
        }

        public static void ShowLicencaScreen(string pastaConfiguracao = "")
        {
            var config = new UnidanfeConfiguration();

            if (string.IsNullOrWhiteSpace(pastaConfiguracao) is false)
                config.PastaConfiguracao = pastaConfiguracao;

            Execute(config, AcoesDLL.Licencas);
        }

        public static List<ContaEmail> GetEmailAccounts()
        {
            // Execute sets AcaoDLL to the same value again. WaitProcess keeps its default of true,
            // so the result is read only after the console has exited.
            Execute(new UnidanfeConfiguration() { AcaoDLL = AcoesDLL.InfoContasEmail }, AcoesDLL.InfoContasEmail, out object result);

            // The implicit conversion on Info deserializes the returned XML text; no result gives
            // null.
            Info info = result == null ? null : (Info)result.ToString();

            return info?.ContasEmail;
        }

        /// <summary>
        /// Returns the text between the first &lt;UnidanfeResult&gt; and the next
        /// &lt;/UnidanfeResult&gt;, with CR and LF trimmed from both ends. For example,
        /// "a&lt;UnidanfeResult&gt;\r\n&lt;info/&gt;\r\n&lt;/UnidanfeResult&gt;" splits into "a",
        /// "\r\n&lt;info/&gt;\r\n" and "", and the result is "&lt;info/&gt;". With no opening tag
        /// the method returns null, and with no closing tag it returns the rest of the output.
        /// </summary>
        private static object ExtractUnidanfeResult(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
                return null;

            if (output.Contains("<UnidanfeResult>"))
            {
                return output.Split(new[] { "<UnidanfeResult>", "</UnidanfeResult>" }, StringSplitOptions.None)
                             .Skip(1)
                             .FirstOrDefault()
                             ?.Trim('\r', '\n') ?? "";
            }

            return null;
        }

        private static void EnsureArquivoDFe(UnidanfeConfiguration configuration)
        {
            // Treated as inline XML when it has a '<' anywhere and a '>' after the first
            // character.
            if (string.IsNullOrEmpty(configuration.Arquivo) is false &&
                configuration.Arquivo.IndexOf("<") >= 0 &&
                configuration.Arquivo.IndexOf(">") > 0)
            {
                StreamWriter sw = null;

                // Any failure is swallowed and leaves Arquivo holding the raw XML; Arquivo is
                // repointed only after the write succeeds.
                try
                {
                    var filename = DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next().ToString().Trim() + "-dfe.xml";

                    var caminhoArquivo = Path.Combine(DefinirPastaTemp(configuration, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvinor_EXE")), filename);

                    sw = File.CreateText(caminhoArquivo);
                    sw.Write(configuration.Arquivo);

                    configuration.Arquivo = caminhoArquivo;
                }
                catch (Exception)
                {
                }
                finally
                {
                    sw?.Close();
                }
            }
        }

        /// <summary>
        /// Returns PastaConfiguracao (or base directory\Evvinor_EXE)\tmp\evvinor.unidanfe,
        /// creating it if needed. pastaAtual is not read.
        /// </summary>
        private static string DefinirPastaTemp(UnidanfeConfiguration configuration, string pastaAtual)
        {
            var pasta = Path.Combine(configuration.PastaConfiguracao ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvinor_EXE"), "tmp", "evvinor.unidanfe");
            // CreateDirectory also makes any missing parent folders, including a PastaConfiguracao
            // folder that does not exist yet.
            if (Directory.Exists(pasta) is false)
                Directory.CreateDirectory(pasta);

            return pasta;
        }
    }
}
