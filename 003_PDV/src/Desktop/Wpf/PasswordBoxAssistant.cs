using System.Windows;
using System.Windows.Controls;

namespace PDV.Desktop.Wpf;

public static class PasswordBoxAssistant
{
    /// <summary>
    /// Two-way by default so a plain Binding on the PasswordBox sends typed text back to the view
    /// model.
    /// </summary>
    public static readonly DependencyProperty BoundPassword =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxAssistant),
            new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged, CoerceBoundPassword));

    // Runs whenever the bound value is evaluated, even when it equals the default, so the handler is
    // attached as soon as a binding is applied.
    private static object CoerceBoundPassword(DependencyObject d, object baseValue)
    {
        if (d is PasswordBox box)
        {
            box.PasswordChanged -= HandlePasswordChanged;
            box.PasswordChanged += HandlePasswordChanged;
        }
        return baseValue;
    }

    // Flag privada. Evita disparar atualização do VM enquanto o próprio PasswordBox está mudando (loop).
    private static readonly DependencyProperty UpdatingPassword =
        DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false));

    public static string GetBoundPassword(DependencyObject d) => (string)d.GetValue(BoundPassword);
    public static void SetBoundPassword(DependencyObject d, string value) => d.SetValue(BoundPassword, value);

    private static bool GetUpdatingPassword(DependencyObject d) => (bool)d.GetValue(UpdatingPassword);
    private static void SetUpdatingPassword(DependencyObject d, bool value) => d.SetValue(UpdatingPassword, value);

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Unsubscribe then resubscribe so the handler is attached exactly once, however many times
        // the value changes.
        box.PasswordChanged -= HandlePasswordChanged;

        // Só aplica VM→UI quando a mudança veio de fora (digitação do usuário NÃO passa por aqui).
        if (!GetUpdatingPassword(box))
            box.Password = e.NewValue as string ?? string.Empty;

        box.PasswordChanged += HandlePasswordChanged;
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordChanged não dá o texto digitado, então extraímos a senha pelo próprio PasswordBox.
        if (sender is not PasswordBox box) return;
        // The flag is raised around the write so that OnBoundPasswordChanged skips writing back to
        // Password, which would reset the caret and loop.
        SetUpdatingPassword(box, true);
        SetBoundPassword(box, box.Password);
        SetUpdatingPassword(box, false);
    }
}
