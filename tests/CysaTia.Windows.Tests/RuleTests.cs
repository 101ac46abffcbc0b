/*
 * Checks the rules the app applies to outside input: auth callback links, sign-in provider pages,
 * the one-time startup update, spotting the game process, local network addresses, the
 * public-address answer, bounded line reads and invitation codes. Each test calls a static
 * validator or a small state object with hand-built input and asserts what it accepts and what it
 * refuses. The tests share no state with one another.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace CysaTia.Windows.Tests;

public class RuleTests
{
    /// <summary>
    /// Token is 43 characters and Other is 42 letters ending in an underscore, so the callbacks
    /// below test both length and the underscore.
    /// </summary>
    private static readonly string Token = new('a', 43), Other = new string('B', 42) + "_";

    [Fact]
    public void CallbackAcceptsOnlyTheExactShape()
    {
        // The link is only valid as code then state, or state then error; any other order or extra
        // text is refused.
        Assert.True(AuthCallback.Valid($"cysatia://auth/callback?code={Token}&state={Other}"));
        Assert.True(AuthCallback.Valid($"cysatia://auth/callback?state={Other}&error=cancelled"));
        // A trailing newline is enough to refuse the link, so the whole string must match with
        // nothing after it.
        Assert.False(AuthCallback.Valid($"cysatia://auth/callback?code={Token}&state={Other}\n"));
        // Dropping one character leaves a 42-character code, which is refused, so the code length
        // is fixed at 43.
        Assert.False(AuthCallback.Valid($"cysatia://auth/callback?code={Token[1..]}&state={Other}"));
        Assert.False(AuthCallback.Valid($"cysatia://auth/callback?error=denied&state={Other}"));
        Assert.False(AuthCallback.Valid($"cysatia://auth/callback?code={Token}&state={Other}&x=1"));
    }

    [Fact]
    public void ProviderUrlsMustBeTheProvidersOwnPage()
    {
        // Refused are plain http, an explicit port, user info in the authority, and a host that
        // only begins with the provider's name.
        Assert.True(AuthCallback.AppleUrl("https://appleid.apple.com/auth/authorize?state=x"));
        Assert.False(AuthCallback.AppleUrl("http://appleid.apple.com/auth/authorize"));
        Assert.False(AuthCallback.AppleUrl("https://appleid.apple.com:8443/auth/authorize"));
        Assert.False(AuthCallback.AppleUrl("https://user@appleid.apple.com/auth/authorize"));
        Assert.False(AuthCallback.AppleUrl("https://appleid.apple.com.example/auth/authorize"));
        Assert.True(AuthCallback.GoogleUrl("https://accounts.google.com/o/oauth2/v2/auth?state=x"));
        // A fragment makes the Google page invalid, while a query string is allowed.
        Assert.False(AuthCallback.GoogleUrl("https://accounts.google.com/o/oauth2/v2/auth#frag"));
        Assert.False(AuthCallback.GoogleUrl("https://accounts.google.com/other"));
    }

    [Fact]
    public void StartupUpdateIsArmedOnceByTheStartupCheck()
    {
        // Arming takes a check with the first argument true; a check with it false leaves the gate
        // idle.
        var gate = new StartupUpdateGate(true);
        gate.ObserveCheck(false, true);
        Assert.False(gate.Pending);
        gate.ObserveCheck(true, true);
        // A start with the first or third flag set is refused but leaves the gate pending, so a
        // later start can still go ahead.
        Assert.False(gate.TryBegin(true, false, false, false));
        Assert.False(gate.TryBegin(false, false, true, false));
        Assert.True(gate.Pending);
        Assert.True(gate.TryBegin(false, false, false, false));
        Assert.False(gate.TryBegin(false, false, false, false));
        gate.ObserveCheck(true, true);
        Assert.False(gate.Pending);

        // A gate built with false never arms, whatever the checks report.
        var disabled = new StartupUpdateGate(false);
        disabled.ObserveCheck(true, true);
        Assert.False(disabled.Pending);
    }

    [Fact]
    public void OnlyTheTibiaClientIsAGame()
    {
        Assert.True(SupportedGame.Matches("Client.exe", " Tibia ", "CipSoft GmbH"));
        Assert.False(SupportedGame.Matches("client.exe", "Tibia", "Other"));
        Assert.False(SupportedGame.Matches("client.exe", null, null));
        Assert.True(SupportedGame.Matches("client.exe", null, null, pairedLauncher: true));
        Assert.False(SupportedGame.Matches("tibia.exe", "Tibia", "CipSoft", pairedLauncher: true));
    }

    [Fact]
    public void UsableAddressesExcludeLocalAndSpecialRanges()
    {
        // IPv4-mapped IPv6 addresses are refused even when the IPv4 part is public.
        foreach (var ip in new[] { "127.0.0.1", "0.0.0.0", "169.254.1.1", "224.0.0.1", "0.1.2.3", "::1", "fe80::1", "ff02::1", "::ffff:8.8.8.8" })
            Assert.False(NetworkConnections.Usable(IPAddress.Parse(ip)), ip);
        // Private (10.x) and documentation (2001:db8::) addresses still count as usable.
        foreach (var ip in new[] { "8.8.8.8", "10.0.0.1", "223.1.1.1", "2001:db8::1" })
            Assert.True(NetworkConnections.Usable(IPAddress.Parse(ip)), ip);
    }

    [Fact]
    public void SnapshotKeepsUsableAddressesOfFamiliesWithAnIndex()
    {
        var addresses = new[] { IPAddress.Parse("2001:db8::2"), IPAddress.Parse("192.0.2.9"), IPAddress.Parse("192.0.2.10"), IPAddress.Parse("192.0.2.9"), IPAddress.Loopback };
        var row = NetworkConnections.CreateSnapshot("id", "Ethernet", "Intel", NetworkInterfaceType.Ethernet, OperationalStatus.Up, 4, 0, addresses)!;
        // Duplicates and loopback are dropped, and with the second integer zero the IPv6 address
        // is dropped and Protocols is only IPv4; .10 before .9 shows the order is not numeric
        // ascending.
        Assert.Equal(new[] { "192.0.2.10", "192.0.2.9" }, row.Addresses.Select(a => a.ToString()));
        Assert.Equal("IPv4", row.Protocols);
        // A down link, a loopback description, a tunnel, or two zero integers each give no
        // snapshot.
        Assert.Null(NetworkConnections.CreateSnapshot("id", "Ethernet", "Intel", NetworkInterfaceType.Ethernet, OperationalStatus.Down, 4, 6, addresses));
        Assert.Null(NetworkConnections.CreateSnapshot("id", "Ethernet", "Loopback adapter", NetworkInterfaceType.Ethernet, OperationalStatus.Up, 4, 6, addresses));
        Assert.Null(NetworkConnections.CreateSnapshot("id", "VPN", "x", NetworkInterfaceType.Tunnel, OperationalStatus.Up, 4, 6, addresses));
        Assert.Null(NetworkConnections.CreateSnapshot("id", "Ethernet", "Intel", NetworkInterfaceType.Ethernet, OperationalStatus.Up, 0, 0, addresses));
    }

    [Fact]
    public void PublicIdentityDecodesOnlyAGoodAnswer()
    {
        PublicIdentity? Decode(string json) => PublicIdentity.Decode(Encoding.UTF8.GetBytes(json));
        Assert.Equal(new PublicIdentity("8.8.8.8", "Provedor"), Decode("{\"success\":true,\"ip\":\"8.8.8.8\",\"connection\":{\"isp\":\" Provedor \"}}"));
        Assert.Equal(new PublicIdentity("8.8.8.8", null), Decode("{\"success\":true,\"ip\":\"8.8.8.8\",\"connection\":{\"isp\":\"\"}}"));
        Assert.Equal(160, Decode("{\"success\":true,\"ip\":\"8.8.8.8\",\"connection\":{\"isp\":\"" + new string('x', 200) + "\"}}")!.Provider!.Length);
        Assert.Null(Decode("{\"success\":false,\"ip\":\"8.8.8.8\"}"));
        Assert.Null(Decode("{\"success\":true,\"ip\":\"127.0.0.1\"}"));
        // A control character in the provider rejects the whole answer rather than only the name.
        Assert.Null(Decode("{\"success\":true,\"ip\":\"8.8.8.8\",\"connection\":{\"isp\":\"a\\nb\"}}"));
        Assert.Null(Decode("{\"success\":true}"));
        Assert.Null(Decode("{\"success\":\"yes\",\"ip\":\"8.8.8.8\"}"));
        // A body of about 33,000 bytes is refused, so there is a size limit below that.
        Assert.Null(Decode("{\"success\":true,\"ip\":\"8.8.8.8\",\"pad\":\"" + new string('x', 33000) + "\"}"));
    }

    [Fact]
    public async Task LineReaderBoundsEachLine()
    {
        StreamReader Reader(string text) => new(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        var reader = Reader("one\r\ntwo\n");
        // Only the line feed ends a line, so a carriage return stays in the text.
        Assert.Equal("one\r", await AccountBridge.LineAsync(reader, 8, default));
        Assert.Equal("two", await AccountBridge.LineAsync(reader, 8, default));
        Assert.Null(await AccountBridge.LineAsync(reader, 8, default));
        // A line of exactly the limit is accepted; one more character throws, as does text with no
        // final newline.
        Assert.Equal("12345678", await AccountBridge.LineAsync(Reader("12345678\n"), 8, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => AccountBridge.LineAsync(Reader("123456789\n"), 8, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => AccountBridge.LineAsync(Reader("unfinished"), 64, default));
    }

    [Fact]
    public void InvitationCodesAreLettersDigitsAndDashes()
    {
        Assert.True(InvitationPresentation.ValidCode("PROMO-2026-ab"));
        Assert.True(InvitationPresentation.ValidCode(new string('A', 64)));
        Assert.False(InvitationPresentation.ValidCode(new string('A', 65)));
        Assert.False(InvitationPresentation.ValidCode(""));
        Assert.False(InvitationPresentation.ValidCode("PROMO 2026"));
        Assert.False(InvitationPresentation.ValidCode("PROMO\n"));
        // Letters are ASCII only, since an accented letter is refused.
        Assert.False(InvitationPresentation.ValidCode("código"));
    }
}
