using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Implementa INotifyDataErrorInfo para substituir validação via exceção em setter.
/// Subclasses sobrescrevem Validate() e usam SetError(propertyName, mensagem).
/// Erros ficam acumulados e são expostos pelo HasErrors + GetErrors(propertyName).
///
/// Erros NÃO limpam automático quando o usuário arruma o campo — só quando
/// SetError recebe uma mensagem vazia para a chave.
/// </summary>
public abstract class ValidatableObject : ObservableObject, INotifyDataErrorInfo
{
    private readonly Dictionary<string, List<string>> _errors = new();

    public event System.EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// True while any key holds a message; keys are only removed by SetError with a blank message.
    /// </summary>
    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Roda as regras. Subclasses devem chamar SetError(prop, msg) se valor inválido,
    /// ou SetError(prop, string.Empty) para remover o erro da chave.
    /// </summary>
    public abstract void Validate();

    public IEnumerable GetErrors(string? propertyName)
    {
        // A null or blank property name returns every message, which WPF uses for object-level
        // errors.
        if (string.IsNullOrWhiteSpace(propertyName))
            return _errors.Values.SelectMany(e => e).ToList();

        return _errors.TryGetValue(propertyName, out var list) ? list : Enumerable.Empty<string>();
    }

    protected void SetError(string propertyName, string error)
    {
        // A blank message clears the key, and ErrorsChanged is raised only if a key was actually
        // removed, so repeated clears stay silent.
        if (string.IsNullOrWhiteSpace(error))
        {
            if (_errors.Remove(propertyName))
                OnErrorsChanged(propertyName);
            return;
        }

        if (!_errors.TryGetValue(propertyName, out var list) || list == null)
        {
            list = new List<string>();
            _errors[propertyName] = list;
        }
        // Each key holds at most one message; a new error replaces the previous one instead of
        // piling up.
        list.Clear();
        list.Add(error);
        OnErrorsChanged(propertyName);
    }

    /// <summary>Atalho para a primeira mensagem da chave (ou null).</summary>
    protected string? GetFirstError(string propertyName)
        => _errors.TryGetValue(propertyName, out var list) ? list.FirstOrDefault() : null;

    private void OnErrorsChanged(string propertyName)
        => ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
}
