using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelvoRix.App.Infrastructure;

/// <summary>
/// Base class for view models that raise property change notifications.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the change; returns false when it was already equal.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>An empty property name tells bindings that every property changed.</summary>
    protected void OnAllPropertiesChanged() => OnPropertyChanged(string.Empty);
}
