/*
 * Modal dialog that asks how many mesas to generate and hands the number back through Quantidade.
 * The caller shows it, checks for DialogResult.OK, then reads Quantidade. Gerar and Enter close it
 * with OK after storing the spinner value. Cancelar and Escape close it with Cancel and leave
 * Quantidade at zero.
 */
using System.Drawing;
using System.Windows.Forms;
using PDV.Desktop;

namespace PDV.Desktop
{
    public class FormGerarMesas : FormLayoutPadrao
    {
        private NumericUpDown nudQtd = null!;
        private Label lblInfo = null!;
        private Button btnOk = null!;
        private Button btnCancelar = null!;

        /// <summary>
        /// Written only by the Gerar click handler, so it reads 0 after a cancel.
        /// </summary>
        public int Quantidade { get; private set; }

        public FormGerarMesas()
        {
            Text = "Gerar Mesas Automaticamente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(340, 210);
            MaximizeBox = false;
            MinimizeBox = false;

            lblInfo = new Label
            {
                Text = "Quantas mesas deseja gerar?\n\nAs mesas serão criadas sequencialmente após\nas mesas já existentes na retaguarda.",
                Location = new Point(15, 15),
                Size = new Size(300, 70),
                Font = new Font("Segoe UI", 9f)
            };

            var lblQtd = new Label
            {
                Text = "Quantidade de mesas:",
                Location = new Point(15, 95),
                AutoSize = true
            };

            // The spinner allows 1 to 200 with 10 preselected, so a value returned after OK is
            // always within that range.
            nudQtd = new NumericUpDown
            {
                Location = new Point(15, 115),
                Width = 80,
                Minimum = 1,
                Maximum = 200,
                Value = 10
            };

            btnOk = new Button
            {
                Text = "Gerar",
                Location = new Point(15, 145),
                Size = new Size(140, 34),
                BackColor = Color.FromArgb(56, 142, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            btnOk.FlatAppearance.BorderSize = 0;
            // The button's DialogResult closes the form, but this Click handler still runs before
            // ShowDialog returns, so Quantidade is set by the time the caller checks the result.
            btnOk.Click += (s, e) => { Quantidade = (int)nudQtd.Value; };

            btnCancelar = new Button
            {
                Text = "Cancelar",
                Location = new Point(165, 145),
                Size = new Size(140, 34),
                BackColor = Color.FromArgb(97, 97, 97),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            btnCancelar.FlatAppearance.BorderSize = 0;

            Controls.AddRange(new Control[] { lblInfo, lblQtd, nudQtd, btnOk, btnCancelar });
            // AcceptButton makes Enter perform a Gerar click, which runs the same handler;
            // CancelButton maps Escape to Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancelar;
        }
    }
}
