/*
 * Holds one device's fixed id, name and flag, plus an editable copy of the name, for a bound view.
 * Detail is rebuilt through L on every read, so RefreshLanguage's PropertyChanged with a null name
 * makes bindings re-read every property, Detail included.
 */
using System.ComponentModel;

namespace CysaTia.Windows;

public sealed class DeviceRow(string id, string name, bool thisPC, string hostname)
    : INotifyPropertyChanged
{
    private string hostName = hostname;

    public string Id { get; } = id;
    public string Name { get; } = name;
    public string EditedName { get; set; } = name;
    public bool ThisPC { get; } = thisPC;
    public string Detail => L.T(ThisPC ? L.F("Este PC · {0}", hostName) : "Vinculado à sua conta");
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshLanguage()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
