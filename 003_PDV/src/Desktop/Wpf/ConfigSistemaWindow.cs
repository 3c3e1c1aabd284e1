/*
 * Backs a settings window in which a view model does the loading, saving and service calls, while
 * this code-behind passes clicks, file and color pickers and keyboard shortcuts to it. Small item
 * classes feed the bound lists: color entries that raise change notices for their derived swatch
 * and status text, navigation entries, and selectable payment-form entries. The view model's
 * Mensagem event is shown as an error or information dialog, and loading starts on the window's
 * Loaded event. Before saving, and before the OAuth code request or the token actions, pending
 * text and combo bindings are pushed to the view model so values still being edited are not lost.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic;
using PDV.Core.Application.Services.Interfaces;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Bindable color entry. An empty or whitespace Valor means no custom color, so the system default
/// applies.
/// </summary>
public class TemaCorItem : ObservableObject
{
    private string _valor;
    /// <summary>
    /// Swatch shown when no color is set. When it is given, it takes precedence over the fallback
    /// chosen by TemDefault.
    /// </summary>
    private readonly string? _swatchPadrao;

    public TemaCorItem(string key, string label, string valor, bool temDefault, string? swatchPadrao = null)
    {
        Key = key;
        Label = label;
        _valor = valor;
        TemDefault = temDefault;
        _swatchPadrao = swatchPadrao;
    }

    public string Key { get; }
    public string Label { get; }
    public bool TemDefault { get; }

    public string Valor
    {
        get => _valor;
        set
        {
            // Swatch, Personalizada and Situacao are all computed from Valor, so their change
            // notices are raised here by hand. They are raised whatever SetProperty does with an
            // unchanged value.
            SetProperty(ref _valor, value);
            OnPropertyChanged(nameof(Swatch));
            OnPropertyChanged(nameof(Personalizada));
            OnPropertyChanged(nameof(Situacao));
        }
    }

    public bool Personalizada => !string.IsNullOrWhiteSpace(Valor);
    /// <summary>
    /// Example: Valor "#1a2b3c" gives "Personalizada · #1A2B3C", while an empty or whitespace Valor
    /// gives the fixed default text.
    /// </summary>
    public string Situacao => Personalizada ? "Personalizada · " + Valor.ToUpperInvariant() : "Padrão do sistema";
    /// <summary>
    /// Fallback order: a non-blank Valor, then the swatchPadrao passed in, then one fixed color
    /// when TemDefault is true and another when it is false.
    /// </summary>
    public string Swatch => string.IsNullOrWhiteSpace(Valor) ? (_swatchPadrao ?? (TemDefault ? "#E0E0E0" : "#FFFFFF")) : Valor;

    /// <summary>
    /// Keys are the ConfigSistema property names taken through nameof, so they follow renames of
    /// those properties.
    /// </summary>
    public static readonly (string key, string label, bool temDefault)[] Opcoes =
    {
        (nameof(ConfigSistema.CorFundoLogin), "Fundo da tela de login", false),
        (nameof(ConfigSistema.CorFundoPainelLogin), "Fundo do painel do login", false),
        (nameof(ConfigSistema.CorFundoPdv), "Fundo do PDV", false),
        (nameof(ConfigSistema.CorBarraTopoPdv), "Barra superior do PDV", false),
        (nameof(ConfigSistema.CorFundoPainelCupomPdv), "Fundo do painel do cupom", false),
        (nameof(ConfigSistema.CorFundoTotalVendaPdv), "Fundo do total da venda", false),
        (nameof(ConfigSistema.CorFundoBarraBotoesPdv), "Barra de botões (F2, F3...)", false),
        (nameof(ConfigSistema.CorFonteValorTotalVendaPdv), "Cor da fonte do valor total", true),
        (nameof(ConfigSistema.CorFonteLabelTotalVendaPdv), "Cor da fonte do rótulo \"Total da Venda\"", true),
    };

    /// <summary>
    /// Unlike Opcoes, each entry here carries an explicit swatch color instead of a flag.
    /// </summary>
    public static readonly (string key, string label, string swatchPadrao)[] OpcoesPdv =
    {
        (nameof(ConfigSistema.PdvCorBotaoPrincipal), "Botão principal (Concluir Venda)", "#8B0068"),
        (nameof(ConfigSistema.PdvCorBotoes), "Botões de atalho (F1, F2...)", "#FFFFFF"),
        (nameof(ConfigSistema.PdvCorSubtotal), "Barra do subtotal", "#8B0068"),
    };
}

/// <summary>
/// Fixed text for one navigation entry. It raises no change notices, so its values stay as built.
/// </summary>
public class ConfigAbaNavItem
{
    public ConfigAbaNavItem(string icone, string titulo, string subtitulo)
    {
        Icone = icone;
        Titulo = titulo;
        Subtitulo = subtitulo;
    }

    public string Icone { get; }
    public string Titulo { get; }
    public string Subtitulo { get; }
}

/// <summary>
/// Selectable name whose Selecionada flag notifies bindings when it is toggled. Nome never changes.
/// </summary>
public class FormaTefItem : ObservableObject
{
    private bool _selecionada;

    public FormaTefItem(string nome, bool selecionada)
    {
        Nome = nome;
        _selecionada = selecionada;
    }

    public string Nome { get; }
    public bool Selecionada
    {
        get => _selecionada;
        set => SetProperty(ref _selecionada, value);
    }
}

public partial class ConfigSistemaWindow : Window
{
    /// <summary>
    /// The one view model owned by this window. It is also the DataContext, and the handlers below
    /// call into it.
    /// </summary>
    private readonly ConfigSistemaViewModel _vm;

    public ConfigSistemaWindow(ICupomNaoFiscalService? cupomNaoFiscalService = null)
    {
        InitializeComponent();
        AppNavigationHelper.GarantirAplicacaoWpf();

        _vm = new ConfigSistemaViewModel(cupomNaoFiscalService);
        // Subscribed before loading starts, so messages raised during CarregarAsync already reach
        // a dialog.
        _vm.Mensagem += OnMensagem;
        DataContext = _vm;
        // Loading runs only once the window has loaded, so message dialogs raised by it have this
        // window as their owner.
        Loaded += async (_, _) => await _vm.CarregarAsync();
    }

    private void OnMensagem(string titulo, string mensagem, bool erro)
    {
        if (erro)
        {
            DialogHelper.Erro(this, titulo, mensagem);
            return;
        }

        DialogHelper.Informacao(this, titulo, mensagem);
    }

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // Order matters: bindings are flushed and the token edit is finished before Salvar reads
        // the view model. The window closes with a true result only when Salvar reports success;
        // otherwise it stays open.
        CommitPendingBindings();
        _vm.ApiToken_FinalizarEdicao();
        if (_vm.Salvar())
            DialogResult = true;
    }

    /// <summary>
    /// Focus on the token box puts the view model into edit mode. Losing focus or saving ends it.
    /// </summary>
    private void ApiToken_GotFocus(object sender, RoutedEventArgs e) => _vm.ApiToken_PrepararEdicao();
    private void ApiToken_LostFocus(object sender, RoutedEventArgs e) => _vm.ApiToken_FinalizarEdicao();

    /// <summary>Aplica o texto digitado nos controles ainda em foco antes de salvar,
    /// sem depender da ordem em que o WPF dispara LostFocus/Click.</summary>
    private void CommitPendingBindings()
    {
        // Walks the whole visual tree. Only bound TextBox.Text values are pushed; a box without a
        // binding gives a null expression and is skipped.
        foreach (var textBox in FindVisualChildren<TextBox>(this))
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        foreach (var combo in FindVisualChildren<ComboBox>(this))
        {
            // Both SelectedIndex and SelectedValue are pushed, since a combo may be bound through
            // either one. A property with no binding is skipped.
            combo.GetBindingExpression(Selector.SelectedIndexProperty)?.UpdateSource();
            combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
        }
    }

    /// <summary>
    /// Depth-first, parent-before-children recursive search that yields every descendant of type T,
    /// including matches nested inside other matches. It is lazy, so the tree is walked only as the
    /// caller enumerates.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        // A null parent yields nothing instead of throwing.
        if (parent is null)
            yield break;

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                yield return typed;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void AtualizarImpressoras_Click(object sender, RoutedEventArgs e) => _vm.AtualizarImpressoras();

    private async void IfoodObterEAbrirPortal_Click(object sender, RoutedEventArgs e)
    {
        // Bindings are flushed first so the request uses values still in focus. The portal opens
        // only when the view model filled IfoodVerificationUrlComplete.
        CommitPendingBindings();
        await _vm.SolicitarCodigoOAuthAsync();

        if (string.IsNullOrWhiteSpace(_vm.IfoodVerificationUrlComplete))
            return;

        try
        {
            // UseShellExecute hands the URL to the system's default handler, which is needed for
            // Process.Start to open a web address on modern .NET.
            Process.Start(new ProcessStartInfo(_vm.IfoodVerificationUrlComplete) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // On failure the URL is put into the error message so the user can open it by hand.
            OnMensagem("iFood",
                "Código gerado, mas não foi possível abrir o portal automaticamente:\n" +
                _vm.IfoodVerificationUrlComplete +
                "\n\nDetalhe: " + ex.Message,
                true);
        }
    }

    private async void IfoodGerarToken_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingBindings();
        await _vm.TestarConexaoIfoodAsync();
    }

    private async void IfoodRenovarToken_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingBindings();
        // Renewal needs a refresh token, so a blank one is reported and no request is made.
        // Otherwise the same TestarConexaoIfoodAsync call as the generate button runs.
        if (string.IsNullOrWhiteSpace(_vm.IfoodRefreshToken))
        {
            OnMensagem("iFood",
                "Preencha o refreshToken antes de renovar o accessToken. " +
                "Se estiver usando o fluxo authorization_code, gere o refreshToken primeiro no token request.",
                true);
            return;
        }

        await _vm.TestarConexaoIfoodAsync();
    }

    private void SelecionarLogoDanfe_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms dialog is disposed by using. Only an OK result changes NfceLogoDanfe;
        // cancelling leaves it as it was.
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos os arquivos (*.*)|*.*",
            Title = "Selecionar logotipo do DANFE NFC-e"
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _vm.NfceLogoDanfe = dialog.FileName;
    }

    private void AbrirConfigUnidanfe_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from opening the external configuration screen becomes a warning
            // dialog instead of escaping the click handler.
            Evvinor.Unidanfe.UnidanfeServices.ShowConfigurationScreen(
                PDV.Core.Infrastructure.External.Fiscal.UnidanfeNfceParametros.ObterPastaConfiguracao());
        }
        catch (Exception ex)
        {
            DialogHelper.Aviso(this, "UniDANFE", "Não foi possível abrir a configuração do UniDANFE:\n" + ex.Message);
        }
    }

    private void AtualizarPortas_Click(object sender, RoutedEventArgs e)
    {
        _vm.AtualizarPortas();
    }

    private void SelecionarCertificado_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Certificados (*.pfx)|*.pfx|Todos os arquivos (*.*)|*.*",
            Title = "Selecionar certificado digital"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _vm.CertPath = dialog.FileName;
        }
    }

    private void EscolherCor_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext identifies the TemaCorItem row. Any other sender is
        // ignored.
        if (sender is not FrameworkElement { DataContext: TemaCorItem item })
            return;

        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        // The picker starts from the current value, with black passed as ParseCor's fallback. Only
        // OK writes the chosen color back, as a hex string.
        var atual = TemaCores.ParseCor(item.Valor, System.Drawing.Color.Black);
        dialog.Color = atual;
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            item.Valor = TemaCores.ColorToHex(dialog.Color);
    }

    private void CorAutomatico_Click(object sender, RoutedEventArgs e)
    {
        // An empty Valor clears the custom color, so Swatch falls back to a default and Situacao
        // shows the system-default text.
        if (sender is FrameworkElement { DataContext: TemaCorItem item })
            item.Valor = string.Empty;
    }

    private void EscolherLogoPdv_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Selecionar logo da tela de venda"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Unlike the DANFE logo, this path goes through DefinirLogoPdv instead of being
            // assigned directly.
            _vm.DefinirLogoPdv(dialog.FileName);
        }
    }

    private void LogoPdvPadrao_Click(object sender, RoutedEventArgs e)
    {
        // An empty string is the reset value for the sales-screen logo.
        _vm.LogoPdv = string.Empty;
    }

    private void SetarTemaPadrao_Click(object sender, RoutedEventArgs e)
    {
        // When nothing in the theme is custom there is nothing to reset, so the user is told and
        // no confirmation is asked.
        if (!_vm.TemaPersonalizado)
        {
            DialogHelper.Informacao(this, "Tema", "O tema já está no padrão do sistema.");
            return;
        }

        if (!DialogHelper.Confirmar(this,
                "Setar padrão",
                "Todas as cores e a logo voltam ao visual padrão do sistema.\n\nA mudança vale depois de salvar.",
                "Setar padrão",
                "Voltar",
                false))
            return;

        // Only view model state changes here. As the confirmation text says, the reset takes
        // effect once the settings are saved.
        _vm.SetarTemaPadrao();
    }

    private void AlterarSenha_Click(object sender, RoutedEventArgs e)
    {
        // The current technical password must pass Verificar before any prompt appears.
        if (!SenhaTecnica.Verificar(null))
        {
            DialogHelper.Aviso(this, "Acesso negado", "Senha técnica atual incorreta.");
            return;
        }

        var nova = Interaction.InputBox("Digite a nova senha técnica:", "Alterar Senha Técnica", "");
        // InputBox returns an empty string on cancel, so both a cancel and a blank entry end the
        // operation.
        if (string.IsNullOrWhiteSpace(nova))
        {
            DialogHelper.Informacao(this, "Senha técnica", "Operação cancelada.");
            return;
        }

        var conf = Interaction.InputBox("Confirme a nova senha técnica:", "Confirmar Senha", "");
        // The second entry must match exactly, case included. Any difference aborts with an error
        // and nothing is changed.
        if (nova != conf)
        {
            DialogHelper.Erro(this, "Senha técnica", "As senhas não coincidem.");
            return;
        }

        _vm.AlterarSenhaTecnica(nova);
    }

    private void EditarCupom_Click(object sender, RoutedEventArgs e) => _vm.EditarModeloCupom();

    private async void SincronizarEmpresa_Click(object sender, RoutedEventArgs e)
    {
        await _vm.SincronizarEmpresaDaRetaguardaAsync();
    }

    private async void SincronizarDoZero_Click(object sender, RoutedEventArgs e)
    {
        // Destructive action: nothing runs unless the confirmation returns true. The message text
        // is built by the view model.
        if (!DialogHelper.Confirmar(this, "Limpar base e sincronizar do zero", _vm.ObterTextoConfirmacaoSyncDoZero(), "Limpar e sincronizar", "Cancelar", true))
            return;

        await _vm.SincronizarDoZeroAsync();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Preview handling sees keys before the focused control does. Escape closes with a false
        // result, and Ctrl+S runs the same path as the save button, including the binding flush.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+S does not save.
            Salvar_Click(sender, e);
            e.Handled = true;
        }
    }
}
