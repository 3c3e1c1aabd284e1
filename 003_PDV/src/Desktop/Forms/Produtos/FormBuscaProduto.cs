/*
 * Runs a product search dialog over DatabaseHelper. Every edit of the filter calls Pesquisar,
 * which replaces _produtos with the result of BuscarProdutos and rebuilds the grid from it. Each
 * row is priced with ResolverValorUnitarioVenda for the active price list. Grid row i stands for
 * _produtos[i], and Confirmar relies on this to map the current row back to a product. Confirmar
 * also parses the quantity box and, on success, exposes the product reloaded by Id with the
 * quantity and sets DialogResult to OK. Enter and the arrow keys are handled at form level, so the
 * operator can keep typing in the filter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Forms.Produtos;

/// <summary>
/// Pesquisa de produtos do caixa (F6 / P): filtra o catálogo local por nome, código de barras,
/// referência, código interno ou NCM e mostra o preço da lista ativa. Devolve o produto do
/// cadastro e a quantidade informada.
/// </summary>
public class FormBuscaProduto : Form
{
    /// <summary>
    /// Used for the quantity box and for prices, so the dialog shows comma decimals whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly DatabaseHelper _db;
    /// <summary>
    /// Passed unchanged to ResolverValorUnitarioVenda for every row.
    /// </summary>
    private readonly int? _listaPrecoAtivaId;
    private readonly TextBox _txtFiltro;
    private readonly TextBox _txtQtd;
    private readonly DataGridView _grid;
    private readonly Label _lblInfo;
    /// <summary>
    /// Rebuilt by each Pesquisar; its order matches the grid rows.
    /// </summary>
    private List<Produto> _produtos = new();

    public Produto? ProdutoSelecionado { get; private set; }

    /// <summary>
    /// Stays 1 when the dialog is cancelled; only Confirmar sets it from the quantity box.
    /// </summary>
    public decimal QuantidadeSelecionada { get; private set; } = 1m;

    public FormBuscaProduto(DatabaseHelper db, string filtroInicial, decimal quantidade, int? listaPrecoAtivaId)
    {
        _db = db;
        _listaPrecoAtivaId = listaPrecoAtivaId;

        Text = "Pesquisar Produtos";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 560);
        BackColor = Color.FromArgb(30, 30, 50);
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        var lblTitulo = new Label
        {
            Text = "🔍 PESQUISAR PRODUTOS   (ENTER confirma · ESC fecha)",
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(16, 12),
            Size = new Size(790, 30)
        };

        _txtFiltro = new TextBox
        {
            Location = new Point(16, 50),
            Size = new Size(640, 32),
            Font = new Font("Segoe UI", 13f),
            Text = filtroInicial ?? "",
            PlaceholderText = "Nome, código de barras, referência ou código"
        };

        var lblQtd = new Label { Text = "Qtd:", ForeColor = Color.White, Location = new Point(668, 56), AutoSize = true };
        // A zero or negative quantity starts as 1; whole numbers show without decimals and
        // fractions show three, so 2 shows "2" and 1.5 shows "1,500".
        _txtQtd = new TextBox
        {
            Location = new Point(710, 50),
            Size = new Size(94, 32),
            Font = new Font("Segoe UI", 13f),
            TextAlign = HorizontalAlignment.Right,
            Text = (quantidade > 0 ? quantidade : 1m).ToString(quantidade % 1 == 0 ? "0" : "0.000", PtBr)
        };

        _grid = new DataGridView
        {
            Location = new Point(16, 94),
            Size = new Size(788, 400),
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None
        };
        // Pesquisar fills the columns by position in Rows.Add, so their order here must match the
        // order of the values passed there.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CÓDIGO", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "DESCRIÇÃO", FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "UN", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CÓD. BARRAS", FillWeight = 18 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "PREÇO",
            FillWeight = 14,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
        // RowIndex is -1 for the header row, which must not confirm.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Confirmar(); };

        _lblInfo = new Label { ForeColor = Color.FromArgb(210, 245, 255), Location = new Point(16, 506), Size = new Size(460, 40), TextAlign = ContentAlignment.MiddleLeft };

        var btnOk = new Button { Text = "✔ Adicionar", Location = new Point(546, 506), Size = new Size(126, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(27, 94, 32), ForeColor = Color.White };
        var btnCancelar = new Button { Text = "✖ Fechar", DialogResult = DialogResult.Cancel, Location = new Point(678, 506), Size = new Size(126, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(183, 28, 28), ForeColor = Color.White };
        btnOk.FlatAppearance.BorderSize = 0;
        btnCancelar.FlatAppearance.BorderSize = 0;
        btnOk.Click += (_, _) => Confirmar();
        CancelButton = btnCancelar;

        // The search runs on every keystroke, and once more at the end of the constructor so the
        // initial filter already shows results.
        _txtFiltro.TextChanged += (_, _) => Pesquisar();
        KeyDown += FormBuscaProduto_KeyDown;
        // Putting the focus and the caret at the end lets the operator keep typing after the
        // initial filter text.
        Shown += (_, _) => { _txtFiltro.Focus(); _txtFiltro.SelectionStart = _txtFiltro.Text.Length; };

        Controls.AddRange(new Control[] { lblTitulo, _txtFiltro, lblQtd, _txtQtd, _grid, _lblInfo, btnOk, btnCancelar });
        Pesquisar();
    }

    /// <summary>
    /// With KeyPreview on, the form sees each key before the focused control does.
    /// </summary>
    private void FormBuscaProduto_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter:
                // Suppressing the key stops the text box from also handling Enter.
                e.SuppressKeyPress = true;
                Confirmar();
                break;
            // As setas andam na lista mesmo com o foco no filtro.
            case Keys.Down when _grid.Rows.Count > 0 && !_grid.Focused:
            // When the grid itself has focus it moves its own selection, so these cases only act
            // from other controls, such as while typing in the filter.
            case Keys.Up when _grid.Rows.Count > 0 && !_grid.Focused:
                e.SuppressKeyPress = true;
                var atual = _grid.CurrentRow?.Index ?? 0;
                // The move is clamped to the grid: Up on row 0 stays at 0 and Down on the last row
                // stays there; with no current row the move starts from 0, so Down lands on row 1.
                var novo = Math.Clamp(atual + (e.KeyCode == Keys.Down ? 1 : -1), 0, _grid.Rows.Count - 1);
                // Setting CurrentCell also moves CurrentRow, which Confirmar reads.
                _grid.CurrentCell = _grid.Rows[novo].Cells[0];
                break;
        }
    }

    private void Pesquisar()
    {
        // A failed query shows its message in the info label instead of throwing out of the
        // TextChanged handler.
        try
        {
            _produtos = _db.BuscarProdutos(_txtFiltro.Text.Trim());
        }
        catch (Exception ex)
        {
            _produtos = new List<Produto>();
            _lblInfo.Text = "Erro ao pesquisar: " + ex.Message;
            return;
        }

        _grid.Rows.Clear();
        foreach (var p in _produtos)
        {
            // Preço exibido = o da lista ativa, se houver; o item é lançado com o mesmo preço.
            var vu = _db.ResolverValorUnitarioVenda(_listaPrecoAtivaId, p.Id, p.ValorUnitario ?? "");
            // The price text is parsed with the invariant culture; if it does not parse, preco
            // stays 0 and the row shows a zero currency value.
            decimal.TryParse(vu, NumberStyles.Any, CultureInfo.InvariantCulture, out var preco);
            // Falls back to the Id when NumeroSequencial is blank.
            var codigo = string.IsNullOrWhiteSpace(p.NumeroSequencial) ? p.Id.ToString() : p.NumeroSequencial;
            _grid.Rows.Add(codigo, p.Nome, p.Unidade, p.CodigoBarras, preco.ToString("C", PtBr));
        }
        // The refine hint appears once 200 or more products come back.
        _lblInfo.Text = _produtos.Count == 0
            ? "Nenhum produto encontrado."
            : $"{_produtos.Count} produto(s){(_produtos.Count >= 200 ? " — refine a pesquisa" : "")}";
    }

    private void Confirmar()
    {
        // -1 when there is no current row, which the range check below rejects.
        var linha = _grid.CurrentRow?.Index ?? -1;
        if (linha < 0 || linha >= _produtos.Count)
        {
            _lblInfo.Text = "Selecione um produto.";
            return;
        }

        // Commas are swapped for dots before an invariant parse, so both "1,5" and "1.5" give 1.5,
        // and the "1,500" the constructor puts in the box reads back as 1.5; zero or a negative
        // value is rejected.
        if (!decimal.TryParse(_txtQtd.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var qtd) || qtd <= 0)
        {
            _lblInfo.Text = "Quantidade inválida.";
            _txtQtd.Focus();
            _txtQtd.SelectAll();
            return;
        }

        var escolhido = _produtos[linha];
        // Reloads the full record by Id; the search row is used only when that lookup returns
        // null.
        ProdutoSelecionado = _db.BuscarProdutoPorId(escolhido.Id) ?? escolhido;
        QuantidadeSelecionada = qtd;
        DialogResult = DialogResult.OK;
    }
}
