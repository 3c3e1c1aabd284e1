/*
 * Modal dialog for picking one of the given price lists, or the default option, with the current
 * list preselected. The combo holds OpcaoLista entries whose Id is null for the default. Clicking
 * OK copies the selected entry into ListaSelecionadaId and ListaSelecionadaNome before the dialog
 * closes with DialogResult.OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PDV.Desktop.Forms.Vendas;

/// <summary>
/// Escolha da lista de preço ativa no caixa (catálogo local, offline).
/// Retorna <see cref="ListaSelecionadaId"/> null = preço cadastral padrão.
/// </summary>
internal sealed class FormListaPrecoSelecao : Form
{
    /// <summary>
    /// Stays null both after Cancel and when the default is chosen, so callers must check
    /// DialogResult to tell the two apart.
    /// </summary>
    public int? ListaSelecionadaId { get; private set; }

    /// <summary>Nome da lista escolhida.</summary>
    public string? ListaSelecionadaNome { get; private set; }

    private readonly ComboBox _combo;

    public FormListaPrecoSelecao(
        IReadOnlyList<(int Id, string Nome)> listas,
        int? listaAtualId)
    {
        Text = "Lista de preços";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 168);
        Font = new Font("Segoe UI", 9f);

        var lbl = new Label
        {
            Location = new Point(14, 12),
            Size = new Size(430, 36),
            Text = "Lista ativa neste caixa (offline). \"Padrão\" usa o preço cadastral do produto."
        };

        _combo = new ComboBox
        {
            Location = new Point(14, 52),
            Size = new Size(430, 28),
            DropDownStyle = ComboBoxStyle.DropDownList
        };

        // The default entry comes first, with a null Id and an empty short name, so index 0 is the
        // fallback selection.
        _combo.Items.Add(new OpcaoLista(null, "", "(Padrão) Preço do cadastro"));
        foreach (var (id, nome) in listas)
        {
            // A blank name falls back to Lista #id. The display text adds the id after two spaces,
            // as in Varejo  (#3).
            var txt = string.IsNullOrWhiteSpace(nome) ? $"Lista #{id}" : nome;
            _combo.Items.Add(new OpcaoLista(id, txt, $"{txt}  (#{id})"));
        }

        // Selects the entry whose Id matches the current list. If none matches, or no list is
        // current, the default at index 0 is selected.
        if (listaAtualId.HasValue)
        {
            for (var i = 0; i < _combo.Items.Count; i++)
            {
                if (_combo.Items[i] is OpcaoLista op && op.Id == listaAtualId)
                {
                    _combo.SelectedIndex = i;
                    break;
                }
            }
        }

        if (_combo.SelectedIndex < 0)
            _combo.SelectedIndex = 0;

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(258, 100),
            Size = new Size(88, 30)
        };
        var cancel = new Button
        {
            Text = "Cancelar",
            DialogResult = DialogResult.Cancel,
            Location = new Point(356, 100),
            Size = new Size(88, 30)
        };

        AcceptButton = ok;
        CancelButton = cancel;

        // This handler runs on the click, before the button's DialogResult closes the form.
        ok.Click += (_, _) =>
        {
            if (_combo.SelectedItem is OpcaoLista op)
            {
                ListaSelecionadaId = op.Id;
                // The name is set to null for the default entry, whose short name is empty.
                ListaSelecionadaNome = op.Id.HasValue ? op.NomeCurto : null;
            }
        };

        Controls.Add(lbl);
        Controls.Add(_combo);
        Controls.Add(ok);
        Controls.Add(cancel);
    }

    /// <summary>
    /// Combo item pairing a list id and short name with the text the ComboBox displays through
    /// ToString.
    /// </summary>
    private sealed class OpcaoLista
    {
        public int? Id { get; }
        public string NomeCurto { get; }
        private readonly string _display;

        public OpcaoLista(int? id, string nomeCurto, string display)
        {
            Id = id;
            // Null names are stored as empty strings.
            NomeCurto = nomeCurto ?? "";
            _display = display;
        }

        public override string ToString() => _display;
    }
}
