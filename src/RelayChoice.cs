using System.ComponentModel;

namespace CysaTia.Windows;

public sealed class RelayChoice(string id, string label) : INotifyPropertyChanged
{
    public string Id { get; } = id;
    /// <summary>
    /// The label is "city · country", so each part is looked up alone: the country finds its own
    /// entry, and a city without one shows as received.
    /// </summary>
    public string Label => string.Join(" · ", label.Split(" · ").Select(L.T));
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised for every property so the relay picker re-reads Label in the new language.
    /// </summary>
    internal void RefreshLanguage()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
