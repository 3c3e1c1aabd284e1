/*
 * Collects the series, number range and justification for voiding NF-e numbers. Confirmar_Click
 * reads the text boxes and validates them; on success it copies the values into the public
 * properties and closes with DialogResult true, and otherwise it shows the message in LblErro and
 * keeps the dialog open.
 */
using System.Windows;

namespace PDV.Desktop.Wpf;

/// <summary>Pede série, faixa e justificativa para inutilizar numeração de NF-e na SEFAZ.</summary>
public partial class NfeInutilizarDialog
{
   public int Serie { get; private set; }
   public int NumeroInicial { get; private set; }
   public int NumeroFinal { get; private set; }
   public string Justificativa { get; private set; } = string.Empty;

   public NfeInutilizarDialog(int serie)
   {
      InitializeComponent();
      // A series of zero or less leaves the box empty for the user to fill.
      TxtSerie.Text = serie > 0 ? serie.ToString() : string.Empty;
      Loaded += (_, _) => TxtInicial.Focus();
   }

   private void Confirmar_Click(object sender, RoutedEventArgs e)
   {
      // A failed parse leaves 0, which the validation below rejects.
      _ = int.TryParse(TxtSerie.Text.Trim(), out var serie);
      _ = int.TryParse(TxtInicial.Text.Trim(), out var inicial);
      // A blank, unreadable or zero final number turns the range into a single number; initial 5
      // with final blank gives 5 to 5.
      if (!int.TryParse(TxtFinal.Text.Trim(), out var final) || final == 0) { final = inicial; }
      var justificativa = TxtJustificativa.Text.Trim();

      // The checks run in order and only the first failure is shown; 1 to 10000 (difference 9999)
      // passes, while 1 to 10001 is rejected.
      string? erro = null;
      if (serie <= 0 || serie > 999) { erro = "Informe uma série entre 1 e 999."; }
      else if (inicial <= 0 || final < inicial) { erro = "Informe uma faixa válida (número final maior ou igual ao inicial)."; }
      else if (final - inicial >= 10000) { erro = "A faixa não pode ter mais de 10.000 números."; }
      else if (justificativa.Length < 15) { erro = "A justificativa precisa de pelo menos 15 caracteres."; }

      if (erro is not null)
      {
         LblErro.Text = erro;
         LblErro.Visibility = Visibility.Visible;
         return;
      }

      Serie = serie;
      NumeroInicial = inicial;
      NumeroFinal = final;
      Justificativa = justificativa;
      DialogResult = true;
   }
}
