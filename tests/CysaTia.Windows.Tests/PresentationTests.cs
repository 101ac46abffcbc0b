/*
 * Tests Presentation, the model behind the window, fed with the JSON shapes that account replies
 * use. Access, TwoRelays and Adapter build inputs, and Ready combines them into a signed-in model
 * that can connect. The tests cover access rules, when connecting is allowed, and game states
 * driven by helper events. They also cover relay selection across list updates, home and backup
 * roles saved in connections.json, page navigation, and preview mode.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace CysaTia.Windows.Tests;

public class PresentationTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// promo is inserted as raw JSON: "null" by default, or a quoted date. auth_provider google
    /// yields "Conta Google" at 473.
    /// </summary>
    private static JsonElement Access(string status, int seconds = 0, bool trial = false, string promo = "null") => Json(
        $"{{\"account_id\":\"acc\",\"tier\":\"free\",\"status\":\"{status}\",\"remaining_seconds\":{seconds},\"trial_day\":null," +
        $"\"role\":\"user\",\"trial_enabled\":{(trial ? "true" : "false")},\"promo_until\":{promo},\"auth_provider\":\"google\"}}");

    /// <summary>
    /// Country codes differ in case, and the second relay has no city; both cases are tested
    /// through labels.
    /// </summary>
    private static readonly JsonElement TwoRelays = Json("[{\"id\":\"br\",\"country_code\":\"br\",\"city\":\"São Paulo\"},{\"id\":\"us\",\"country_code\":\"US\"}]");

    /// <summary>
    /// The id doubles as the adapter's name, and the adapter has one address.
    /// </summary>
    private static AdapterSnapshot Adapter(string id) => new(id, id, NetworkInterfaceType.Ethernet, 1, 0, [IPAddress.Parse("192.0.2.1")]);

    /// <summary>A signed-in model with access, relays and two adapters, ready to connect.</summary>
    private static Presentation Ready()
    {
        var model = new Presentation(false);
        model.ApplyAccess(Access("paid"));
        model.ApplyRelays(TwoRelays);
        model.SetConnections([Adapter("a"), Adapter("b")]);
        return model;
    }

    [Fact]
    public void AccessFollowsStatusBalanceAndPromotionDate()
    {
        var model = new Presentation(false);
        // Trial access needs both a positive balance and trial_enabled; 461 and 463 remove one
        // each.
        model.ApplyAccess(Access("trial", 60, trial: true));
        Assert.True(model.HasAccess);
        model.ApplyAccess(Access("trial", 0, trial: true));
        Assert.False(model.HasAccess);
        model.ApplyAccess(Access("trial", 60, trial: false));
        Assert.False(model.HasAccess);
        // Promotional access needs promo_until in the future; a past date or null (469) gives
        // none.
        model.ApplyAccess(Access("promotional", promo: "\"2000-01-01T00:00:00Z\""));
        Assert.False(model.HasAccess);
        model.ApplyAccess(Access("promotional", promo: "\"2999-01-01T00:00:00Z\""));
        Assert.True(model.HasAccess);
        model.ApplyAccess(Access("promotional"));
        Assert.False(model.HasAccess);
        model.ApplyAccess(Access("expired"));
        Assert.False(model.HasAccess);
        Assert.Equal("Conta Google", model.AccountLabel);
    }

    [Fact]
    public void ConnectingNeedsAccessARelayAndAnIdleAccount()
    {
        var model = new Presentation(false);
        model.ApplyAccess(Access("paid"));
        // Paid access alone is not enough. A relay is also needed, and AccountBusy at 484 blocks
        // connecting again.
        Assert.False(model.CanConnect);
        model.ApplyRelays(TwoRelays);
        Assert.True(model.CanConnect);
        model.AccountBusy = true;
        Assert.False(model.CanConnect);
        model.AccountBusy = false;
        model.ApplyAccess(Access("expired"));
        Assert.False(model.CanConnect);
    }

    [Fact]
    public void GameEventsMoveTheSessionAndLateProgressIsDropped()
    {
        var model = Ready();
        model.StartGame();
        Assert.True(model.GameBusy);
        model.GameEvent("path_fixed");
        // redirect_ready makes the session ready. With no backup chosen, the path label says the
        // backup is off.
        model.GameEvent("redirect_ready");
        Assert.Equal(("ready", "Aguardando jogo", "Internet da casa · backup desativado"), (model.GameState, model.StatusLabel, model.PathLabel));
        Assert.True(model.Connected);
        // Game traffic moves the session to playing and starts the duration.
        model.GameEvent("game_flow");
        Assert.Equal(("playing", "Conectado"), (model.GameState, model.StatusLabel));
        Assert.NotEqual("—", model.Duration);

        // known with 2 direct connections shows partial protection. Unknown state counts as
        // unprotected, and -1 at 509 raises the warning.
        model.ObserveProtection(Json("{\"known\":true,\"direct_established\":2}"));
        Assert.Equal("Proteção parcial", model.StatusLabel);
        model.ObserveProtection(Json("{\"known\":false,\"direct_established\":0}"));
        Assert.True(model.HasUnprotectedConnections);
        model.ObserveProtection(Json("{\"known\":true,\"direct_established\":-1}"));
        Assert.True(model.ShowProtectionWarning);

        // While stopping, the button asks the user to close the game, and the warning is hidden.
        model.GameEvent("redirect_stopping_wait_for_game_exit");
        Assert.Equal(("stopping", "Feche o jogo"), (model.GameState, model.ConnectLabel));
        Assert.False(model.CanConnect);
        Assert.False(model.ShowProtectionWarning);
        // A late redirect_ready does not pull the session back out of stopping.
        model.GameEvent("redirect_ready");
        Assert.Equal("stopping", model.GameState);

        // FinishGame returns to idle, shows the given message, and hides the path.
        model.FinishGame("Conexão cancelada.");
        Assert.Equal(("idle", "Desconectado", "Conexão cancelada."), (model.GameState, model.StatusLabel, model.GameMessage));
        Assert.False(model.ShowPath);
    }

    [Fact]
    public void RelaysAreKeptByIdAndTheOneInUseStays()
    {
        var model = Ready();
        // The first relay is selected by default, labelled "city · country".
        Assert.Equal("São Paulo · Brasil", model.SelectedRelay!.Label);
        model.SelectedRelay = model.Relays[1];
        // Setting null keeps the previous choice.
        model.SelectedRelay = null;
        Assert.Equal("us", model.SelectedRelay!.Id);
        // The selection follows the id into the new list. A blank city leaves only the country.
        model.ApplyRelays(Json("[{\"id\":\"us\",\"country_code\":\"US\",\"city\":\" \"},{\"id\":\"br\",\"country_code\":\"BR\"}]"));
        Assert.Equal(("us", "Estados Unidos"), (model.SelectedRelay!.Id, model.SelectedRelay.Label));
        // When the selected id vanishes, the selection moves to a relay that remains, here the
        // only one.
        model.ApplyRelays(Json("[{\"id\":\"br\",\"country_code\":\"BR\"}]"));
        Assert.Equal("br", model.SelectedRelay!.Id);

        model.StartGame();
        var inUse = model.SelectedRelay;
        // During a game the relay in use stays selected as the same object and is kept in the list
        // after the new ones.
        model.ApplyRelays(Json("[{\"id\":\"ar\",\"country_code\":\"AR\"}]"));
        Assert.Same(inUse, model.SelectedRelay);
        Assert.Equal(new[] { "ar", "br" }, model.Relays.Select(r => r.Id));
    }

    [Fact]
    public void ConnectionRolesComeFromTheSavedFileAndStayDistinct()
    {
        string file = Path.Combine(Setup.Folder, "CysaTia", "connections.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Home "b" exists, but backup "gone" matches no adapter.
        File.WriteAllText(file, "{\"schema\":1,\"enabled\":true,\"home\":\"b\",\"backup\":\"gone\"}");
        var model = new Presentation(false);
        model.InitializeConnectionPreferences();
        model.ApplyAccess(Access("paid"));
        model.SetConnections([Adapter("a"), Adapter("b")]);
        Assert.Equal("b", model.GameAdapter);
        // The missing backup leaves fallback off and shows a placeholder label.
        Assert.False(model.FallbackEnabled);
        Assert.Equal("Conexão selecionada — desconectada", model.BackupConnection!.Label);

        model.BackupConnection = model.BackupConnections.Single(c => c.Id == "a");
        Assert.True(model.FallbackEnabled);
        Assert.Equal("a", model.GameBackup);
        // Choosing the current backup as home swaps the roles, so home and backup stay distinct,
        // and the swap is saved.
        model.HomeConnection = model.HomeConnections.Single(c => c.Id == "a");
        Assert.Equal(("a", "b"), (model.GameAdapter, model.GameBackup));
        using (var saved = JsonDocument.Parse(File.ReadAllText(file)))
            Assert.Equal("{\"schema\":1,\"enabled\":true,\"home\":\"a\",\"backup\":\"b\"}", saved.RootElement.GetRawText());

        // Turning fallback off clears the backup the game would use.
        model.FallbackEnabled = false;
        Assert.Equal("", model.GameBackup);
        // With one adapter, fallback cannot be turned on, and the two-connections notice shows.
        model.SetConnections([Adapter("a")]);
        Assert.True(model.ShowTwoConnectionsRequired);
        model.FallbackEnabled = true;
        Assert.False(model.FallbackEnabled);

        // An unknown home falls back to the first adapter. A backup name with a control character
        // gives no backup.
        File.WriteAllText(file, "{\"schema\":1,\"enabled\":true,\"home\":\"x\",\"backup\":\"bad\\u0001\"}");
        var other = new Presentation(false);
        other.InitializeConnectionPreferences();
        other.SetConnections([Adapter("a"), Adapter("b")]);
        Assert.Equal(("a", ""), (other.GameAdapter, other.GameBackup));
    }

    [Fact]
    public void PagesOtherThanSettingsNeedAnAccount()
    {
        var model = new Presentation(false);
        // Without an account, only settings opens; other pages keep the login.
        Assert.True(model.ShowLogin);
        model.Navigate("account");
        Assert.True(model.ShowLogin);
        model.Navigate("settings");
        Assert.Equal((true, false, true), (model.ShowSettings, model.ShowLogin, model.ShowShell));
        model.ApplyAccess(Access("paid"));
        model.Navigate("connections");
        Assert.True(model.ShowConnections);
        // An unknown page name leaves the current page shown.
        model.Navigate("elsewhere");
        Assert.True(model.ShowConnections);
        model.SignOut();
        Assert.Equal((true, false), (model.ShowLogin, model.HasAccount));
    }

    [Fact]
    public void PreviewSignsInWithoutTheAccountService()
    {
        // Preview mode starts in the shell, signs in from a provider name alone, offers two
        // connections, and toggling shows Conectado.
        var model = new Presentation(true);
        Assert.True(model.ShowShell);
        model.SignOut();
        Assert.True(model.ShowLogin);
        model.SignIn("Google");
        Assert.Equal((true, "Conectado com Google"), (model.ShowOverview, model.ProviderLabel));
        Assert.Equal(2, model.Connections.Count);
        model.ToggleConnection();
        Assert.Equal("Conectado", model.StatusLabel);
    }
}
