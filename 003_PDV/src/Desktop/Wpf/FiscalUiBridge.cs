/*
 * Routes message boxes requested by the fiscal layer to WPF dialogs. Registrar points the
 * FiscalUiPrompts.ShowMessageBox delegate at MostrarMensagem, and BeginScope sets the static Owner
 * and Overlay until the returned object is disposed. MostrarMensagem runs on the UI dispatcher. It
 * hides a visible overlay while the dialog is open, then maps Yes/No button sets to
 * DialogHelper.Confirmar and error icons to DialogHelper.Erro.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using PDV.Core.Infrastructure.External.Fiscal;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Encaminha mensagens da camada fiscal para WPF com o padrão DialogHelper.
/// </summary>
internal static class FiscalUiBridge
{
    /// <summary>
    /// Owner and Overlay are static, so only one scope is active at a time: a nested BeginScope
    /// overwrites them, and any Dispose sets both to null rather than restoring the outer values.
    /// </summary>
    public static Window? Owner { get; private set; }
    public static Window? Overlay { get; private set; }

    public static void Registrar()
    {
        FiscalUiPrompts.ShowMessageBox = MostrarMensagem;
    }

    public static IDisposable BeginScope(Window? owner, Window? overlay = null)
    {
        Owner = owner;
        Overlay = overlay;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
            Owner = null;
            Overlay = null;
        }
    }

    private static DialogResult MostrarMensagem(
        string texto,
        string titulo,
        MessageBoxButtons botoes,
        MessageBoxIcon icone)
    {
        var app = System.Windows.Application.Current;
        if (app == null)
            return System.Windows.Forms.MessageBox.Show(texto, titulo, botoes, icone);

        // Invoke blocks the calling thread until the dialog closes, so the fiscal caller receives
        // a DialogResult synchronously even when it calls from a worker thread.
        return app.Dispatcher.Invoke(() =>
        {
            var owner = ResolverOwner();
            // Visibility is read before hiding, so the finally block shows the overlay again only
            // if it was visible when the dialog opened.
            bool overlayVisivel = Overlay?.IsVisible == true;
            Overlay?.Hide();
            try
            {
                if (botoes == MessageBoxButtons.YesNo || botoes == MessageBoxButtons.YesNoCancel)
                {
                    // YesNoCancel is reduced to a two-button confirmation, so Cancel is never
                    // returned.
                    bool sim = DialogHelper.Confirmar(owner, titulo, texto, "Sim", "Não");
                    return sim ? DialogResult.Yes : DialogResult.No;
                }

                if (icone == MessageBoxIcon.Error || icone == MessageBoxIcon.Hand)
                    DialogHelper.Erro(owner, titulo, texto);
                else
                    DialogHelper.Informacao(owner, titulo, texto);

                // Every other button set, such as OKCancel, reports OK once the dialog is
                // dismissed.
                return DialogResult.OK;
            }
            finally
            {
                if (overlayVisivel)
                    Overlay?.Show();
            }
        });
    }

    private static Window? ResolverOwner()
    {
        if (Owner != null)
            return Owner;

        var app = System.Windows.Application.Current;
        if (app == null)
            return null;

        // Owner is chosen in this order: the active window, then MainWindow, then the first
        // visible window; the result is null when none of these exists.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? app.MainWindow
            ?? app.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
    }
}
