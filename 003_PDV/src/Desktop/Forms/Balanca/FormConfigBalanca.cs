/*
 * Edits the scale settings held in the static BalancaConfig properties. The constructor calls Load
 * and copies each value into a control, clamping or replacing values the controls cannot show. It
 * then lays the controls out as label/field rows. Salvar checks the port and baud text, writes
 * every control back into BalancaConfig and calls Save. Only after that does it set DialogResult
 * to OK, so a failed check keeps the dialog open with nothing written, and Cancel closes it
 * without assigning anything.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using PDV.Balanca;

namespace PDV.Desktop.Forms.Balanca;

/// <summary>
/// Configuração da balança do checkout (modelo, marca, porta serial e parâmetros, padrão da
/// etiqueta), gravada em Balanca.ini pelo <see cref="BalancaConfig"/>.
/// </summary>
public class FormConfigBalanca : Form
{
    // Mesma numeração do Balanca.ini (BalancaConfig.Save) e do BalancaCheckout.
    private static readonly string[] Modelos =
    {
        "1 - Toledo/Filizola Serial", "2 - Outros", "3 - Urano DLL", "4 - ACBr",
        "5 - Magna", "6 - Filizola CI-30", "7 - Urano Direta"
    };
    /// <summary>
    /// These names are only suggestions; the brand combo is an editable DropDown, so any typed name
    /// is saved as it stands.
    /// </summary>
    private static readonly string[] Marcas = { "Toledo", "Filizola", "Urano", "Urano6", "UranoPop", "Magna" };
    /// <summary>
    /// Boxed as object so the values can go straight into Items.AddRange; the baud combo is
    /// editable, so a typed rate outside this list is accepted if Salvar can parse it as a positive
    /// int.
    /// </summary>
    private static readonly object[] Velocidades = { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    private readonly ComboBox _cmbModelo = NovaCombo(ComboBoxStyle.DropDownList);
    private readonly ComboBox _cmbMarca = NovaCombo(ComboBoxStyle.DropDown);
    private readonly ComboBox _cmbPorta = NovaCombo(ComboBoxStyle.DropDown);
    private readonly ComboBox _cmbBaud = NovaCombo(ComboBoxStyle.DropDown);
    private readonly ComboBox _cmbParity = NovaCombo(ComboBoxStyle.DropDownList);
    private readonly ComboBox _cmbDataBits = NovaCombo(ComboBoxStyle.DropDownList);
    private readonly ComboBox _cmbStopBits = NovaCombo(ComboBoxStyle.DropDownList);
    private readonly ComboBox _cmbHandshake = NovaCombo(ComboBoxStyle.DropDownList);
    private readonly NumericUpDown _nudTimeout = new() { Minimum = 50, Maximum = 60000, Increment = 50, Width = 220 };
    private readonly ComboBox _cmbEtiqueta = NovaCombo(ComboBoxStyle.DropDownList);

    public FormConfigBalanca()
    {
        Text = "Configuração da Balança";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 470);
        Font = new Font("Segoe UI", 9.5f);

        // Load must run before the reads below, otherwise the controls would show whatever the
        // static properties held before.
        BalancaConfig.Load();

        _cmbModelo.Items.AddRange(Modelos);
        // Stored models are 1-based while the list is 0-based; out-of-range values are clamped
        // first, so 0 selects "1 - Toledo/Filizola Serial" and 9 selects "7 - Urano Direta".
        _cmbModelo.SelectedIndex = Math.Clamp(BalancaConfig.ModeloBalanca, 1, Modelos.Length) - 1;
        _cmbMarca.Items.AddRange(Marcas);
        _cmbMarca.Text = BalancaConfig.MarcaBalanca;
        _cmbPorta.Items.AddRange(new BalancaCheckout().ListarPortasDisponiveis().Cast<object>().ToArray());
        _cmbPorta.Text = BalancaConfig.PortaBalanca;
        _cmbBaud.Items.AddRange(Velocidades);
        _cmbBaud.Text = BalancaConfig.BaudRateBalanca.ToString();
        PreencherEnum(_cmbParity, BalancaConfig.ParityBalanca);
        _cmbDataBits.Items.AddRange(new object[] { 7, 8 });
        // Any stored value other than 7 is shown as 8, so a stored 6 appears as 8 and is saved as
        // 8 by Salvar.
        _cmbDataBits.SelectedItem = BalancaConfig.DataBitsBalanca == 7 ? 7 : 8;
        // StopBits.None não é aceito pela SerialPort.
        _cmbStopBits.Items.AddRange(new object[] { StopBits.One, StopBits.OnePointFive, StopBits.Two });
        _cmbStopBits.SelectedItem = BalancaConfig.StopBitsBalanca == StopBits.None ? StopBits.One : BalancaConfig.StopBitsBalanca;
        PreencherEnum(_cmbHandshake, BalancaConfig.HandShakeBalanca);
        // Keeps the stored timeout inside the spinner range, since assigning Value outside
        // Minimum..Maximum throws; 10 becomes 50 and 90000 becomes 60000.
        _nudTimeout.Value = Math.Clamp(BalancaConfig.TimeOutBalanca, (int)_nudTimeout.Minimum, (int)_nudTimeout.Maximum);
        PreencherEnum(_cmbEtiqueta, BalancaConfig.PadraoEtiqueta);

        var tabela = new TableLayoutPanel
        {
            Location = new Point(16, 16),
            Size = new Size(388, 380),
            ColumnCount = 2
        };
        tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The two-column table fills row by row, so each call puts the label in the first column
        // and the field beside it; the order of the calls below is the order of the rows on
        // screen.
        void Linha(string rotulo, Control campo)
        {
            tabela.Controls.Add(new Label { Text = rotulo, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 0, 8) });
            tabela.Controls.Add(campo);
        }
        Linha("Modelo:", _cmbModelo);
        Linha("Marca:", _cmbMarca);
        Linha("Porta:", _cmbPorta);
        Linha("Velocidade (baud):", _cmbBaud);
        Linha("Paridade:", _cmbParity);
        Linha("Bits de dados:", _cmbDataBits);
        Linha("Bits de parada:", _cmbStopBits);
        Linha("Controle de fluxo:", _cmbHandshake);
        Linha("Timeout (ms):", _nudTimeout);
        Linha("Etiqueta (código):", _cmbEtiqueta);

        var btnSalvar = new Button { Text = "Salvar", Location = new Point(218, 420), Size = new Size(88, 32) };
        var btnCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(316, 420), Size = new Size(88, 32) };
        // The Salvar button has no DialogResult of its own, so the dialog only closes when Salvar
        // sets OK after passing its checks.
        btnSalvar.Click += (_, _) => Salvar();
        AcceptButton = btnSalvar;
        CancelButton = btnCancelar;

        Controls.Add(tabela);
        Controls.Add(btnSalvar);
        Controls.Add(btnCancelar);
    }

    private static ComboBox NovaCombo(ComboBoxStyle estilo) => new() { DropDownStyle = estilo, Width = 220 };

    /// <summary>
    /// Lists every value of the enum in declaration order and selects the stored one, which works
    /// because the boxed enum compares equal to the matching list item.
    /// </summary>
    private static void PreencherEnum<T>(ComboBox combo, T atual) where T : struct, Enum
    {
        combo.Items.AddRange(Enum.GetValues<T>().Cast<object>().ToArray());
        combo.SelectedItem = atual;
    }

    private void Salvar()
    {
        if (string.IsNullOrWhiteSpace(_cmbPorta.Text))
        {
            MessageBox.Show("Informe a porta da balança (ex.: COM1).", "Balança", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Text is read rather than SelectedItem so that typed rates count; "abc", "0" or "-9600"
        // stop the save.
        if (!int.TryParse(_cmbBaud.Text.Trim(), out var baud) || baud <= 0)
        {
            MessageBox.Show("Velocidade inválida.", "Balança", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Inverse of the mapping in the constructor: index 0 is saved as model 1.
        BalancaConfig.ModeloBalanca = _cmbModelo.SelectedIndex + 1;
        BalancaConfig.MarcaBalanca = _cmbMarca.Text.Trim();
        BalancaConfig.PortaBalanca = _cmbPorta.Text.Trim();
        BalancaConfig.BaudRateBalanca = baud;
        // DropDownList combos only hold the items added in the constructor, so each cast matches
        // the type put into that list.
        BalancaConfig.ParityBalanca = (Parity)_cmbParity.SelectedItem!;
        BalancaConfig.DataBitsBalanca = (int)_cmbDataBits.SelectedItem!;
        BalancaConfig.StopBitsBalanca = (StopBits)_cmbStopBits.SelectedItem!;
        BalancaConfig.HandShakeBalanca = (Handshake)_cmbHandshake.SelectedItem!;
        BalancaConfig.TimeOutBalanca = (int)_nudTimeout.Value;
        BalancaConfig.PadraoEtiqueta = (PadraoEtiquetaBalanca)_cmbEtiqueta.SelectedItem!;
        // Save runs after every property is assigned, so it receives the complete new set in one
        // call.
        BalancaConfig.Save();

        DialogResult = DialogResult.OK;
    }
}
