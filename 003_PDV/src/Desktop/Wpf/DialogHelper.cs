using System.Windows;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Caixas de mensagem e de confirmação no visual do sistema (no lugar do MessageBox).
/// </summary>
public static class DialogHelper
{
    public static void Informacao(Window? owner, string titulo, string mensagem)
        => Exibir(owner, new MensagemDialog(titulo, mensagem));

    public static void Aviso(Window? owner, string titulo, string mensagem)
        => Exibir(owner, new MensagemDialog(titulo, mensagem, aviso: true));

    public static void Erro(Window? owner, string titulo, string mensagem)
        => Exibir(owner, new MensagemDialog(titulo, mensagem, temErro: true));

    /// <summary>
    /// Pergunta sim/não. <paramref name="destrutivo"/> pinta o botão de vermelho e deixa o foco
    /// em Cancelar.
    /// </summary>
    /// <returns>true quando o operador confirmou.</returns>
    public static bool Confirmar(Window? owner, string titulo, string mensagem,
        string confirmarLabel = "Sim", string cancelarLabel = "Não", bool destrutivo = false)
        => Exibir(owner, new ConfirmacaoDialog(titulo, mensagem, confirmarLabel, destrutivo, cancelarLabel));

    /// <summary>
    /// Para telas sem janela WPF de dono (Windows Forms): mesmos flags do
    /// <see cref="MensagemDialog"/>.
    /// </summary>
    public static void ExibirMensagem(string titulo, string mensagem, bool aviso, bool temErro)
        => Exibir(null, new MensagemDialog(titulo, mensagem, aviso, temErro));

    private static bool Exibir(Window? owner, Window dialogo)
    {
        // Sem dono visível (ou chamado de um form WinForms) o diálogo centraliza na tela.
        var dono = owner ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialogo);
        if (dono is { IsVisible: true })
            dialogo.Owner = dono;
        else
            dialogo.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return dialogo.ShowDialog() == true;
    }
}
