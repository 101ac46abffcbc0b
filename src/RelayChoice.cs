using System.ComponentModel;

namespace CysaTia.Windows;

public sealed class RelayChoice(string id, string label) : INotifyPropertyChanged
{
    public string Id { get; } = id;
    public string Label => L.T(label);
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised for every property so the relay picker re-reads Label in the new language.
    /// </summary>
    internal void RefreshLanguage()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
