/*
 * Provides property-change notification for view models and a command that wraps delegates.
 * SetField writes a backing field and raises PropertyChanged only when the value actually changes.
 * RelayCommand takes its enabled state from an optional predicate and lets WPF's CommandManager
 * decide when to requery it.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace SkolskaNaplata.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    protected void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action execute = execute;
    private readonly Func<bool>? canExecute = canExecute;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// Execute checks the predicate again, so a control whose enabled state is out of date still
    /// cannot run the action.
    /// </summary>
    public void Execute(object? parameter) { if(CanExecute(parameter)) execute(); }
    public event EventHandler? CanExecuteChanged { add=>CommandManager.RequerySuggested+=value; remove=>CommandManager.RequerySuggested-=value; }
}
