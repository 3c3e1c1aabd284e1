/*
 * Shows update progress text and percentage in a window that refuses to close until Fechar is
 * called, so the user cannot dismiss it during the update.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Barra de progresso exibida durante a atualização.
/// </summary>
public partial class AtualizacaoProgressDialog : Window
{
    private bool _permitirFechar;

    public string TextoAtual { get; private set; } = "Aguarde...";

    public AtualizacaoProgressDialog()
    {
        InitializeComponent();
    }

    /// <summary>Atualiza o texto e o percentual.</summary>
    public void Atualizar(string texto, int percentual)
    {
        // Blank or whitespace text keeps the previous message, so a call can change only the
        // percentage.
        if (!string.IsNullOrWhiteSpace(texto))
        {
            TextoAtual = texto;
            LblTexto.Text = texto;
        }

        // Out-of-range values are clamped, so 150 shows 100% and -5 shows 0%.
        int pct = Math.Clamp(percentual, 0, 100);
        BarraProgresso.Value = pct;
        LblPercentual.Text = $"{pct}%";
    }

    public void Fechar()
    {
        _permitirFechar = true;
        try
        {
            Close();
        }
        catch
        {
            // se já estiver fechando, ignora
        }
    }

    /// <summary>
    /// Until Fechar sets the flag, every close request is cancelled, including the title-bar button
    /// and Alt+F4.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_permitirFechar)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
