/*
 * Exercises the jobs that go through cysatia-core from end to end. Each test prepares state with
 * Setup.CoreState, sends requests through AccountBridge or GameBridge, and passes the JSON replies
 * to Presentation or InvitationPresentation to check what the window would show. BeginAsync and
 * SignInAsync supply the sign-in that most tests need. They take the state value out of the
 * authorization URL and return it in a callback. Edit rewrites the state file between requests, so
 * a test can add devices or invitations that the next reply reflects. The game tests start real
 * processes and steer them from the helper's events.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CysaTia.Windows.Tests;

/// <summary>
/// The jobs that go through cysatia-core, run against the stand-in that the test project places
/// beside the app's assembly, each with a state file of its own.
/// </summary>
public class CoreJobTests
{
    /// <summary>
    /// A 43-character code, the same length as the stray state at 139, which AuthCallback.Valid
    /// accepts. A rejected callback therefore fails only on its state, not on its shape.
    /// </summary>
    private static readonly string Code = new('c', 43);

    /// <summary>
    /// Sends "begin" and checks that the URL passes AuthCallback.AppleUrl. It returns everything
    /// from just after the first "state=" to the end of the URL; the 6 is the length of "state=".
    /// For example, "...&amp;state=abc" gives "abc".
    /// </summary>
    private static async Task<string> BeginAsync(AccountBridge bridge)
    {
        var begun = await bridge.SendAsync("begin");
        string url = begun.GetProperty("authorization_url").GetString()!;
        Assert.True(AuthCallback.AppleUrl(url));
        return url[(url.IndexOf("state=") + 6)..];
    }

    /// <summary>
    /// BeginAsync is awaited inside the interpolation, so "begin" is always sent before "complete",
    /// and the callback carries the state just issued.
    /// </summary>
    private static async Task<JsonElement> SignInAsync(AccountBridge bridge)
        => await bridge.SendAsync("complete", callback: $"cysatia://auth/callback?code={Code}&state={await BeginAsync(bridge)}");

    /// <summary>Lets the test itself put data into the stand-in's state between requests.</summary>
    private static void Edit(string state, Action<JsonObject> change)
    {
        // Reads the whole file, lets the caller change the object, and writes it back. Tests 168
        // and 193 depend on the next reply showing the change.
        var json = JsonNode.Parse(File.ReadAllText(state))!.AsObject();
        change(json);
        File.WriteAllText(state, json.ToJsonString());
    }

    [Fact]
    public async Task SignInRestoreAndSignOut()
    {
        Setup.CoreState();
        // The first bridge signs in and is disposed. The second bridge at 152 checks that
        // "restore" finds the session without a new sign-in.
        using (var bridge = new AccountBridge())
        {
            string state = await BeginAsync(bridge);
            // This callback is valid in form, but its state was never issued by "begin", so
            // "complete" answers invalid_callback.
            string stray = $"cysatia://auth/callback?code={Code}&state={new string('s', 43)}";
            Assert.True(AuthCallback.Valid(stray));
            Assert.Equal("invalid_callback", (await bridge.SendAsync("complete", callback: stray)).GetProperty("error").GetString());
            var reply = await bridge.SendAsync("complete", callback: $"cysatia://auth/callback?code={Code}&state={state}");
            Assert.True(reply.GetProperty("signed_in").GetBoolean());
            var model = new Presentation(false);
            model.ApplyAccess(reply.GetProperty("access"));
            model.ApplyRelays(reply.GetProperty("relays"));
            Assert.True(model.HasAccount);
            Assert.False(model.HasAccess);
            Assert.False(model.CanConnect);
            // Sending the used state again gives attempt_unavailable, so a sign-in attempt
            // completes only once.
            Assert.Equal("attempt_unavailable", (await bridge.SendAsync("complete", callback: $"cysatia://auth/callback?code={Code}&state={state}")).GetProperty("error").GetString());
        }
        using (var bridge = new AccountBridge())
        {
            Assert.True((await bridge.SendAsync("restore")).GetProperty("signed_in").GetBoolean());
            Assert.False((await bridge.SendAsync("logout")).GetProperty("signed_in").GetBoolean());
            Assert.False((await bridge.SendAsync("restore")).GetProperty("signed_in").GetBoolean());
            // After logout, refresh reports not_signed_in with session_invalid true, rather than a
            // plain failure.
            var refresh = await bridge.SendAsync("refresh");
            Assert.Equal(("not_signed_in", true), (refresh.GetProperty("error").GetString(), refresh.GetProperty("session_invalid").GetBoolean()));
        }
    }

    [Fact]
    public async Task LinkedPCsBindRenameAndUnlink()
    {
        string state = Setup.CoreState();
        using var bridge = new AccountBridge();
        await SignInAsync(bridge);
        // Adds a second device on another machine before binding, so the bound list holds two
        // entries.
        Edit(state, s => s["accounts"]!["apple"]!["devices"]!.AsArray().Add(new JsonObject { ["id"] = "other", ["name"] = "Aaa", ["machine"] = "elsewhere" }));
        var bound = await bridge.SendAsync("devices_bind");
        var model = new Presentation(false);
        model.ApplyDevices(bound.GetProperty("devices"), bound.GetProperty("hostname").GetString()!);
        Assert.Equal(2, model.Devices.Count);
        // This PC comes first, and its Detail joins "Este PC · " with Environment.MachineName.
        Assert.True(model.Devices[0].ThisPC);
        Assert.Equal("Este PC · " + Environment.MachineName, model.Devices[0].Detail);
        // A second bind still returns two devices, so binding the same PC again adds no duplicate.
        Assert.Equal(2, (await bridge.SendAsync("devices_bind")).GetProperty("devices").GetArrayLength());

        string id = model.Devices[0].Id;
        // An empty name is refused with invalid_device_name and HTTP 400, and leaves the device
        // unchanged.
        var empty = await bridge.SendAsync("devices_rename", deviceId: id, name: "");
        Assert.Equal(("invalid_device_name", 400), (empty.GetProperty("error").GetString(), empty.GetProperty("http_status").GetInt32()));
        var renamed = await bridge.SendAsync("devices_rename", deviceId: id, name: "Sala");
        Assert.Contains(renamed.GetProperty("devices").EnumerateArray(), d => d.GetProperty("name").GetString() == "Sala");
        var unlinked = await bridge.SendAsync("devices_unlink", deviceId: id);
        Assert.Equal("other", unlinked.GetProperty("devices").EnumerateArray().Single().GetProperty("id").GetString());
        // Unlinking an id that is already gone gives 404.
        Assert.Equal(404, (await bridge.SendAsync("devices_unlink", deviceId: id)).GetProperty("http_status").GetInt32());
    }

    [Fact]
    public async Task AnInvitationGivesPromotionalAccessOnce()
    {
        string state = Setup.CoreState();
        using var bridge = new AccountBridge();
        await SignInAsync(bridge);
        // The invitation is added unused with 7 days. The first redeem at 195 grants promotional
        // access.
        Edit(state, s => s["invitations"]!.AsArray().Add(new JsonObject { ["code"] = "PROMO-7", ["days"] = 7, ["used"] = false }));
        var model = new Presentation(false);
        var redeemed = await bridge.SendAsync("redeem_invitation", invitation: "PROMO-7");
        model.ApplyAccess(redeemed.GetProperty("access"));
        Assert.True(model.HasAccess);
        Assert.Equal("Acesso promocional ativo", model.AccessHeading);

        // InvitationPresentation.Failure turns the error code and status into the user's message:
        // one for a reused code, another for an unknown one.
        var again = await bridge.SendAsync("redeem_invitation", invitation: "PROMO-7");
        Assert.Equal("Este convite já foi utilizado.", InvitationPresentation.Failure(again.GetProperty("error").GetString(), again.GetProperty("http_status").GetInt32()));
        var unknown = await bridge.SendAsync("redeem_invitation", invitation: "OTHER");
        Assert.Equal("Convite inválido. Confira o código e tente novamente.", InvitationPresentation.Failure(unknown.GetProperty("error").GetString(), unknown.GetProperty("http_status").GetInt32()));
    }

    [Fact]
    public async Task ADiagnosticIsUploadedOnceAMinute()
    {
        string state = Setup.CoreState();
        using var bridge = new AccountBridge();
        await SignInAsync(bridge);
        LocalDiagnosticLog.Record("diagnostic_test", "upload");
        // The bundle time is one second ahead, so the row just recorded is not later than "now";
        // Sanitize drops rows dated after it (see DiagnosticTests at 308).
        byte[] bundle = DiagnosticBundle.Create(Path.GetDirectoryName(LocalDiagnosticLog.FilePath)!, DateTimeOffset.UtcNow.AddSeconds(1));
        var reply = await bridge.SendAsync("diagnostic_upload", diagnostic: bundle);
        string file = reply.GetProperty("diagnostic_file").GetString()!;
        // \A and \z anchor the whole name: "diagnostic-", 32 lowercase hex digits, then
        // ".zip.enc".
        Assert.Matches("\\Adiagnostic-[a-f0-9]{32}\\.zip\\.enc\\z", file);
        // The stored file sits beside the state file and holds exactly the bytes that were sent.
        Assert.Equal(bundle, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(state)!, file)));
        using (var zip = new ZipArchive(new MemoryStream(bundle)))
            Assert.Contains("diagnostic_test", new StreamReader(zip.GetEntry("events.jsonl")!.Open()).ReadToEnd());

        // A second upload in the same minute is rate_limited. Three arbitrary bytes are refused as
        // invalid_diagnostic.
        Assert.Equal("rate_limited", (await bridge.SendAsync("diagnostic_upload", diagnostic: bundle)).GetProperty("error").GetString());
        Assert.Equal("invalid_diagnostic", (await bridge.SendAsync("diagnostic_upload", diagnostic: [1, 2, 3])).GetProperty("error").GetString());
    }

    /// <summary>
    /// Builds the helper request: schema 1, the game's pid and executable, home adapter "home", an
    /// optional backup adapter (empty by default), a relay and an account.
    /// </summary>
    private static object Request(int pid, string executable, string backup = "") => new
    {
        schema = 1, pid, executable, original_adapter = "home", backup_adapter = backup, relay_id = "br-sp-1", account_id = "acc"
    };

    [Fact]
    public async Task TheGameIsFollowedUntilItExits()
    {
        // A real process that stays alive for up to 30 seconds, so the helper has a running game
        // to follow.
        using var game = Process.Start("sleep", "30");
        var events = new List<string>();
        using var bridge = new GameBridge();
        // On redirect_ready the callback starts a stop without awaiting it. On the wait-for-exit
        // event it kills the game; without that kill, the helper would keep waiting until sleep
        // ends.
        var run = bridge.RunAsync(Request(game.Id, game.MainModule!.FileName), reply =>
        {
            string name = reply.GetProperty("event").GetString()!;
            events.Add(name);
            if (name == "redirect_ready") _ = bridge.StopAsync();
            if (name == "redirect_stopping_wait_for_game_exit") game.Kill();
        });
        // Bounds the whole run, so a helper that never exits fails the test instead of hanging it.
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(new[] { "relay_authorizing", "relay_connecting", "capture_starting", "path_fixed", "protection_state", "redirect_ready", "redirect_stopping_wait_for_game_exit" }, events);
        Assert.Equal("helper_exit", bridge.Phase);
        Assert.False(bridge.Running);
    }

    [Fact]
    public async Task TheHelperRefusesAGameThatIsNotRunning()
    {
        // "true" exits at once and is awaited, so its pid names no running game.
        using var gone = Process.Start("true");
        await gone.WaitForExitAsync();
        var events = new List<JsonElement>();
        using var bridge = new GameBridge();
        await bridge.RunAsync(Request(gone.Id, "/usr/bin/true", "backup"), events.Add).WaitAsync(TimeSpan.FromSeconds(30));
        // The helper sends just one event, the refusal, and then exits.
        var refusal = Assert.Single(events);
        Assert.Equal(("game_process_unavailable", "process_unavailable"), (refusal.GetProperty("event").GetString(), refusal.GetProperty("code").GetString()));
        Assert.Equal("helper_exit", bridge.Phase);
    }
}
