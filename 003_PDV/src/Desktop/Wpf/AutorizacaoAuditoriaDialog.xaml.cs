using System.Windows;
using System.Windows.Input;
using PDV.Core.Application.Services;

namespace PDV.Desktop.Wpf;

/// <summary>O que a autorização devolve para o registro de auditoria.</summary>
public sealed class AutorizacaoAuditoria
{
    public string Motivo { get; init; } = string.Empty;

    /// <summary><see cref="AuditoriaService.AutorizacaoSenha"/> ou <see cref="AuditoriaService.AutorizacaoSemSenha"/>.</summary>
    public string Autorizacao { get; init; } = AuditoriaService.AutorizacaoSemSenha;
}

/// <summary>Motivo que já vem escrito em cada operação auditada (o operador pode trocar).</summary>
public static class MotivosAuditoria
{
    public const string CancelarItem = "Item lançado por engano";
    public const string CancelarVenda = "Cliente desistiu da compra";
    public const string CancelarItemMesa = "Item lançado por engano";
    public const string CancelarComanda = "Comanda aberta por engano";
}

/// <summary>
/// Pede a senha de manipulação (quando configurada) e o motivo de uma operação auditada.
/// </summary>
public partial class AutorizacaoAuditoriaDialog : Window
{
    private const int MAX_TENTATIVAS = 3;

    private readonly string _senhaConfigurada;
    private int _tentativas;

    public AutorizacaoAuditoria? Resultado { get; private set; }

    public AutorizacaoAuditoriaDialog(string titulo, string descricao, string? senhaConfigurada,
        string motivoPadrao, string textoBotao)
    {
        InitializeComponent();
        _senhaConfigurada = senhaConfigurada?.Trim() ?? string.Empty;

        Title = titulo;
        LblTitulo.Text = titulo;
        LblDescricao.Text = descricao;
        TxtMotivo.Text = motivoPadrao;
        BtnConfirmar.Content = textoBotao;
        // Sem senha configurada a operação só precisa do motivo.
        PnlSenha.Visibility = _senhaConfigurada.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) =>
        {
            if (_senhaConfigurada.Length > 0)
                TxtSenha.Focus();
            else
            {
                TxtMotivo.Focus();
                TxtMotivo.SelectAll();
            }
        };
    }

    /// <returns>A autorização, ou null quando o operador desistiu (ou errou a senha 3 vezes).</returns>
    public static AutorizacaoAuditoria? Solicitar(Window owner, string titulo, string descricao,
        string? senhaConfigurada, string motivoPadrao, string textoBotao)
    {
        var dialogo = new AutorizacaoAuditoriaDialog(titulo, descricao, senhaConfigurada, motivoPadrao, textoBotao)
        {
            Owner = owner
        };
        return dialogo.ShowDialog() == true ? dialogo.Resultado : null;
    }

    private void Confirmar()
    {
        var motivo = TxtMotivo.Text.Trim();
        if (_senhaConfigurada.Length > 0 && TxtSenha.Password.Trim() != _senhaConfigurada)
        {
            _tentativas++;
            TxtSenha.Clear();
            if (_tentativas >= MAX_TENTATIVAS)
            {
                DialogHelper.Erro(this, "Autorização", "Número máximo de tentativas atingido.");
                DialogResult = false;
                return;
            }
            MostrarErro($"Senha incorreta. Tentativas restantes: {MAX_TENTATIVAS - _tentativas}");
            TxtSenha.Focus();
            return;
        }

        if (motivo.Length < 3)
        {
            MostrarErro("Informe o motivo.");
            TxtMotivo.Focus();
            return;
        }

        Resultado = new AutorizacaoAuditoria
        {
            Motivo = motivo,
            Autorizacao = _senhaConfigurada.Length > 0 ? AuditoriaService.AutorizacaoSenha : AuditoriaService.AutorizacaoSemSenha
        };
        DialogResult = true;
    }

    private void MostrarErro(string mensagem)
    {
        LblErro.Text = mensagem;
        LblErro.Visibility = Visibility.Visible;
    }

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
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
