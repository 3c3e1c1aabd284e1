using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Ctrl+N: abre uma comanda nova pelo número do cartão ou, se o cartão já tem comanda aberta,
/// continua nela.
/// </summary>
public partial class NovaComandaDialog : Window
{
    private readonly Func<int, Comanda?> _buscarPorNumero;

    public string NumeroComanda { get; private set; } = string.Empty;
    public string ClienteNome { get; private set; } = string.Empty;
    public string ClienteFone { get; private set; } = string.Empty;
    /// <summary>Comanda já aberta com o cartão informado; null quando é para abrir uma nova.</summary>
    public Comanda? ComandaExistente { get; private set; }

    public NovaComandaDialog(Func<int, Comanda?> buscarPorNumero, string? numeroInicial)
    {
        InitializeComponent();
        _buscarPorNumero = buscarPorNumero;
        TxtNumero.Text = numeroInicial ?? string.Empty;
        Atualizar();
        // Cartão já lido (busca da tela de mesas): o foco vai para o nome do cliente.
        Loaded += (_, _) => (TxtNumero.Text.Length > 0 && PainelCliente.IsEnabled ? TxtNome : TxtNumero).Focus();
    }

    private int? NumeroCartao()
        => NumeracaoComanda.Numero(TxtNumero.Text) is int n && NumeracaoComanda.CartaoValido(n) ? n : null;

    private void Atualizar()
    {
        var numero = NumeroCartao();
        var existente = numero is int n ? _buscarPorNumero(n) : null;

        PainelCliente.IsEnabled = existente == null;
        BtnConfirmar.IsEnabled = numero != null;
        BtnConfirmar.Content = existente != null ? "Continuar comanda" : "Abrir comanda";

        if (numero == null)
            LblSituacao.Text = TxtNumero.Text.Length == 0
                ? $"Leia ou digite o número do cartão (1 a {NumeracaoComanda.MaiorNumeroCartao})."
                : $"Cartão inválido: use um número de 1 a {NumeracaoComanda.MaiorNumeroCartao}.";
        else if (existente != null)
            LblSituacao.Text = $"{NumeracaoComanda.Titulo(existente)} já está aberta" +
                               (string.IsNullOrWhiteSpace(existente.MesaNome) ? "" : $" na {existente.MesaNome}") +
                               (string.IsNullOrWhiteSpace(existente.ClienteNome) ? "" : $" · {existente.ClienteNome.Trim()}") +
                               ". Confirme para continuar nela.";
        else
            LblSituacao.Text = "Cartão livre: a comanda será aberta.";
    }

    private void Numero_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private void Numero_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Atualizar();

    private void Confirmar()
    {
        if (NumeroCartao() is not int numero) return;

        ComandaExistente = _buscarPorNumero(numero);
        NumeroComanda = numero.ToString();
        ClienteNome = TxtNome.Text.Trim();
        ClienteFone = TxtFone.Text.Trim();
        DialogResult = true;
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // O leitor do cartão termina com Enter: no campo do número, Enter leva ao nome quando
            // o cartão está livre; nos demais campos, confirma.
            if (TxtNumero.IsKeyboardFocused && PainelCliente.IsEnabled && NumeroCartao() != null)
                TxtNome.Focus();
            else
                Confirmar();
            e.Handled = true;
        }
    }
}
