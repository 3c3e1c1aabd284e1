/*
 * Fills the login window from branding and theme settings, then uses a LoginViewModel as
 * DataContext and reacts to its events. On success the window closes with true. On failure it
 * shows the message and clears the password. When the attempts run out it shows an error and
 * closes with false. Focus moves through Focar, both when the view model asks and on load.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Oem;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Tela de login sobre o <see cref="LoginViewModel"/>. <c>ShowDialog() == true</c> quando o
/// operador entrou.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(DatabaseHelper db, IAuthService auth, IConfiguration config)
    {
        InitializeComponent();

        Title = OemBranding.TituloLogin;
        LblTitulo.Text = OemBranding.NomeMarca;
        LblSlogan.Text = OemBranding.SloganLogin;
        LblVersao.Text = "v" + VersaoApp.Obter();
        // Cores do login configuradas em Tema:CorFundoLogin / Tema:CorFundoPainelLogin.
        Background = Pincel(TemaCores.GetCorFundoLogin(config));
        PainelLogin.Background = Pincel(TemaCores.GetCorFundoPainelLogin(config));

        // The handlers are attached before DataContext is set below.
        _vm = new LoginViewModel(auth, db, config);
        _vm.LoginSucceeded += () => DialogResult = true;
        _vm.LoginFailed += mensagem =>
        {
            LblErro.Text = mensagem;
            LblErro.Visibility = Visibility.Visible;
            // Clears the password and focuses it again so the next attempt starts from an empty
            // box.
            TxtSenha.Clear();
            TxtSenha.Focus();
        };
        _vm.MaxTentativasExcedida += () =>
        {
            DialogHelper.Erro(this, "Login", "Número máximo de tentativas excedido. O sistema será fechado.");
            DialogResult = false;
        };
        _vm.FocusRequested += Focar;
        DataContext = _vm;

        Loaded += (_, _) =>
        {
            // On load, focus goes to the first empty field in this order: Url if shown, Token if
            // shown, Usuario, and otherwise Senha.
            if (_vm.MostrarUrl && string.IsNullOrWhiteSpace(_vm.Url)) Focar(nameof(LoginViewModel.Url));
            else if (_vm.MostrarToken && string.IsNullOrWhiteSpace(_vm.Token)) Focar(nameof(LoginViewModel.Token));
            else if (string.IsNullOrWhiteSpace(_vm.Usuario)) Focar(nameof(LoginViewModel.Usuario));
            else Focar(nameof(LoginViewModel.Senha));
        };
    }

    private void Focar(string campo)
    {
        switch (campo)
        {
            case nameof(LoginViewModel.Url): TxtUrl.Focus(); break;
            case nameof(LoginViewModel.Token): TxtToken.Focus(); break;
            case nameof(LoginViewModel.Senha): TxtSenha.Focus(); break;
            // Any other name, Usuario included, puts focus in the user box.
            default: TxtUsuario.Focus(); break;
        }
    }

    /// <summary>
    /// Copies only R, G and B, so the brush is always opaque whatever the alpha of the configured
    /// color.
    /// </summary>
    private static SolidColorBrush Pincel(System.Drawing.Color cor)
        => new(Color.FromRgb(cor.R, cor.G, cor.B));
}
