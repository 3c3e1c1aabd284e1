/*
 * Reads the decrypted application settings into an IConfiguration and loads the A1 certificate
 * named there. Call Carregar first and pass its result to CarregarCertificado, which reads Path
 * and Password under CertificateSettings. A missing settings file gives an empty configuration.
 * The certificate load then fails with the not-configured message rather than a file error.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using PDV.Core.Infrastructure.Configuration;
using Evvinor.Business.Security;

namespace PDV.Core.Infrastructure.External.Fiscal
{
    /// <summary>
    /// Carrega o certificado A1 diretamente do appsettings.json, sem depender do serviço NFe.
    /// Usado por todas as telas fiscais do app Pdv para que o certificado configurado
    /// em Configurações → Fiscal seja utilizado em todas as operações.
    /// </summary>
    public static class ConfiguracaoFiscalLocal
    {
        public static IConfiguration Carregar()
        {
            string content;
            // Only a missing file falls back to an empty JSON object; any other exception from
            // decryption reaches the caller.
            try { content = AppSettingsManager.GetDecryptedJsonContent(); }
            catch (System.IO.FileNotFoundException) { content = "{}"; }
            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
            {
                return new ConfigurationBuilder()
                    .SetBasePath(System.AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonStream(ms)
                    .Build();
            }
        }

        public static X509Certificate2 CarregarCertificado(IConfiguration configuration)
        {
            var certPath     = configuration.GetSection("CertificateSettings")["Path"];
            var certPassword = configuration.GetSection("CertificateSettings")["Password"];

            if (string.IsNullOrWhiteSpace(certPath))
                throw new System.InvalidOperationException(
                    "Certificado digital não configurado. Abra Configurações → Fiscal e selecione o certificado A1.");

            if (!System.IO.File.Exists(certPath))
                throw new System.InvalidOperationException(
                    $"Arquivo do certificado digital não encontrado:\n{certPath}");

            var cert = new CertificadoDigital().CarregarCertificadoDigitalA1(certPath, certPassword);

            // NotAfter is compared with local time, and the same local date is shown in the
            // message.
            if (cert.NotAfter < System.DateTime.Now)
                throw new System.InvalidOperationException(
                    $"O certificado digital venceu em {cert.NotAfter:dd/MM/yyyy}.");

            return cert;
        }
    }
}
