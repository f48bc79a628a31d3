using System.Windows.Input;

namespace TelvoRix.App.Infrastructure;

/// <summary>
/// A command that always can run and calls the given action.
/// </summary>
public sealed class RelayCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
