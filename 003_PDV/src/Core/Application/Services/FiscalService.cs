/*
 * Passes NFC-e emission, the contingency flag, SEFAZ status queries and taxpayer registry queries
 * on to FiscalManager. The one thing it adds is a check, before a SEFAZ status query, that the
 * configured certificate file path is set and the file exists.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Application.Services.Interfaces;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Servico de emissao fiscal: delega para FiscalManager.
    /// </summary>
    public class FiscalService : IFiscalService
    {
        private readonly FiscalManager _fiscalManager;
        private readonly IConfiguration _configuration;

            public FiscalService(FiscalManager fiscalManager, IConfiguration configuration)
            {
                _fiscalManager = fiscalManager;
                _configuration = configuration;
            }

            /// <summary>
            /// The optional progresso callback is handed on unchanged, and the result is
            /// FiscalManager's own.
            /// </summary>
            public bool EmitirNFCe(int cupomId, Action<string>? progresso = null)
            {
                return _fiscalManager.EmitirNFCe(cupomId, progresso);
            }

            /// <summary>
            /// Reflects the most recent emission made through the shared FiscalManager instance.
            /// </summary>
            public bool UltimaEmissaoFoiContingencia => _fiscalManager.UltimaEmissaoFoiContingencia;

            public void ConsultarStatusSefaz()
            {
                // A missing "CertificateSettings:Path" key becomes an empty string, which fails
                // the check below. FiscalManager is therefore not queried unless the certificate
                // file exists on disk.
                var pathCert = _configuration["CertificateSettings:Path"] ?? "";
                if (string.IsNullOrWhiteSpace(pathCert) || !File.Exists(pathCert))
                {
                    throw new InvalidOperationException("Certificado digital não configurado. Acesse Configurações > Certificado.");
                }
                _fiscalManager.ConsultarStatusSefaz();
            }

        /// <summary>
        /// Unlike ConsultarStatusSefaz, this query runs without the certificate file check.
        /// </summary>
        public void ConsultarCadastroContribuinte()
        {
            _fiscalManager.ConsultarCadastroContribuinte();
        }
    }
}
