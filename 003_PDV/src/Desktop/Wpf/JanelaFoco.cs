using System.Windows;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Devolve o foco a uma janela depois que outra (a impressão, um visualizador de PDF) passou
/// para a frente dela.
/// </summary>
public static class JanelaFoco
{
   public static void TrazerParaFrente(Window janela)
   {
      if (janela.WindowState == WindowState.Minimized) { janela.WindowState = WindowState.Normal; }
      janela.Activate();
      // Alternar Topmost coloca a janela acima das outras sem deixá-la fixa por cima.
      janela.Topmost = true;
      janela.Topmost = false;
      janela.Focus();
   }
}
