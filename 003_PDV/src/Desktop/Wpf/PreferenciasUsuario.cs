/*
 * Stores a few per-user settings as one JSON object in a file in the data directory. Each getter
 * reads and parses the whole file again. Each setter reads the file, changes only its own key and
 * writes the full object back, so keys written by the other property are kept. A missing or
 * unreadable file behaves as an empty object, so the getters return their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PDV.Core.Shared.Constants;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Preferências persistidas por usuário (sobrevivem ao reinício da aplicação).
    /// Armazenadas em <c>preferencias.json</c> no diretório de dados
    /// (<see cref="ApplicationConstants.GetDataDirectory"/>).
    /// </summary>
    internal static class PreferenciasUsuario
    {
        private static readonly string Caminho = Path.Combine(ApplicationConstants.GetDataDirectory(), "preferencias.json");

        /// <summary>
        /// Se o painel deve ocultar os valores exibidos.
        /// </summary>
        public static bool OcultarValoresPainel
        {
            // A missing key or a missing file yields false.
            get => Ler()["ocultar_valores_painel"]?.Value<bool>() ?? false;
            set
            {
                var json = Ler();
                json["ocultar_valores_painel"] = value;
                Gravar(json);
            }
        }

        /// <summary>
        /// Selos "NOVO" que o usuário já viu.
        /// </summary>
        public static HashSet<string> SelosVistos
        {
            get
            {
                // Empty entries are dropped. The set compares ignoring case, so "Novo" and "novo"
                // count once.
                var lista = Ler()["selos_vistos"]?.Values<string>()?.Where(s => !string.IsNullOrEmpty(s)).Select(s => s!)
                            ?? Enumerable.Empty<string>();
                return new HashSet<string>(lista, StringComparer.OrdinalIgnoreCase);
            }
            // The getter returns a new set on each read, so adding to it changes nothing on disk
            // until the whole set is assigned back here. Entries are written sorted, ignoring
            // case.
            set
            {
                var json = Ler();
                json["selos_vistos"] = new JArray(value.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
                Gravar(json);
            }
        }

        private static JObject Ler()
        {
            try
            {
                return File.Exists(Caminho) ? JObject.Parse(File.ReadAllText(Caminho)) : new JObject();
            }
            catch
            {
                // Read and parse errors fall back to an empty object instead of throwing.
                return new JObject();
            }
        }

        private static void Gravar(JObject json)
        {
            try
            {
                File.WriteAllText(Caminho, json.ToString());
            }
            catch (Exception ex)
            {
                // Write failures are logged and swallowed, so a setter never throws. The next read
                // then returns the value from the old file.
                Logger.Error("Erro ao salvar preferencias.json", ex, nameof(PreferenciasUsuario));
            }
        }
    }
}
