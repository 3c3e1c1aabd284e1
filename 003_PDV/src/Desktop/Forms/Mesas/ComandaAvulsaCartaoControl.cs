/*
 * Builds a fixed-size clickable card for one comanda, showing its number, client name,
 * elapsed-time tag and net total, with a red bar on the left. Every child label is laid out by
 * absolute position inside the 210x68 panel. Clicks on the panel or its labels are re-raised as
 * CartaoClicado with the card as sender, so handlers can read ComandaRef. A Resize handler keeps
 * the bar full height and the total right-aligned, and OnPaint clips the card to a rounded
 * rectangle and draws its border.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas;

internal sealed class ComandaAvulsaCartaoControl : Panel
{
    public Comanda ComandaRef { get; }

    private readonly Panel _pnlBar;
    private readonly Label _lblTitulo;
    private readonly Label _lblCliente;
    private readonly Label _lblTempo;
    private readonly Label _lblTotal;
    private readonly Panel _pnlTagTempo;

    public ComandaAvulsaCartaoControl(
        Comanda          comanda,
        bool             selecionado,
        System.Globalization.CultureInfo br)
    {
        ComandaRef = comanda;
        DoubleBuffered = true;
        Size   = new Size(210, 68);
        Margin = new Padding(8, 4, 8, 4);
        Cursor = Cursors.Hand;
        // A selected card gets a light reddish background instead of the theme card colour.
        BackColor = selecionado ? Color.FromArgb(252, 240, 240) : MesasDashboardTema.FundoCard;

        _pnlBar = new Panel
        {
            Size     = new Size(5, 68),
            Location = new Point(0, 0),
            BackColor = MesasDashboardTema.VermelhoOcupada,
            Anchor   = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
        };

        _lblTitulo = new Label
        {
            Text      = "Comanda " + comanda.Comanda_Numero,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = MesasDashboardTema.TextoEscuro,
            BackColor = Color.Transparent,
            AutoSize  = true,
            Location  = new Point(16, 8)
        };

        // A null or whitespace-only name shows "Sem cliente". Otherwise the name is trimmed and
        // cut to 22 characters plus a single "…" character, so a 30-character name is shown as 23
        // characters.
        var nomeCliente = string.IsNullOrWhiteSpace(comanda.ClienteNome)
            ? "Sem cliente"
            : comanda.ClienteNome.Trim();
        if (nomeCliente.Length > 22) nomeCliente = nomeCliente[..22] + "…";

        _lblCliente = new Label
        {
            Text      = nomeCliente,
            Font      = new Font("Segoe UI", 7.5f),
            ForeColor = MesasDashboardTema.TextoMedio,
            BackColor = Color.Transparent,
            AutoSize  = true,
            Location  = new Point(16, 28)
        };

        _pnlTagTempo = new Panel
        {
            Size      = new Size(64, 22),
            BackColor = Color.FromArgb(245, 245, 247),
            Location  = new Point(16, 42)
        };

        // The fixed 58x18 label at (3,2) inside the 64x22 tag leaves a 3 px margin on each side
        // and 2 px above and below, so the centred text sits in the middle of the grey tag.
        _lblTempo = new Label
        {
            Text      = MesasDashboardTema.FormatarDecorrido(comanda.AbertoEm),
            Font      = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = MesasDashboardTema.TextoMedio,
            BackColor = Color.Transparent,
            AutoSize  = false,
            Size      = new Size(58, 18),
            TextAlign = ContentAlignment.MiddleCenter,
            Location  = new Point(3, 2)
        };

        // Width is already 210 here, so the total starts at x = 110. Size was set before the
        // Resize handler is attached, so this position holds until the card is actually resized.
        _lblTotal = new Label
        {
            Text      = comanda.TotalLiquido.ToString("C", br),
            Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = MesasDashboardTema.VermelhoOcupada,
            BackColor = Color.Transparent,
            AutoSize  = true,
            TextAlign = ContentAlignment.TopRight,
            Location  = new Point(Width - 100, 14)
        };

        // The time label is a child of the tag panel, not of the card itself.
        _pnlTagTempo.Controls.Add(_lblTempo);

        Controls.Add(_pnlBar);
        Controls.Add(_lblTitulo);
        Controls.Add(_lblCliente);
        Controls.Add(_pnlTagTempo);
        Controls.Add(_lblTotal);

        // Clicks are re-raised with this card as sender rather than the inner label. The loop sees
        // only the card's direct children, so the bar, the tag panel and the time label inside it
        // do not raise CartaoClicado.
        Click += (_, e) => CartaoClicado?.Invoke(this, e);
        foreach (Control c in Controls)
            if (c != _pnlBar && c != _pnlTagTempo && c != _lblTempo)
                c.Click += (_, e) => CartaoClicado?.Invoke(this, e);

        Resize += (_, _) =>
        {
            _pnlBar.Height    = Height;
            // Right-aligns the total with a 14 px gap and centres it vertically. For example,
            // width 210, height 68 and a label of 80x21 give position (116, 23).
            _lblTotal.Location = new Point(Width - _lblTotal.Width - 14, (Height - _lblTotal.Height) / 2);
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Four 90° arcs of radius 8 run clockwise from the top-left corner. The "- 1" keeps the
        // right and bottom arcs inside the last pixel so the 1 px border stays visible. Setting
        // Region on every paint clips the background and children to the rounded shape.
        using var path = new GraphicsPath();
        var r = 8;
        path.AddArc(0, 0, r * 2, r * 2, 180, 90);
        path.AddArc(Width - r * 2 - 1, 0, r * 2, r * 2, 270, 90);
        path.AddArc(Width - r * 2 - 1, Height - r * 2 - 1, r * 2, r * 2, 0, 90);
        path.AddArc(0, Height - r * 2 - 1, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        Region = new Region(path);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var bp = new Pen(Color.FromArgb(225, 225, 230), 1f);
        e.Graphics.DrawPath(bp, path);
    }

    public event EventHandler? CartaoClicado;
}
