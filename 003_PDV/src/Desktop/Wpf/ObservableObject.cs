/*
 * Base for bindable objects that raises PropertyChanged. SetProperty raises it only when the value
 * actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PDV.Desktop.Wpf;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equals(object, object) treats two nulls as equal and uses the value's own equality.
        // Assigning the same value raises no event and returns false.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
