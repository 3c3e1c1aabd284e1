/*
 * Carries the options for one run of the console process. Execute writes it as JSON with null
 * values left out, so nullable options that are not set are absent from the file.
 */
using System;
using System.Collections.Generic;
using Evvinor.Unidanfe.Enumerations;
using Evvinor.Unidanfe.Shared.Model.Information;
using System.Runtime.InteropServices;
namespace Evvinor.Unidanfe.Configurations
{
    [ComVisible(false)]
    public class UnidanfeConfiguration
    {
        /// <summary>
        /// Execute overwrites this with the action it was called for, so a value the caller sets is
        /// replaced.
        /// </summary>
        public AcoesDLL AcaoDLL { get; set; }
        public int? AlturaImagemAdicional { get; set; }
        public bool? AnexarDFe { get; set; }
        public List<string> Anexos { get; set; }
        /// <summary>
        /// Either a file path or raw XML text; if it holds '&lt;' and '&gt;', EnsureArquivoDFe
        /// saves it to a temp -dfe.xml file and replaces it with that path.
        /// </summary>
        public string Arquivo { get; set; }
        public string ArquivoAuxiliar { get; set; }
        public string ArquivoEPEC { get; set; }
        public string ArquivoErros { get; set; }
        public string Assunto { get; set; }
        public string BCC { get; set; }
        public bool? Cancelada { get; set; }
        public string CC { get; set; }
        public List<string> ComprovanteTEF { get; set; }
        public string Configuracao { get; set; }
        public int? Copias { get; set; }
        public string CorMarcaDagua { get; set; }
        public bool? Delete { get; set; }
        public string Destinatarios { get; set; }
        public string Email { get; set; }
        public string EmailCC { get; set; }
        public string EmailCCO { get; set; }
        public string EmailRemetente { get; set; }
        public bool? EnviaEmail { get; set; }
        public IgnorarEmailXML? IgnorarEmailXML { get; set; }
        public string ImagemAdicional { get; set; }
        public string Impressora { get; set; }
        public bool? Imprimir { get; set; }
        public bool? ImprimirApenasComprovanteTEF { get; set; }
        public bool? ImprimirIEEmitente { get; set; }
        public bool? ImprimirProdutos { get; set; }
        public bool? ITT { get; set; }
        public bool? ITTP { get; set; }
        public int? LarguraBobina { get; set; }
        public string Logotipo { get; set; }
        public string NFe { get; set; }
        public string NomeImpressao { get; set; }
        public string NomePDF { get; set; }
        public string NomeRemetente { get; set; }
        /// <summary>
        /// Null means base directory\Evvinor_EXE; the tmp\evvinor.unidanfe folder is created
        /// beneath it.
        /// </summary>
        public string PastaConfiguracao { get; set; }
        public string PastaLocalQRCode { get; set; }
        public string PastaOriginal { get; set; }
        public string PastaPDF { get; set; }
        public int? PosYMarcaDagua { get; set; }
        public string Remetente { get; set; }
        public string ReplyTo { get; set; }
        public SaidaErros? SaidaErros { get; set; }
        public bool? SmtpAutenticar { get; set; }
        public string SmtpConta { get; set; }
        public string SmtpHelo { get; set; }
        /// <summary>
        /// Not nullable, so it always appears in the JSON, as 0 when unset.
        /// </summary>
        public int SmtpPorta { get; set; }
        /// <summary>
        /// Starts at 0 rather than null, so it is written to the JSON unless the caller sets it to
        /// null.
        /// </summary>
        public int? SmtpFormatoRemetente { get; set; } = 0;
        public string SmtpSenha { get; set; }
        public string SmtpServidor { get; set; }
        public bool? SmtpSSL { get; set; }
        public bool? SmtpTLS { get; set; }
        public string Texto { get; set; }
        public bool? TextoDiagonal { get; set; }
        public string TextoMarcaDAgua { get; set; }
        public bool? Visualizar { get; set; }

        /// <summary>
        /// Creates the list on first use, so attachments can be added without first assigning
        /// Anexos.
        /// </summary>
        public void AddAnexos(string item)
        {
            if (Anexos is null)
                Anexos = new List<string>();

            Anexos.Add(item);
        }
        public string Powered { get; set; }
        public bool? PublicidadeUnidanfe { get; set; }
        /// <summary>
        /// Takes the local time when the object is constructed, not when Execute runs.
        /// </summary>
        public DateTime Data { get; set; } = DateTime.Now;
        /// <summary>
        /// When true, Execute blocks until the console exits and throws on a non-zero exit code;
        /// when false, it neither waits nor checks the code.
        /// </summary>
        public bool WaitProcess { get; set; } = true;
        public bool? ImprimirDatahoraGeracao { get; set; }
        public bool? ImprimirCampoAssinatura { get; set; }
        public bool? PreencherIdentificacaoEmitente { get; set; }
    }
}
