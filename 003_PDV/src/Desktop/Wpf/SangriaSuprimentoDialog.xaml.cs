/*
 * Modal dialog that reads an amount for either a cash withdrawal (sangria) or a cash deposit
 * (suprimento) into the drawer. The constructor flag chooses between them and also sets the texts
 * and colour resources. On confirmation the amount and note are copied into read-only properties
 * and DialogResult is set to true. The caller reads those properties after ShowDialog returns
 * true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PDV.Desktop.Wpf
{
    public partial class SangriaSuprimentoDialog : Window
    {
        private readonly bool _exigeMotivo;

        public decimal Valor { get; private set; }
        public int? ContaId { get; private set; }
        public int? TipoPagamento { get; private set; }
        public string Observacao { get; private set; } = string.Empty;

        public SangriaSuprimentoDialog(bool suprimento)
        {
            InitializeComponent();
            // Only withdrawals demand a reason; deposits accept an empty note.
            _exigeMotivo = !suprimento;

            if (_exigeMotivo)
                LblObservacao.Text = "Motivo da retirada";

            var verbo = suprimento ? "suprimento" : "sangria";
            Title = "Registrar " + verbo;
            LblTitulo.Text = "Registrar " + verbo;
            LblDescricao.Text = suprimento
                ? "Entrada de dinheiro na gaveta (reforço de troco)."
                : "Retirada de dinheiro da gaveta.";
            LblValor.Text = suprimento ? "Valor do suprimento (R$)" : "Valor da sangria (R$)";
            BtnConfirmar.Content = suprimento ? "[Enter] Registrar suprimento" : "[Enter] Registrar sangria";

            if (suprimento)
            {
                CirculoIcone.Background = (Brush)FindResource("SucessoSoft");
                Icone.Foreground = (Brush)FindResource("Sucesso");
            }
            else
            {
                CirculoIcone.Background = (Brush)FindResource("AvisoSoft");
                Icone.Foreground = (Brush)FindResource("Aviso");
            }

            // Focusing and selecting the amount once the window is loaded lets the user overwrite
            // the text box content right away.
            Loaded += (s, e) =>
            {
                TxtValor.Focus();
                TxtValor.SelectAll();
            };
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

        private void Confirmar()
        {
            // The amount must parse and be greater than zero before the reason is checked, so an
            // invalid amount shows only the amount error.
            if (ValorDigitado.TentarLer(TxtValor.Text, out var valor) && valor > 0)
            {
                // The trimmed reason needs at least three characters: "ok" has length 2 and is
                // rejected, while "troco" passes.
                if (_exigeMotivo && TxtObservacao.Text.Trim().Length < 3)
                {
                    LblErroObservacao.Text = "Informe o motivo da sangria.";
                    LblErroObservacao.Visibility = Visibility.Visible;
                    TxtObservacao.Focus();
                    return;
                }

                Valor = valor;
                Observacao = TxtObservacao.Text.Trim();
                // Both values are cleared on every confirmation, so a confirmed dialog always
                // reports them as null.
                ContaId = null;
                TipoPagamento = null;
                // Setting DialogResult closes the modal dialog and makes ShowDialog return the
                // same value.
                DialogResult = true;
            }
            else
            {
                LblErro.Text = "Informe um valor maior que zero.";
                LblErro.Visibility = Visibility.Visible;
                TxtValor.Focus();
                TxtValor.SelectAll();
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Confirmar();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
            else
            {
                // Any other key hides both error labels, so a message disappears as soon as the
                // user starts typing a correction.
                LblErro.Visibility = Visibility.Collapsed;
                LblErroObservacao.Visibility = Visibility.Collapsed;
            }
        }
    }
}
