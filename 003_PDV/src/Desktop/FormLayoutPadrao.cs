/*
 * Base WinForms form that keeps its window at a minimum size and reruns a layout hook wherever the
 * size can change. Load, Shown (handled once), Resize and SizeChanged all call the virtual
 * AplicarLayoutInicial, and all of them except SizeChanged enforce the minimum size first.
 * Subclasses opt into a fixed 1366×768 minimum through ForcarResolucao1366x768. Overrides of
 * AplicarLayoutInicial must tolerate repeated calls, because both Resize and SizeChanged fire on
 * one resize.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PDV.Desktop;

/// <summary>
/// Base para todos os formulários WinForms do PDV.
/// </summary>
public partial class FormLayoutPadrao : Form
{
    private bool _shownLayoutAplicado;
    private static readonly Size ResolucaoPadrao = new(1366, 768);

    public FormLayoutPadrao()
    {
        Load += FormLayoutPadrao_Load;
        Shown += FormLayoutPadrao_Shown;
        Resize += FormLayoutPadrao_Resize;
        SizeChanged += FormLayoutPadrao_SizeChanged;
    }

    protected virtual bool ForcarResolucao1366x768 => false;

    private void FormLayoutPadrao_Load(object? sender, EventArgs e)
    {
        if (ForcarResolucao1366x768)
        {
            MinimumSize = ResolucaoPadrao;
            Size = ResolucaoPadrao;
            StartPosition = FormStartPosition.CenterScreen;
        }

        EnforcarResolucaoMinima();
        AplicarLayoutInicial();
    }

    private void FormLayoutPadrao_Shown(object? sender, EventArgs e)
    {
        if (_shownLayoutAplicado)
        {
            return;
        }

        _shownLayoutAplicado = true;
        EnforcarResolucaoMinima();
        AplicarLayoutInicial();

        // Uma única vez por formulário
        Shown -= FormLayoutPadrao_Shown;
    }

    private void FormLayoutPadrao_Resize(object? sender, EventArgs e)
    {
        EnforcarResolucaoMinima();
        AplicarLayoutInicial();
    }

    private void FormLayoutPadrao_SizeChanged(object? sender, EventArgs e)
    {
        AplicarLayoutInicial();
    }

    /// <summary>
    /// Mantém a janela (em estado normal) no tamanho mínimo: 1366×768 nos formulários que forçam a
    /// resolução padrão, senão o MinimumSize do próprio formulário.
    /// </summary>
    private void EnforcarResolucaoMinima()
    {
        // Maximized and minimized windows are left alone.
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }

        var minimo = ForcarResolucao1366x768 ? ResolucaoPadrao : MinimumSize;
        if (Width < minimo.Width || Height < minimo.Height)
        {
            // Grows only the short side: with a 1366×768 minimum, 1200×900 becomes 1366×900.
            // Setting Size raises Resize again, but the size then meets the minimum, so the check
            // stops there.
            Size = new Size(Math.Max(Width, minimo.Width), Math.Max(Height, minimo.Height));
        }
    }

    protected virtual void AplicarLayoutInicial()
    {
        // Skips layout while the client area is under 100 pixels on either side.
        if (ClientSize.Width < 100 || ClientSize.Height < 100)
        {
            return;
        }

        PerformLayout();
    }
}
