/*
 * Lets the operator choose how to move a comanda: all of it to a free table, or only the checked
 * items to a table that already has a comanda in service. The constructor splits the other tables
 * into a free list and an open list once. CarregarMesas shows one of the two lists, depending on
 * the radio buttons, and runs again whenever that choice changes. Confirmar checks the selection
 * and fills MesaDestino, MoverComandaInteira and ItemIdsSelecionados, which the caller reads after
 * DialogResult becomes OK. The form itself does not modify the comanda or the tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Forms.Mesas
{
    /// <summary>
    /// Transferência da comanda ativa: a comanda inteira vai para uma mesa livre, ou os itens
    /// marcados vão para uma mesa já aberta (mesma regra da tela WPF de mesas).
    /// </summary>
    public class FormTransferirMesa : FormLayoutPadrao
    {
        /// <summary>
        /// A fixed pt-BR culture makes item subtotals read like "1.234,50" whatever the machine's
        /// culture is.
        /// </summary>
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        private readonly Comanda _comanda;
        private readonly List<Mesa> _livres;
        private readonly List<Mesa> _abertas;

        private readonly RadioButton _rbInteira = new RadioButton();
        private readonly RadioButton _rbItens = new RadioButton();
        private readonly ListBox _lstMesas = new ListBox();
        private readonly CheckedListBox _clbItens = new CheckedListBox();
        private readonly Label _lblErro = new Label();

        /// <summary>
        /// Set only by a successful Confirmar; stays null if the dialog is cancelled.
        /// </summary>
        public Mesa MesaDestino { get; private set; }
        public bool MoverComandaInteira { get; private set; }
        /// <summary>
        /// Empty for a whole-comanda move; otherwise holds the Id of each checked item, in list
        /// order.
        /// </summary>
        public List<int> ItemIdsSelecionados { get; private set; } = new List<int>();

        public FormTransferirMesa(Comanda comanda, List<Mesa> mesas, List<Comanda> comandas)
        {
            _comanda = comanda;
            // A mesa da própria comanda nunca é destino; "aberta" = com comanda em atendimento.
            var outras = mesas.Where(m => !(comanda.MesaId is int atual && m.Id == atual)).ToList();
            // A table counts as open when any comanda in the given list sits on it with
            // EmAtendimento equal to 1; for a comanda with no MesaId no table was removed above,
            // so every table is a candidate.
            bool Aberta(Mesa m) => comandas.Any(c => c.MesaId == m.Id && c.EmAtendimento == 1);
            // Both lists use the same test, one negated, so each remaining table lands in exactly
            // one of them.
            _livres = outras.Where(m => !Aberta(m)).ToList();
            _abertas = outras.Where(Aberta).ToList();
            InitUI();
        }

        private void InitUI()
        {
            Text            = "Transferir Mesa";
            Size            = new Size(620, 480);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            BackColor       = Color.FromArgb(22, 27, 36);
            ForeColor       = Color.White;
            KeyPreview      = true;

            Controls.Add(new Label
            {
                Text      = "Comanda " + _comanda.Comanda_Numero + "  |  " + (_comanda.MesaNome ?? "Avulsa"),
                Location  = new Point(16, 12),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.LightSkyBlue
            });

            _rbInteira.Text = "Comanda inteira → mesa livre";
            _rbInteira.Location = new Point(16, 42);
            _rbInteira.AutoSize = true;
            _rbInteira.Checked = true;
            _rbItens.Text = "Itens selecionados → mesa aberta";
            _rbItens.Location = new Point(300, 42);
            _rbItens.AutoSize = true;
            // One handler is enough: checking either radio unchecks the other, and this event
            // fires on both changes.
            _rbInteira.CheckedChanged += (_, _) => CarregarMesas();
            Controls.Add(_rbInteira);
            Controls.Add(_rbItens);

            Controls.Add(new Label { Text = "Mesa destino:", Location = new Point(16, 74), AutoSize = true, ForeColor = Color.Silver, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            _lstMesas.Location    = new Point(16, 94);
            _lstMesas.Size        = new Size(220, 260);
            _lstMesas.BackColor   = Color.FromArgb(15, 17, 23);
            _lstMesas.ForeColor   = Color.White;
            _lstMesas.BorderStyle = BorderStyle.FixedSingle;
            _lstMesas.Font        = new Font("Segoe UI", 10F);
            _lstMesas.DisplayMember = nameof(Mesa.Nome);
            // A double-click goes through the same checks as the Transferir button.
            _lstMesas.DoubleClick += (_, _) => Confirmar();
            Controls.Add(_lstMesas);

            Controls.Add(new Label { Text = "Itens da comanda:", Location = new Point(252, 74), AutoSize = true, ForeColor = Color.Silver, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            _clbItens.Location     = new Point(252, 94);
            _clbItens.Size         = new Size(336, 260);
            _clbItens.BackColor    = Color.FromArgb(15, 17, 23);
            _clbItens.ForeColor    = Color.White;
            _clbItens.BorderStyle  = BorderStyle.FixedSingle;
            _clbItens.CheckOnClick = true;
            _clbItens.Font         = new Font("Segoe UI", 9F);
            // Items are added in the order of _comanda.Itens, so checked index i in Confirmar maps
            // back to Itens[i]; the item list must not change while the dialog is open.
            foreach (var it in _comanda.Itens)
                _clbItens.Items.Add($"{it.Quantidade:0.###} x {it.ProdutoNome} — R$ {it.SubTotal.ToString("N2", Br)}");
            Controls.Add(_clbItens);

            _lblErro.Location  = new Point(16, 362);
            _lblErro.Size      = new Size(572, 22);
            _lblErro.ForeColor = Color.FromArgb(255, 160, 150);
            Controls.Add(_lblErro);

            var btnTransferir = new Button { Text = "Transferir", Location = new Point(388, 392), Size = new Size(96, 34), BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var btnCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(492, 392), Size = new Size(96, 34), BackColor = Color.FromArgb(60, 60, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnTransferir.Click += (_, _) => Confirmar();
            Controls.Add(btnTransferir);
            Controls.Add(btnCancelar);
            AcceptButton = btnTransferir;
            CancelButton = btnCancelar;

            // Fills the table list for the whole-comanda option, which starts checked.
            CarregarMesas();
        }

        private void CarregarMesas()
        {
            // Replacing the list clears any selection, so a table picked in one mode never carries
            // over to the other mode.
            var lista = _rbInteira.Checked ? _livres : _abertas;
            _lstMesas.Items.Clear();
            _lstMesas.Items.AddRange(lista.Cast<object>().ToArray());
            // A single candidate is preselected so Enter can confirm at once; with several
            // candidates the operator must pick one.
            if (_lstMesas.Items.Count == 1) _lstMesas.SelectedIndex = 0;
            // Item checks only matter when moving items; checks made earlier stay in place but are
            // ignored in whole mode.
            _clbItens.Enabled = _rbItens.Checked;
            _lblErro.Text = lista.Count > 0 ? ""
                : _rbInteira.Checked ? "Nenhuma mesa livre no momento."
                : "Nenhuma outra mesa está aberta. Itens só podem ser transferidos para uma mesa aberta.";
        }

        private void Confirmar()
        {
            // Also covers an empty list, where nothing can be selected.
            if (_lstMesas.SelectedItem is not Mesa destino)
            {
                _lblErro.Text = "Selecione uma mesa destino.";
                return;
            }

            if (_rbInteira.Checked)
            {
                ItemIdsSelecionados = new List<int>();
            }
            else
            {
                // With items A, B and C, and B and C checked, indices 1 and 2 give the Ids of B
                // and C.
                ItemIdsSelecionados = _clbItens.CheckedIndices.Cast<int>().Select(i => _comanda.Itens[i].Id).ToList();
                if (ItemIdsSelecionados.Count == 0)
                {
                    _lblErro.Text = "Selecione ao menos um item.";
                    return;
                }
            }

            // The mode and destination are set only after every check has passed, so a rejected
            // attempt leaves them as they were.
            MoverComandaInteira = _rbInteira.Checked;
            MesaDestino = destino;
            DialogResult = DialogResult.OK;
        }
    }
}
