/*
 * Connects a SitefService's callbacks to WinForms dialogs. The OnCallForm handler picks a dialog
 * by DataType and writes the operator's answer back to the same object through RespostaSitef and
 * Interromper. Those two fields are how the answer returns to the service. The QR-code panel is a
 * modeless form kept in a static field between OnCallPanelQrCode and OnClosePanelQrCode, so a
 * close is only acted on after an open.
 */
using System.Windows.Forms;
using PDV.Core.Infrastructure.External.Integrations.Tef;
using PDV.Desktop.Forms.Tef;
using PDV.Integrations.Tef;

namespace PDV.Desktop
{
    /// <summary>
    /// Each call to ConfigurarSitefService adds another set of handlers, so calling it twice on the
    /// same service makes every event run twice.
    /// </summary>
    public static class TefFormHandler
    {
        /// <summary>
        /// Holds the QR form opened most recently; a second open event replaces the reference
        /// without closing the earlier form.
        /// </summary>
        private static FormTefQrCode _formQrCodeAtual;

        public static void ConfigurarSitefService(SitefService sitef)
        {
            if (sitef == null)
            {
                return;
            }

            sitef.OnCallForm += (f) =>
            {
                if (f == null)
                {
                    return;
                }

                switch (f.DataType)
                {
                    case TefDataTypeEnum.Confirmation:
                        var resultado = MessageBox.Show(
                            f.Mensagem ?? "Confirma?",
                            "TEF",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        // Yes answers "0" and No answers "1"; Interromper becomes true only on No.
                        f.RespostaSitef = resultado == DialogResult.Yes ? "0" : "1";
                        f.Interromper = resultado == DialogResult.No;
                        break;

                    case TefDataTypeEnum.Menu:
                        using (var formMenu = new FormTefMenu(f))
                        {
                            // The owner is the active form, or else the last entry in OpenForms.
                            // When neither exists it is null and the dialog opens without an
                            // owner.
                            var owner = Form.ActiveForm
                                ?? (Application.OpenForms.Count > 0
                                    ? Application.OpenForms[Application.OpenForms.Count - 1]
                                    : null);

                            // If the owner belongs to another thread, ShowDialog is marshalled
                            // there and the caller waits until the dialog closes.
                            var resultadoMenu = owner != null && owner.InvokeRequired
                                ? owner.Invoke(() => formMenu.ShowDialog(owner))
                                : formMenu.ShowDialog(owner);

                            // Any result other than OK answers "0" with Interromper set, so
                            // closing the menu stops the flow.
                            if (resultadoMenu == DialogResult.OK)
                            {
                                f.RespostaSitef = formMenu.RespostaSelecionada ?? "0";
                                f.Interromper = formMenu.Interromper;
                            }
                            else
                            {
                                f.RespostaSitef = "0";
                                f.Interromper = true;
                            }
                        }
                        break;

                    // The waiting form is modal, and its result is ignored, so nothing is written
                    // back to f.
                    case TefDataTypeEnum.Await:
                        using (var formAguarde = new FormTefAguarde(f))
                        {
                            var ownerAwait = Form.ActiveForm
                                ?? (Application.OpenForms.Count > 0
                                    ? Application.OpenForms[Application.OpenForms.Count - 1]
                                    : null);

                            if (ownerAwait != null && ownerAwait.InvokeRequired)
                            {
                                ownerAwait.Invoke(() => formAguarde.ShowDialog(ownerAwait));
                            }
                            else
                            {
                                formAguarde.ShowDialog(ownerAwait);
                            }
                        }
                        break;

                    case TefDataTypeEnum.Numeric:
                    case TefDataTypeEnum.Currency:
                        // Numeric and Currency input both use FormTefAguarde and read the typed
                        // value from its Resposta.
                        using (var form = new FormTefAguarde(f))
                        {
                            var ownerNum = Form.ActiveForm
                                ?? (Application.OpenForms.Count > 0
                                    ? Application.OpenForms[Application.OpenForms.Count - 1]
                                    : null);

                            var resultadoInput = ownerNum != null && ownerNum.InvokeRequired
                                ? ownerNum.Invoke(() => form.ShowDialog(ownerNum))
                                : form.ShowDialog(ownerNum);

                            if (resultadoInput == DialogResult.OK)
                            {
                                f.RespostaSitef = form.Resposta ?? "";
                                f.Interromper = form.Interromper;
                            }
                            else
                            {
                                // A cancelled input answers with an empty string and sets
                                // Interromper.
                                f.RespostaSitef = "";
                                f.Interromper = true;
                            }
                        }
                        break;

                    case TefDataTypeEnum.Message:
                        // Messages open no dialog; pumping lets pending UI work run during the
                        // callback.
                        Application.DoEvents();
                        break;

                    case TefDataTypeEnum.QrCode:
                        // QR codes are handled by the panel events below, not here.
                        break;
                }
            };

            sitef.OnCallPanelQrCode += (f) =>
            {
                if (f == null)
                {
                    return;
                }

                // FormAberto is set before Show. Show is modeless, so the handler returns while
                // the form stays open.
                f.FormAberto = true;
                _formQrCodeAtual = new FormTefQrCode(f);
                _formQrCodeAtual.Show();
            };

            sitef.OnClosePanelQrCode += (f) =>
            {
                if (f == null)
                {
                    return;
                }

                // FormFechar is set even when no QR form is open.
                f.FormFechar = true;

                if (_formQrCodeAtual != null && !_formQrCodeAtual.IsDisposed)
                {
                    try
                    {
                        // Runs on the form's thread and reads Resposta ("0" when null) and
                        // Interromper before Close, because the values must be taken while the
                        // form still exists.
                        _formQrCodeAtual.Invoke(() =>
                        {
                            f.RespostaSitef = _formQrCodeAtual.Resposta ?? "0";
                            f.Interromper = _formQrCodeAtual.Interromper;

                            _formQrCodeAtual.Close();
                            _formQrCodeAtual = null;
                        });
                    }
                    catch
                    {
                        // If Invoke throws, the reference is still dropped and f keeps the values
                        // it had before.
                        _formQrCodeAtual = null;
                    }
                }
            };
        }
    }
}
