using System;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Tela de detalhe do cliente: campos organizados em duas seções (Identificação e
    /// Endereço) acima dos botões de ação. A altura máxima é limitada à área de trabalho
    /// do monitor no construtor.
    /// </summary>
    public partial class ClienteDetalheDialog : Window
    {
        private readonly CadastroClienteViewModel _vm;

        /// <param name="pendenteEnvio">
        /// Quando o cliente já consta na fila de envio, a tela ganha o ponto (Pendente) na ficha desde a abertura.
        /// </param>
        public ClienteDetalheDialog(DatabaseHelper dbHelper, Cliente? cliente, bool pendenteEnvio = false)
        {
            InitializeComponent();

            // A altura máxima é a que cabe na área de trabalho do monitor.
            MaxHeight = SystemParameters.WorkArea.Height;

            _vm = new CadastroClienteViewModel(dbHelper, cliente, pendenteEnvio);
            _vm.Mensagem += OnMensagem;
            _vm.FocusRequested += OnFocusRequested;
            DataContext = _vm;

            // Neighbourhoods load after the window is shown, so the name field has focus and can
            // take typing while the list is still loading.
            Loaded += async (_, _) =>
            {
                TxtRazaoSocial.Focus();
                // Puts the caret at the end of an existing name so typing appends to it instead of
                // inserting at the start.
                TxtRazaoSocial.CaretIndex = TxtRazaoSocial.Text.Length;

                try
                {
                    await _vm.CarregarBairrosAsync();
                }
                catch (Exception ex)
                {
                    DialogHelper.Aviso(this, "Bairros", "Não foi possível carregar os bairros: " + ex.Message);
                }
            };
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        /// <summary>Mensagem de confirmação a exibir na tela que abriu (ex.: "Cliente salvo.").</summary>
        public string? Resultado => _vm.ResultadoMensagem;

        private void OnMensagem(string titulo, string mensagem, bool erro)
        {
            if (erro)
            {
                DialogHelper.Aviso(this, titulo, mensagem);
            }
            else
            {
                DialogHelper.Informacao(this, titulo, mensagem);
            }
        }

        private void OnFocusRequested(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(CadastroClienteViewModel.RazaoSocial): TxtRazaoSocial.Focus(); break;
                case nameof(CadastroClienteViewModel.Telefone): TxtTelefone.Focus(); break;
                case nameof(CadastroClienteViewModel.Rua): TxtRua.Focus(); break;
                case nameof(CadastroClienteViewModel.Numero): TxtNumero.Focus(); break;
                case nameof(CadastroClienteViewModel.Cep): TxtCep.Focus(); break;
                case nameof(CadastroClienteViewModel.BairroSelecionado): CmbBairro.Focus(); break;
                case nameof(CadastroClienteViewModel.CidadeSelecionada): TxtCidade.Focus(); break;
            }
        }

        private void Salvar()
        {
            // A false result means validation or persistence failed and the view model has already
            // reported it through Mensagem or FocusRequested; the dialog stays open for
            // correction.
            if (!_vm.Salvar())
            {
                return;
            }
            // Setting DialogResult closes the dialog; true makes the caller reload the list and
            // show Resultado.
            DialogResult = true;
        }

        private void Salvar_Click(object sender, RoutedEventArgs e) => Salvar();
        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Excluir_Click(object sender, RoutedEventArgs e)
        {
            var nome = _vm.RazaoSocial?.Trim();
            if (!DialogHelper.Confirmar(this, "Excluir cliente",
                    $"Deseja realmente excluir o cliente \"{nome}\"?",
                    "Excluir", "Cancelar", destrutivo: true))
            {
                return;
            }

            // DialogResult is true after a delete as well, so the list window reloads; the deleted
            // id is then not found and no row is selected.
            if (_vm.Excluir())
            {
                DialogResult = true;
            }
        }

        /// <summary>
        /// Enter ou seta para baixo no campo de cidade leva o foco à lista de sugestões e a abre,
        /// quando há sugestões.
        /// </summary>
        private void TxtCidade_KeyDown(object sender, KeyEventArgs e)
        {
            // With no suggestions the key is left unhandled, so Enter and Down keep their normal
            // behaviour in the text box.
            if ((e.Key is Key.Down or Key.Enter) && _vm.CidadesSugeridas.Count > 0)
            {
                CmbCidade.Focus();
                CmbCidade.IsDropDownOpen = true;
                e.Handled = true;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This is handled in Preview so Ctrl+S saves whichever field has focus; the binding
            // uses PropertyChanged, so the last keystroke is already in the view model.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Salvar();
                e.Handled = true;
                return;
            }

            // Esc com a lista de bairros/cidades aberta apenas fecha a lista (comportamento nativo do ComboBox).
            // Sem lista aberta, Esc fecha a tela sem salvar.
            if (e.Key == Key.Escape && !CmbBairro.IsDropDownOpen && !CmbCidade.IsDropDownOpen)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
