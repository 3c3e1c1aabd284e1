/*
 * Code-behind for the assistant panel that binds to whatever PlenaViewModel becomes its
 * DataContext and forwards clicks and keys to it. It listens for added messages and property
 * changes so the message list stays scrolled to the end and the input gets focus when the panel
 * opens. Scrolling and focusing are queued on the dispatcher so they run after the bound changes
 * have updated the layout.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PDV.Desktop.Wpf;

/// <summary>
/// A Plena — assistente do PDV.
/// </summary>
public partial class PlenaAssistente : UserControl
{
    private PlenaViewModel? _vm;

    public PlenaAssistente()
    {
        InitializeComponent();

        DataContextChanged += (_, e) => Vincular(e.NewValue as PlenaViewModel);
    }

    /// <summary>
    /// The previous view model is unhooked before the new one is hooked, so a replaced DataContext
    /// stops driving this control and handlers are never attached twice. A null context, or one
    /// that is not a PlenaViewModel, leaves the control unbound.
    /// </summary>
    private void Vincular(PlenaViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.MensagemAdicionada -= RolarParaFim;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        _vm = vm;

        if (_vm != null)
        {
            _vm.MensagemAdicionada += RolarParaFim;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlenaViewModel.Aberta))
        {
            if (_vm?.Aberta == true)
            {
                RolarParaFim();
                Dispatcher.BeginInvoke(new Action(() => TxtEntrada.Focus()),
                    DispatcherPriority.Input);
            }
        }
        else if (e.PropertyName == nameof(PlenaViewModel.Digitando))
        {
            RolarParaFim();
        }
    }

    private void RolarParaFim()
    {
        // Background priority delays the scroll until the new message has been laid out, so
        // ScrollToEnd reaches the real end.
        Dispatcher.BeginInvoke(new Action(() => RolagemMensagens.ScrollToEnd()),
            DispatcherPriority.Background);
    }

    private void Fab_Click(object sender, RoutedEventArgs e)
    {
        _vm?.Alternar();
    }

    private void Fechar_Click(object sender, RoutedEventArgs e)
    {
        _vm?.Fechar();
    }

    private async void Enviar_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        await _vm.EnviarAsync(null);

        TxtEntrada.Focus();
    }

    private async void TxtEntrada_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            // The key is marked handled so the text box does not process it further.
            e.Handled = true;
            await _vm.EnviarAsync(null);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.Fechar();
        }
    }

    private async void Acao_Click(object sender, RoutedEventArgs e)
    {
        // Action buttons are generated from data, so the clicked action is taken from the button's
        // DataContext, and clicks from any other element are ignored.
        if (_vm == null || !(sender is FrameworkElement el && el.DataContext is PlenaAcao acao))
        {
            return;
        }

        await _vm.ExecutarAcaoAsync(acao);
    }

    private void Estrela_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (sender is FrameworkElement el && el.DataContext is PlenaEstrela estrela)
        {
            _vm.Avaliar(estrela);
        }
    }
}
