using System.Windows.Forms;

namespace PDV.Core.Infrastructure.External.Fiscal;

/// <summary>
/// DFe / SNGPC: diálogos na UI WinForms/WPF quando as libs estão na bandeja ou TEF.
/// </summary>
public static class FiscalUiPrompts
{
    /// <summary>Mesmo contrato de <see cref="MessageBox.Show(string?)"/>; alinhado ao shim Evvinor.</summary>
    public static Func<string?, string?, MessageBoxButtons, MessageBoxIcon, DialogResult>? ShowMessageBox { get; set; }

    /// <summary>
    /// Shows a dialog through the ShowMessageBox hook when one is set, so a host can route it to
    /// its own UI; otherwise it falls back to the WinForms MessageBox.
    /// </summary>
    internal static DialogResult Mostrar(string? texto, string? titulo = "",
        MessageBoxButtons botoes = MessageBoxButtons.OK, MessageBoxIcon icone = MessageBoxIcon.None)
    {
        if (ShowMessageBox != null)
            return ShowMessageBox(texto, titulo, botoes, icone);
        return MessageBox.Show(texto, titulo, botoes, icone);
    }
}
