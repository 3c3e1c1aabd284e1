/*
 * Prints non-fiscal receipts and delivery slips on the thermal printer named in the "Fiscal"
 * configuration section. The constructor reads the printer name and the print mode, which defaults
 * to EscPos. Imprimir checks the items, the printer name and the issuer, fills a default payment
 * summary, then sends the receipt through the FastReport helper or the EscPos layout.
 * ImprimirCupomEntrega checks the same inputs but always prints the delivery slip with EscPos,
 * whatever the mode.
 */
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Printing;
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.Services.Interfaces;
using System.Text;

namespace PDV.Core.Application.Services
{
    public class CupomNaoFiscalService : ICupomNaoFiscalService
    {
        private readonly DatabaseHelper _dbHelper;
        private readonly string _nomeImpressora;
        private readonly string _modoImpressaoCupomNaoFiscal;

        public CupomNaoFiscalService(DatabaseHelper dbHelper, IConfiguration configuration)
        {
            // Provedor para codepages legados.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _dbHelper = dbHelper;
            // Without a Fiscal section the defaults apply: an empty printer name, which makes
            // every print attempt throw, and EscPos mode.
            var cfg = configuration.GetSection("Fiscal").Get<FiscalSettings>() ?? new FiscalSettings();
            _nomeImpressora = cfg.NomeImpressora ?? "";
            _modoImpressaoCupomNaoFiscal = cfg.ModoImpressaoCupomNaoFiscal ?? "EscPos";
        }

        public bool Imprimir(CupomNaoFiscalDTO d)
        {
            // A null DTO or an empty item list returns false quietly. Configuration and issuer
            // problems throw instead, so callers must handle both outcomes.
            if (d == null || d.Itens == null || d.Itens.Count == 0) return false;

            if (string.IsNullOrWhiteSpace(_nomeImpressora))
                throw new InvalidOperationException(
                    "Impressora nao configurada. Acesse Config > Sistema e selecione a impressora termica.");

            var emit = _dbHelper.GetEmitente()
                ?? throw new InvalidOperationException(
                    "Emitente nao encontrado. Sincronize os dados primeiro.");

            // Forma de pagamento (A Vista se nao tiver parcelas)
            bool aPrazo = d.Parcelas != null && d.Parcelas.Count > 0;
            string formaResumo = aPrazo ? "A Prazo" : "A Vista";
            // Filled only when the caller left it blank: "A Prazo" when there is at least one
            // installment, else "A Vista". The DTO passed in is changed.
            if (string.IsNullOrWhiteSpace(d.FormaPgtoResumo))
                d.FormaPgtoResumo = formaResumo;

            // The mode is compared ignoring case, so "fastreport" also selects FastReport. Any
            // value other than the two modes reaches the throw at the end.
            if (string.Equals(_modoImpressaoCupomNaoFiscal, "FastReport", StringComparison.OrdinalIgnoreCase))
            {
                bool okFastReport = CupomNaoFiscalReportHelper.ImprimirComFastReport(d, emit, _nomeImpressora);
                if (!okFastReport)
                    throw new InvalidOperationException(
                        "Impressao com FastReport falhou: nenhum modelo .frx foi encontrado em Relatorios " +
                        "(ex.: 'DAV.frx' ou 'CupomNaoFiscal.frx').");
                return true;
            }

            if (string.Equals(_modoImpressaoCupomNaoFiscal, "EscPos", StringComparison.OrdinalIgnoreCase))
            {
                return ImprimirEscPos(d, emit);
            }

            throw new InvalidOperationException(
                $"ModoImpressaoCupomNaoFiscal invalido: '{_modoImpressaoCupomNaoFiscal}'. Use 'EscPos' ou 'FastReport'.");
        }

        public void AbrirDesignerModeloCupom()
        {
            CupomNaoFiscalReportHelper.AbrirDesigner();
        }

        /// <summary>
        /// A failed send throws, so this method returns true whenever it returns at all.
        /// </summary>
        private bool ImprimirEscPos(CupomNaoFiscalDTO d, Emitente emit)
        {
            var escpos = new EscPos();
            ThermalPrintLayout.AppendCupomNaoFiscalEscPos(escpos, d, emit);

            if (!escpos.Imprimir(_nomeImpressora))
                throw new InvalidOperationException(
                    $"Falha ao enviar para impressora '{_nomeImpressora}'. Verifique se esta ligada.");

            return true;
        }

        /// <summary>
        /// Ignores the configured mode and always uses the EscPos delivery layout. It leaves the
        /// payment summary unchanged.
        /// </summary>
        public bool ImprimirCupomEntrega(CupomNaoFiscalDTO d)
        {
            if (d == null || d.Itens == null || d.Itens.Count == 0) return false;

            if (string.IsNullOrWhiteSpace(_nomeImpressora))
                throw new InvalidOperationException(
                    "Impressora nao configurada. Acesse Config > Sistema e selecione a impressora termica.");

            var emit = _dbHelper.GetEmitente()
                ?? throw new InvalidOperationException(
                    "Emitente nao encontrado. Sincronize os dados primeiro.");

            var escpos = new EscPos();
            ThermalPrintLayout.AppendCupomEntregaEscPos(escpos, d, emit);

            if (!escpos.Imprimir(_nomeImpressora))
                throw new InvalidOperationException(
                    $"Falha ao enviar para impressora '{_nomeImpressora}'. Verifique se esta ligada.");

            return true;
        }
    }
}
