/*
 * Presents one adapter as a bindable row whose Description text depends on whether the public
 * identity lookup is still running, what it found, and whether the IP is hidden; every state
 * change raises a notification for Description only.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CysaTia.Windows;

public sealed class ConnectionRow : System.ComponentModel.INotifyPropertyChanged
{
    private PublicIdentity? identity;
    private bool hideIP;
    internal AdapterSnapshot Adapter { get; }
    public string Name => Adapter.Name;
    public string Protocols => Adapter.Protocols;
    public string Icon => Adapter.Type == NetworkInterfaceType.Wireless80211 ? "\uE701" : "\uE839";
    /// <summary>
    /// With hideIP set only the provider is shown; otherwise the IP and the provider are joined
    /// with a middle dot, skipping empty parts.
    /// </summary>
    public string Description => L.T(identity is null
        ? (looking ? (hideIP ? "Identificando provedor…" : "Identificando IP público…")
                   : (hideIP ? "Provedor não identificado" : "IP público não identificado"))
        : (hideIP ? (identity.Provider ?? "Provedor não identificado")
                   : string.Join(" · ", new[] { identity.IP, identity.Provider }.Where(v => !string.IsNullOrEmpty(v)))));
    private bool looking = true;
    internal ConnectionRow(AdapterSnapshot adapter, bool hide) { Adapter = adapter; hideIP = hide; }
    /// <summary>
    /// A null value still ends the looking state, so the text moves from the identifying wording to
    /// the not identified wording.
    /// </summary>
    internal void SetIdentity(PublicIdentity? value) { identity = value; looking = false; Changed(); }
    internal void Hide(bool value) { hideIP = value; Changed(); }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    internal void RefreshLanguage() => Changed();
    private void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Description)));
}
