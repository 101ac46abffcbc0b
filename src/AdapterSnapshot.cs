/*
 * Holds one adapter's identity, interface indexes and usable addresses; Key joins the id, both
 * indexes and all addresses into one string, and Protocols names the IP families present.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CysaTia.Windows;

internal sealed record AdapterSnapshot(string Id, string Name, NetworkInterfaceType Type, int IPv4Index, int IPv6Index, IPAddress[] Addresses)
{
    public string Key => $"{Id}:{IPv4Index}:{IPv6Index}:{string.Join(",", Addresses.Select(a => a.ToString()))}";
    public string Protocols => string.Join(" + ", new[]
    {
        Addresses.Any(a => a.AddressFamily == AddressFamily.InterNetwork) ? "IPv4" : "",
        Addresses.Any(a => a.AddressFamily == AddressFamily.InterNetworkV6) ? "IPv6" : ""
    }.Where(x => x != ""));
}
