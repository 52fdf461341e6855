/*
 * Base class of the view models: raises PropertyChanged for data binding. SetField stores a new
 * value and raises the change only when the value really differs, and tells the caller whether
 * it did.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DJMusicTagger.App.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns true and raises PropertyChanged only when the value changed.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
