using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Editor da NF-e modelo 55: cliente, itens e pagamentos, com busca de produtos por
/// atalho, cadastro de cliente e geração das parcelas. A tela só coleta os dados e
/// delega ao ViewModel; quando a NF-e é salva (ou salva e transmitida), o Id da nota
/// fica em <see cref="NfeIdSalva"/>.
/// </summary>
public partial class NfeEditorWindow
{
   private readonly DatabaseHelper _db;
   private readonly NfeEditorViewModel _vm;
   private bool _salvo;

   /// <summary>Id da NF-e salva (0 se o usuário cancelou).</summary>
   public int NfeIdSalva { get; private set; }
   /// <summary>Verdadeiro quando o usuário pediu para salvar e transmitir a NF-e.</summary>
   public bool Transmitir { get; private set; }

   /// <summary>Nova NF-e (<paramref name="nota"/> nulo) ou edição de existente.</summary>
   public NfeEditorWindow(DatabaseHelper db, NfeManager nfe, Nfe? nota = null)
   {
      InitializeComponent();
      _db = db;
      _vm = new NfeEditorViewModel(db, nfe, nota);
      // Errors go to a warning dialog and everything else to an information dialog, both owned by
      // this window.
      _vm.Mensagem += (titulo, texto, erro) =>
      {
         if (erro) { DialogHelper.Aviso(this, titulo, texto); }
         else { DialogHelper.Informacao(this, titulo, texto); }
      };
      DataContext = _vm;
      Title = _vm.Titulo;
      // Once a customer is already set (editing an existing note), focus starts on the item field,
      // so the operator can go straight to adding products.
      Loaded += (_, _) => (_vm.TemCliente ? (UIElement)TxtProduto : TxtCliente).Focus();
   }

   #region Busca de produtos

   private void AbrirBuscaProduto()
   {
      // O código já digitado na caixinha de item vira o filtro da busca.
      var digitado = TxtProduto.Text.Trim();
      // The dialog's third and fourth callback arguments are ignored; only the product and the
      // quantity reach the ViewModel.
      var serie = new BuscaProdutoWindow(_db,
         (produto, qtd, _, _) => _vm.AdicionarProduto(produto, qtd),
         digitado) { Owner = this };
      serie.ShowDialog();
      // The item field is always cleared after the search closes, whether or not a product was
      // picked, so the next Enter starts a fresh search.
      TxtProduto.Clear();
      TxtProduto.Focus();
   }

   private void BuscarProduto_Click(object sender, RoutedEventArgs e) => AbrirBuscaProduto();

   private void TxtProduto_KeyDown(object sender, KeyEventArgs e)
   {
      // Only Enter opens the search; Handled is set afterwards so the key does not carry on to the
      // window.
      if (e.Key != Key.Enter) { return; }
      AbrirBuscaProduto();
      e.Handled = true;
   }

   #endregion

   #region Itens, pagamentos e cliente

   private void RemoverItem_Click(object sender, RoutedEventArgs e)
   {
      if ((sender as FrameworkElement)?.DataContext is NfeItemLinha linha) { _vm.RemoverItem(linha); }
   }

   private void AdicionarPagamento_Click(object sender, RoutedEventArgs e)
   {
      // Commits a value still being typed, so the new payment uses the current grid values.
      ConfirmarEdicaoAtual();
      _vm.AdicionarPagamento();
   }

   private void GerarParcelas_Click(object sender, RoutedEventArgs e)
   {
      ConfirmarEdicaoAtual();
      _vm.GerarParcelas();
   }

   private void RemoverPagamento_Click(object sender, RoutedEventArgs e)
   {
      if ((sender as FrameworkElement)?.DataContext is NfePagamentoLinha linha)
      {
         _vm.RemoverPagamento(linha);
      }
   }

   private void CadastroClientes_Click(object sender, RoutedEventArgs e)
   {
      // Após o cadastro, re-resolve o cliente informado (pode ter sido vinculado agora).
      var janela = new CadastroClienteWindow(_db) { Owner = this };
      janela.ShowDialog();
      // Runs even when the registration dialog is cancelled; reloading is harmless if nothing
      // changed.
      _vm.RecarregarCliente();
   }

   #endregion

   private void Pendencias_Click(object sender, RoutedEventArgs e)
   {
      ConfirmarEdicaoAtual();
      var pendencias = _vm.ListarPendencias();
      if (pendencias.Count == 0)
      { DialogHelper.Informacao(this, "NF-e", "Nenhuma pendência encontrada. A nota está pronta para transmitir."); }
      else
      { DialogHelper.Aviso(this, "Pendências da NF-e", string.Join("\n", pendencias.Select(p => "• " + p))); }
   }

   private void Salvar_Click(object sender, RoutedEventArgs e)
   {
      ConfirmarEdicaoAtual();
      // A null id means the ViewModel refused to save; the window stays open and no result is set.
      var id = _vm.Salvar();
      if (id is null) { return; }

      NfeIdSalva = id.Value;
      // Must be set before DialogResult, because setting DialogResult closes the window and
      // OnClosing then skips the discard prompt.
      _salvo = true;
      DialogResult = true;
   }

   private void Transmitir_Click(object sender, RoutedEventArgs e)
   {
      ConfirmarEdicaoAtual();
      // Pending issues block transmission before anything is saved, so a note with issues is never
      // saved through this path.
      var pendencias = _vm.ListarPendencias();
      if (pendencias.Count > 0)
      {
         DialogHelper.Aviso(this, "Corrija antes de transmitir", string.Join("\n", pendencias.Select(p => "• " + p)));
         return;
      }
      var id = _vm.Salvar();
      if (id is null) { return; }

      NfeIdSalva = id.Value;
      // Callers read Transmitir together with NfeIdSalva after the dialog returns true; this
      // window does not transmit anything itself.
      Transmitir = true;
      _salvo = true;
      DialogResult = true;
   }

   private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

   protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
   {
      base.OnClosing(e);
      // With no items there is nothing to lose, so the window closes without asking.
      if (_salvo || _vm.Itens.Count == 0) { return; }
      if (!DialogHelper.Confirmar(this, "Fechar NF-e",
         "Fechar sem salvar as alterações desta nota?", "Fechar sem salvar", "Voltar", false))
      {
         e.Cancel = true;
      }
   }

   private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
   {
      // TeclaAtalho.De maps the event to the key handled here; F10 and F12 go through the same
      // handlers as the buttons, so their pending checks and save rules apply.
      switch (TeclaAtalho.De(e))
      {
         case Key.F6:
            AbrirBuscaProduto();
            e.Handled = true;
            break;
         case Key.F10:
            Salvar_Click(sender, e);
            e.Handled = true;
            break;
         case Key.F12:
            Transmitir_Click(sender, e);
            e.Handled = true;
            break;
         case Key.Escape:
            Close();
            e.Handled = true;
            break;
      }
   }

   /// <summary>
   /// Confirma a edição em andamento no campo de texto com foco antes de salvar, para
   /// o valor digitado não se perder quando o usuário confirma a NF-e sem sair do campo.
   /// </summary>
   private static void ConfirmarEdicaoAtual()
   {
      if (Keyboard.FocusedElement is TextBox txt)
      {
         // A TextBox with no binding returns null here and is skipped.
         txt.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
      }
   }
}
