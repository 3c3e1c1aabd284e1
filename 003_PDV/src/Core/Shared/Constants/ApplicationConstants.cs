using System;
using System.IO;

namespace PDV.Core.Shared.Constants
{
    /// <summary>
    /// Caminhos do PDV. Os dados editáveis (configurações, logs, XMLs, cache) ficam na pasta de
    /// dados do usuário; o banco e os modelos de relatório ficam na pasta do programa, onde o
    /// instalador (--init-database) cria o banco.
    /// </summary>
    public static class ApplicationConstants
    {
        private static string PastaPrograma => AppDomain.CurrentDomain.BaseDirectory;

        public static string GetDataDirectory() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDV");

        public static string GetCaminhoBanco() => Path.Combine(PastaPrograma, "Database", "Banco.sqlite");

        public static string GetCaminhoModeloDAV() => Path.Combine(PastaPrograma, "Relatorios", "DAV.frx");

        public static string GetCaminhoModeloCupomNaoFiscal() => Path.Combine(PastaPrograma, "Relatorios", "CupomNaoFiscal.frx");

        /// <summary>
        /// Cache criptografado da última verificação do plano.
        /// </summary>
        public static string GetCaminhoCachePlanoAtivo() => Path.Combine(GetDataDirectory(), "plano_ativo.json");

        public static string GetCaminhoOemConfig() => Path.Combine(GetDataDirectory(), "oem.bin");

        public static string GetCaminhoPastaLogs() => Path.Combine(GetDataDirectory(), "Logs");
    }
}
