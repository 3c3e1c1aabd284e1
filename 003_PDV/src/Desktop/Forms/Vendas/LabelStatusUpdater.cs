/*
 * Adapts a WinForms Label to IStatusUpdater so service code can set status text, a colour and pump
 * UI messages from any thread. Each method checks InvokeRequired; from another thread it marshals
 * the work onto the label's thread with a synchronous Invoke, otherwise it acts directly.
 */
using PDV.Core.Application.Services.Interfaces;
using System;
using System.Windows.Forms;

namespace PDV.Desktop.Forms.Vendas
{
    /// <summary>
    /// Implementação de IStatusUpdater usando Label
    /// </summary>
    public class LabelStatusUpdater : IStatusUpdater
    {
        /// <summary>
        /// Fixed at construction and never null, because the constructor throws
        /// ArgumentNullException first.
        /// </summary>
        private readonly Label _label;

        public LabelStatusUpdater(Label label)
        {
            _label = label ?? throw new ArgumentNullException(nameof(label));
        }

        public void AtualizarTexto(string texto)
        {
            if (_label.InvokeRequired)
            {
                // Invoke blocks the calling thread until the label has been updated.
                _label.Invoke(new Action(() => _label.Text = texto));
            }
            else
            {
                _label.Text = texto;
            }
        }

        /// <summary>
        /// The colour name is turned into a Color by ObterCor; unknown names give black.
        /// </summary>
        public void AtualizarTexto(string texto, string cor)
        {
            if (_label.InvokeRequired)
            {
                _label.Invoke(new Action(() =>
                {
                    _label.Text = texto;
                    _label.ForeColor = ObterCor(cor);
                }));
            }
            else
            {
                _label.Text = texto;
                _label.ForeColor = ObterCor(cor);
            }
        }

        /// <summary>
        /// DoEvents processes pending window messages so the label can repaint while long work
        /// holds the UI thread; from other threads it is run on that thread.
        /// </summary>
        public void ProcessarEventosUI()
        {
            if (_label.InvokeRequired)
            {
                _label.Invoke(new Action(() => Application.DoEvents()));
            }
            else
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// The match ignores case through ToUpper, so "green" gives Green and any other name falls
        /// to Black; a null name throws at ToUpper.
        /// </summary>
        private System.Drawing.Color ObterCor(string nomeCor)
        {
            switch (nomeCor.ToUpper())
            {
                case "BLUE":
                    return System.Drawing.Color.Blue;
                case "GREEN":
                    return System.Drawing.Color.Green;
                case "RED":
                    return System.Drawing.Color.Red;
                case "ORANGE":
                    return System.Drawing.Color.Orange;
                case "YELLOW":
                    return System.Drawing.Color.Yellow;
                case "BLACK":
                    return System.Drawing.Color.Black;
                default:
                    return System.Drawing.Color.Black;
            }
        }
    }
}
