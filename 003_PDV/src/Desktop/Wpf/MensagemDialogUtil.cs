namespace PDV.Desktop.Wpf;

/// <summary>
/// Texto das mensagens exibidas nos diálogos WPF.
/// </summary>
public static class MensagemDialogUtil
{
    /// <summary>
    /// Deixa a mensagem pronta para um TextBlock: nulo vira vazio, quebras de linha do Windows
    /// viram uma só e os espaços das pontas saem.
    /// </summary>
    public static string Preparar(string? mensagem)
        => (mensagem ?? string.Empty).Replace("\r\n", "\n").Trim();
}
