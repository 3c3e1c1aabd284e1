using System.Windows.Input;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Tecla efetiva de um atalho: o F10 chega como tecla de sistema e é devolvido como F10.
/// </summary>
public static class TeclaAtalho
{
    public static Key De(KeyEventArgs e)
    {
        if (e.Key != Key.System)
            return e.Key;
        // Alt+F10 and other system keys give Key.None so they never trigger shortcuts.
        if (e.SystemKey != Key.F10 || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            return Key.None;
        return Key.F10;
    }
}
