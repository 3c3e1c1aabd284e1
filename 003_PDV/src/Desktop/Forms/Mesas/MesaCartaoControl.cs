/*
 * Builds a clickable card for one table that summarises every comanda currently on it, passed in
 * by the caller. The status colour is chosen first: green when the list is empty, yellow when any
 * comanda has ConfirmaMesa equal to 1, red otherwise. The card then aggregates the list into a
 * first non-blank client name, a total item count, the summed net total and the smallest non-blank
 * AbertoEm for the elapsed-time text. Clicks on the card or its labels are re-raised as
 * CartaoClicado with the card as sender, and OnPaint clips the card to a rounded shape with a
 * border, as the single-comanda card does.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas;

internal sealed partial class MesaCartaoControl : Panel
{
    public Mesa MesaRef { get; }

    public IReadOnlyList<Comanda> ComandasNaMesa { get; }

    /// <summary>
    /// This is the first comanda in the caller's list order, or null when the table has none.
    /// </summary>
    public Comanda? ComandaPrincipal => ComandasNaMesa.Count > 0 ? ComandasNaMesa[0] : null;

    private readonly Panel _pnlStatusBar;
    private readonly Label _lblMesaNumero;
    private readonly Label _lblCliente;
    private readonly Label _lblTotal;
    private readonly Label _lblTempo;
    private readonly Label _lblItens;
    private readonly bool _livre;
    private readonly Color _statusColor;

    public MesaCartaoControl(
        Mesa mesa,
        IReadOnlyList<Comanda> comandasNaMesa,
        bool selecionado,
        System.Globalization.CultureInfo br)
    {
        MesaRef         = mesa;
        ComandasNaMesa  = comandasNaMesa;
        // An empty list means the table is free. Every later text, visibility and colour choice
        // branches on this flag.
        _livre          = comandasNaMesa.Count == 0;

        // Takes the smallest non-blank AbertoEm by default string ordering as the group's start.
        // It is null when the table is free or every value is blank.
        var comandaRef = !_livre ? comandasNaMesa.Select(c => c.AbertoEm).Where(s => !string.IsNullOrWhiteSpace(s)).OrderBy(s => s).FirstOrDefault() : null;
        var algumaAguardando = comandasNaMesa.Any(c => c.ConfirmaMesa == 1);

        // Free takes priority over waiting for the bill, and waiting takes priority over occupied.
        _statusColor = _livre                ? MesasDashboardTema.VerdeDisponivel
                     : algumaAguardando      ? MesasDashboardTema.AmareloConta
                     : MesasDashboardTema.VermelhoOcupada;

        DoubleBuffered = true;
        Size   = new Size(200, 134);
        Margin = new Padding(8, 6, 8, 6);
        Cursor = Cursors.Hand;

        BackColor = selecionado
            ? Color.FromArgb(252, 240, 240)
            : MesasDashboardTema.FundoCard;

        _pnlStatusBar = new Panel { Size = new Size(5, 134), Location = new Point(0, 0), BackColor = _statusColor, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };

        var numMesa = ObterNumeroMesa(mesa.Nome);
        _lblMesaNumero = new Label { Text = "Mesa " + numMesa, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = MesasDashboardTema.TextoEscuro, BackColor = Color.Transparent, AutoSize = false, Size = new Size(160, 24), Location = new Point(14, 10) };

        // Takes the name from the first comanda in list order that has a non-blank name. Unlike
        // the single-comanda card, the name is neither trimmed nor shortened here.
        var clienteDoGrupo = !_livre ? comandasNaMesa.Select(c => c.ClienteNome).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) : null;
        // A null Itens list counts as zero. For example, comandas with 3 and 2 items show "5
        // itens".
        var totalItensGrupo = !_livre ? comandasNaMesa.Sum(c => c.Itens?.Count ?? 0) : 0;

        // The text follows the same priority as the colour: free, then "Pediu a conta", then the
        // client name or "Sem cliente". It sits lower (y 50) on a free card because the labels
        // below are hidden. MaximumSize clips long names to 170x18.
        _lblCliente = new Label { Text = _livre ? "Disponível" : (algumaAguardando ? "\U0001F514 Pediu a conta" : (clienteDoGrupo ?? "Sem cliente")), Font = new Font("Segoe UI", 8f, algumaAguardando ? FontStyle.Bold : FontStyle.Regular), ForeColor = _livre ? MesasDashboardTema.VerdeDisponivel : (algumaAguardando ? MesasDashboardTema.AmareloConta : MesasDashboardTema.TextoMedio), BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, _livre ? 50 : 40), MaximumSize = new Size(170, 18) };

        _lblItens = new Label { Text = _livre ? "" : $"{totalItensGrupo} itens", Font = new Font("Segoe UI", 7.5f), ForeColor = MesasDashboardTema.TextoClaro, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 58), Visible = !_livre };

        _lblTempo = new Label { Text = _livre ? "" : MesasDashboardTema.FormatarDecorridoLongo(comandaRef), Font = new Font("Segoe UI", 8f), ForeColor = MesasDashboardTema.TextoMedio, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 74), Visible = !_livre };

        // Sums the net totals of all comandas, so 25.50 plus 14.00 shows 39.50 in the currency
        // format of the given culture.
        var total = _livre ? 0m : comandasNaMesa.Sum(c => c.TotalLiquido);
        _lblTotal = new Label { Text = _livre ? "" : total.ToString("C", br), Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = _statusColor, BackColor = Color.Transparent, AutoSize = true, Location = new Point(16, 90), Visible = !_livre };

        Controls.Add(_pnlStatusBar);
        Controls.Add(_lblMesaNumero);
        Controls.Add(_lblCliente);
        Controls.Add(_lblItens);
        Controls.Add(_lblTempo);
        Controls.Add(_lblTotal);

        Click += (_, e) => CartaoClicado?.Invoke(this, e);
        // All direct children except the status bar re-raise clicks as CartaoClicado with the card
        // as sender.
        foreach (Control c in Controls)
        {
            if (c != _pnlStatusBar) c.Click += (_, e) => CartaoClicado?.Invoke(this, e);
        }

        Resize += (_, _) =>
        {
            _pnlStatusBar.Height = Height;
            // Pins the total 38 px above the bottom edge, which is y 96 at the initial height of
            // 134. The initial y 90 stays until a real resize, because Size was set before this
            // handler existed.
            _lblTotal.Location = new Point(16, Height - 38);
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var path = new GraphicsPath();
        // Uses the same rounded-path technique as the single-comanda card, but with a radius of
        // 10.
        var r = 10;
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

    /// <summary>
    /// Tira o prefixo "Mesa" do nome cadastrado ("Mesa 12" → "12"); outro nome fica como está.
    /// </summary>
    private static string ObterNumeroMesa(string nomeMesa)
    {
        // A null name is treated as an empty string.
        var nome = (nomeMesa ?? "").Trim();
        if (nome.StartsWith("Mesa", StringComparison.OrdinalIgnoreCase))
        {
            // After the four-letter prefix is removed, spaces, hyphens, dots and colons are
            // stripped from both ends. For example, "Mesa - 7" gives "7". A bare "Mesa" leaves
            // nothing, so the full name is returned.
            var resto = nome.Substring(4).Trim(' ', '-', '.', ':');
            if (resto.Length > 0) return resto;
        }
        return nome;
    }
}
