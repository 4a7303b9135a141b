using System;
using System.Windows.Input;

/// <summary>
/// Command that calls the view model's delegate
/// </summary>
internal class RelayCommand : ICommand
{
    private readonly Action<object> _execute;

    private readonly Predicate<object> _canExecute;

    /// <summary>
    /// Command without parameter, always enabled
    /// </summary>
    /// <param name="execute">Action</param>
    public RelayCommand(Action execute) : this(o => execute(), null)
    {
    }

    /// <summary>
    /// Command with parameter
    /// </summary>
    /// <param name="execute">Action</param>
    /// <param name="canExecute">Enabled when null or true</param>
    public RelayCommand(Action<object> execute, Predicate<object> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    /// <inheritdoc />
    public bool CanExecute(object parameter)
    {
        return _canExecute == null || _canExecute(parameter);
    }

    /// <inheritdoc />
    public void Execute(object parameter)
    {
        _execute(parameter);
    }
}
