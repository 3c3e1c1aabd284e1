using System.Windows;
using System.Windows.Controls;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Pede o texto de um evento da NF-e (justificativa do cancelamento, texto da carta de
/// correção). Com <c>requerTamanho</c>, o texto precisa ficar entre o mínimo e o máximo para
/// confirmar; sem ele, só o máximo vale aqui e o mínimo fica para a validação do envio.
/// </summary>
public partial class NfeTextoDialog : Window
{
   private readonly int _minimo;
   private readonly bool _requerTamanho;

   /// <summary>Texto informado, já sem espaços nas pontas (válido quando DialogResult é true).</summary>
   public string Texto { get; private set; } = string.Empty;

   public NfeTextoDialog(string titulo, string descricao, string textoBotao, int minimo, int maximo, bool requerTamanho)
   {
      InitializeComponent();
      Title = titulo;
      LblTitulo.Text = titulo;
      LblDescricao.Text = descricao;
      BtnConfirmar.Content = textoBotao;
      TxtTexto.MaxLength = maximo;
      _minimo = minimo;
      _requerTamanho = requerTamanho;
      AtualizarContador();
      Loaded += (_, _) => TxtTexto.Focus();
   }

   private void TxtTexto_TextChanged(object sender, TextChangedEventArgs e)
   {
      LblErro.Visibility = Visibility.Collapsed;
      AtualizarContador();
   }

   private void AtualizarContador() =>
      LblContador.Text = $"{TxtTexto.Text.Trim().Length} / {TxtTexto.MaxLength} caracteres (mínimo {_minimo})";

   private void Confirmar_Click(object sender, RoutedEventArgs e)
   {
      var texto = TxtTexto.Text.Trim();
      string? erro = null;
      if (texto.Length == 0) { erro = "Informe o texto."; }
      else if (_requerTamanho && texto.Length < _minimo) { erro = $"O texto precisa de pelo menos {_minimo} caracteres."; }

      if (erro is not null)
      {
         LblErro.Text = erro;
         LblErro.Visibility = Visibility.Visible;
         TxtTexto.Focus();
         return;
      }

      Texto = texto;
      DialogResult = true;
   }
}
