/*
 * Lists Windows adapters that have usable addresses and asks a public web service, once per IP
 * family, for the public IP and provider seen through each adapter. Read collects and filters
 * adapters, CreateSnapshot applies the shared adapter rules, and LookupAsync sends each request
 * through a socket bound to the adapter's own address and interface index. Decode checks the reply
 * with the same Usable rule.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace CysaTia.Windows;

internal sealed record PublicIdentity(string IP, string? Provider)
{
    /// <summary>
    /// Returns null instead of throwing for input over 32 KiB, malformed JSON, a missing or false
    /// success flag, an unparsable or unusable ip, or a provider containing a control character.
    /// </summary>
    internal static PublicIdentity? Decode(byte[] json)
    {
        if (json.Length > 32 * 1024)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when a field is absent, and GetBoolean or
            // GetString throw InvalidOperationException on the wrong JSON kind; the catch below
            // turns both into null.
            if (!root.GetProperty("success").GetBoolean() ||
                !IPAddress.TryParse(root.GetProperty("ip").GetString(), out var address) ||
                !NetworkConnections.Usable(address))
            {
                return null;
            }

            // The provider is optional: a missing or non-object connection, or a non-string isp,
            // just leaves it null.
            var provider = root.TryGetProperty("connection", out var connection) &&
                           connection.ValueKind == JsonValueKind.Object &&
                           connection.TryGetProperty("isp", out var isp) &&
                           isp.ValueKind == JsonValueKind.String
                ? isp.GetString()?.Trim()
                : null;
            // A control character rejects the whole reply, not only the provider.
            if (provider?.Any(char.IsControl) == true)
            {
                return null;
            }

            // Longer names are cut to 160 characters; an empty name after trimming becomes null
            // below.
            if (provider?.Length > 160)
            {
                provider = provider[..160];
            }

            return new PublicIdentity(address.ToString(), string.IsNullOrEmpty(provider) ? null : provider);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return null;
        }
    }
}

internal static class NetworkConnections
{
    private const SocketOptionName UnicastInterface = (SocketOptionName)31;

    internal static bool Usable(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return !ip.IsIPv6LinkLocal && !ip.IsIPv6Multicast && !ip.IsIPv4MappedToIPv6;
        }

        var bytes = ip.GetAddressBytes();
        return ip.AddressFamily == AddressFamily.InterNetwork &&
               bytes[0] is > 0 and < 224 &&
               (bytes[0] != 169 || bytes[1] != 254);
    }

    /// <summary>
    /// Returns null for adapters that are not up, are loopback or tunnel types, or mention loopback
    /// in their name or description, and when no address survives filtering.
    /// </summary>
    internal static AdapterSnapshot? CreateSnapshot(
        string id,
        string name,
        string description,
        NetworkInterfaceType type,
        OperationalStatus state,
        int v4,
        int v6,
        IEnumerable<IPAddress> assigned)
    {
        if (state != OperationalStatus.Up ||
            type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel ||
            name.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
            description.Contains("loopback", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Addresses of a family whose index is 0 are dropped; duplicates are removed and ordinal
        // text order keeps the array, and so Key, stable across reads.
        var addresses = assigned
            .Where(a => Usable(a) && (a.AddressFamily == AddressFamily.InterNetwork ? v4 > 0 : v6 > 0))
            .Distinct()
            .OrderBy(a => a.ToString(), StringComparer.Ordinal)
            .ToArray();
        return addresses.Length == 0 ? null : new AdapterSnapshot(id, name, type, v4, v6, addresses);
    }

    /// <summary>
    /// Throws off Windows; only Preferred-state addresses that pass Usable are collected, and an
    /// adapter that throws NetworkInformationException is skipped rather than failing the whole
    /// inventory.
    /// </summary>
    internal static IReadOnlyList<AdapterSnapshot> Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows interface inventory required.");
        }

        var rows = new List<AdapterSnapshot>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            try
            {
                var properties = adapter.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Where(a => a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred && Usable(a.Address))
                    .Select(a => a.Address)
                    .Distinct()
                    .OrderBy(a => a.ToString(), StringComparer.Ordinal)
                    .ToArray();
                if (addresses.Length == 0)
                {
                    continue;
                }

                // An index is read only for a family that has an address and left at 0 otherwise,
                // which CreateSnapshot and the connect callback treat as that family being absent.
                var v4 = addresses.Any(a => a.AddressFamily == AddressFamily.InterNetwork) ? properties.GetIPv4Properties().Index : 0;
                var v6 = addresses.Any(a => a.AddressFamily == AddressFamily.InterNetworkV6) ? properties.GetIPv6Properties().Index : 0;
                var row = CreateSnapshot(
                    adapter.Id,
                    adapter.Name,
                    adapter.Description,
                    adapter.NetworkInterfaceType,
                    adapter.OperationalStatus,
                    v4,
                    v6,
                    addresses);
                if (row is not null)
                {
                    rows.Add(row);
                }
            }
            catch (NetworkInformationException)
            {
            }
        }

        // Ties on the culture-aware, case-insensitive name are broken by Id so the order stays
        // fixed.
        return rows.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Tries one source address per family, IPv4 first, each with its own 6-second limit linked to
    /// the caller's token; returns the first accepted reply, or null when every family fails.
    /// </summary>
    internal static async Task<PublicIdentity?> LookupAsync(AdapterSnapshot adapter, CancellationToken token)
    {
        foreach (var source in adapter.Addresses.GroupBy(a => a.AddressFamily).Select(g => g.First()).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            token.ThrowIfCancellationRequested();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                // A fresh handler per attempt lets the connect callback capture this attempt's
                // source address; proxies, cookies and redirects are turned off.
                using var handler = new SocketsHttpHandler
                {
                    UseProxy = false,
                    UseCookies = false,
                    AllowAutoRedirect = false,
                    MaxResponseHeadersLength = 16,
                    ConnectCallback = async (context, ct) =>
                    {
                        if (!OperatingSystem.IsWindows() || context.DnsEndPoint.Host != "ipwho.is" || context.DnsEndPoint.Port != 443)
                        {
                            throw new IOException("Unexpected lookup destination.");
                        }

                        var index = source.AddressFamily == AddressFamily.InterNetwork ? adapter.IPv4Index : adapter.IPv6Index;
                        if (index <= 0)
                        {
                            throw new IOException("Missing interface index.");
                        }

                        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, source.AddressFamily, ct);
                        foreach (var destination in addresses)
                        {
                            var socket = new Socket(source.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                            try
                            {
                                // The interface index is set as a socket option, in network byte
                                // order for IPv4 and unchanged for IPv6, before binding to the
                                // source address with port 0.
                                socket.SetSocketOption(
                                    source.AddressFamily == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6,
                                    UnicastInterface,
                                    source.AddressFamily == AddressFamily.InterNetwork ? IPAddress.HostToNetworkOrder(index) : index);
                                socket.Bind(new IPEndPoint(source, 0));
                                await socket.ConnectAsync(new IPEndPoint(destination, 443), ct);
                                return new NetworkStream(socket, true);
                            }
                            catch
                            {
                                // A failed destination disposes its socket and the next resolved
                                // address is tried, unless the connect token was cancelled.
                                socket.Dispose();
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                        throw new IOException("Interface lookup unavailable.");
                    }
                };
                using var client = new HttpClient(handler);
                // The client's own timeout is off because the linked 6-second token limits each
                // attempt.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.MaxResponseContentBufferSize = 32 * 1024;
                using var response = await client.GetAsync("https://ipwho.is/?fields=success,ip,connection.isp", timeout.Token);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    continue;
                }

                var identity = PublicIdentity.Decode(await response.Content.ReadAsByteArrayAsync(timeout.Token));
                // A reply whose IP is of the other family is not accepted for this source, and the
                // loop moves on.
                if (identity is not null && IPAddress.Parse(identity.IP).AddressFamily == source.AddressFamily)
                {
                    return identity;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or SocketException or OperationCanceledException)
            {
                // Only cancellation by the caller propagates; a per-attempt timeout or network
                // error falls through to the next family.
                token.ThrowIfCancellationRequested();
            }
        }

        return null;
    }
}
