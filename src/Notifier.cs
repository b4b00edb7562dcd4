/*
 * Lets view-model subclasses raise PropertyChanged through OnProp, so bound views learn which
 * property changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HeroesGearSetter;

/// <summary>Minimal INotifyPropertyChanged base used by the view models.</summary>
public abstract class Notifier : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Called from a property setter without an argument, the property's own name is passed; with
    /// no subscribers it does nothing.
    /// </summary>
    protected void OnProp([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
