/*
 * Holds the whole state of the Windows window behind a single INotifyPropertyChanged object:
 * account access, linked computers, relays, detected games, network connections with home and
 * backup roles, and the live game session. Outside code pushes data in through the Apply, Set and
 * GameEvent methods. Nearly every change ends in Refresh, which tells bindings to reread every
 * property, so computed properties need no notifications of their own. GameBusy is set by
 * StartGame and cleared only by FinishGame; while it is set, most selections and lists ignore
 * changes. Connection roles are loaded and saved only after InitializeConnectionPreferences has
 * run.
 */
namespace CysaTia.Windows;

public sealed class Presentation : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Fallback settings can be edited only when no game session and no account operation is
    /// running.
    /// </summary>
    public bool CanConfigureFallback => !GameBusy && !AccountBusy;
    public bool CanEnableFallback => CanConfigureFallback && HasAvailableFallbackPair;
    public bool ShowTwoConnectionsRequired => Connections.Count < 2;
    /// <summary>
    /// During a session that started with fallback on, the backup section stays visible even if
    /// fewer than two connections remain, so the frozen choice can still be seen.
    /// </summary>
    public bool ShowBackupConfiguration => Connections.Count >= 2 || (GameBusy && activeFallback);
    public string TwoConnectionsRequired => L.T("Foram detectadas menos de duas conexões de internet.");
    public string GameAdapter => HomeConnection?.Id ?? "";
    public string GameBackup => FallbackEnabled ? BackupConnection?.Id ?? "" : "";
    public bool HasAvailablePrimary => Connections.Any(c => c.Adapter.Id == homeId);
    /// <summary>
    /// Roles are valid only when both ids are set and differ. They do not have to be present right
    /// now; HasAvailableFallbackPair adds that check.
    /// </summary>
    public bool HasValidConnectionRoles => homeId != "" && backupId != "" && homeId != backupId;
    /// <summary>
    /// For example, with home "A", backup "B" and only adapter A connected, the roles are valid but
    /// no pair is available, so FallbackEnabled reads false outside a session.
    /// </summary>
    public bool HasAvailableFallbackPair => HasValidConnectionRoles && HasAvailablePrimary && Connections.Any(c => c.Adapter.Id == backupId);
    public bool ShowInvalidConnectionRoles => FallbackEnabled && !HasValidConnectionRoles;
    public System.Collections.Generic.IReadOnlyList<ConnectionChoice> HomeConnections => Choices(homeId);
    /// <summary>
    /// The current home id is removed from the backup list, so one adapter cannot be offered for
    /// both roles.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ConnectionChoice> BackupConnections => Choices(backupId).Where(c => c.Id != homeId).ToArray();

    private string homeId = "", backupId = "";

    /// <summary>
    /// Builds one choice per current connection. If the selected id is not among them, it appends a
    /// placeholder with that id and a disconnected label, so a saved selection still has a matching
    /// item after its adapter disappears.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ConnectionChoice> Choices(string selected)
    {
        var values = Connections.Select(c => new ConnectionChoice(c.Adapter.Id, c.Name)).ToList();
        if (selected != "" && !values.Any(c => c.Id == selected))
        {
            values.Add(new ConnectionChoice(
                selected,
                L.T("Conexão selecionada — desconectada")
            ));
        }
        return values;
    }

    public ConnectionChoice? HomeConnection
    {
        // Because HomeConnections holds the placeholder, this returns an entry whenever homeId is
        // non-empty, even if that adapter is gone.
        get => HomeConnections.FirstOrDefault(c => c.Id == homeId);
        set
        {
            // Ignores changes while locked, null values, and reselecting the current home.
            if (!CanConfigureFallback || value == null || value.Id == homeId) return;
            homeId = value.Id;
            // Keeps the roles distinct. With home A and backup B, choosing B as home sets home to
            // B and moves backup to the first other connection, A. With no other connection,
            // backup becomes empty.
            if (backupId == homeId)
                backupId = Connections.FirstOrDefault(c => c.Adapter.Id != homeId)?.Adapter.Id ?? "";
            // This does nothing until InitializeConnectionPreferences has assigned the saver.
            SaveConnectionPreferences?.Invoke();
            Refresh();
        }
    }

    public ConnectionChoice? BackupConnection
    {
        get => BackupConnections.FirstOrDefault(c => c.Id == backupId);
        set
        {
            // A home id is rejected here as well as being filtered out of BackupConnections.
            if (!CanConfigureFallback || value == null || value.Id == homeId || value.Id == backupId) return;
            backupId = value.Id;
            SaveConnectionPreferences?.Invoke();
            Refresh();
        }
    }

    /// <summary>
    /// Fills only empty or clashing roles: home becomes the first connection, and backup the first
    /// connection that is not home. With one connection, backup stays empty and the roles are
    /// invalid. A non-empty home whose adapter is absent is left as it is, so saved ids survive
    /// unplugging.
    /// </summary>
    private void ReconcileConnectionRoles()
    {
        // Skipped during a session, so the roles stay as they were when the session started.
        if (GameBusy) return;
        if (homeId == "") homeId = Connections.FirstOrDefault()?.Adapter.Id ?? "";
        if (backupId == "" || backupId == homeId)
            backupId = Connections.FirstOrDefault(c => c.Adapter.Id != homeId)?.Adapter.Id ?? "";
    }

    /// <summary>
    /// Null until InitializeConnectionPreferences runs. Every caller uses ?.Invoke, so earlier
    /// changes are not saved.
    /// </summary>
    internal System.Action? SaveConnectionPreferences;

    /// <summary>
    /// Loads the saved roles first, then installs the saver, so a save cannot run before the stored
    /// values are read.
    /// </summary>
    internal void InitializeConnectionPreferences()
    {
        string file = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CysaTia", "connections.json");
        // Any failure here, such as a missing file, bad JSON, a missing property or a wrong value
        // type, is swallowed and the current values are kept.
        try
        {
            // Reading FileInfo.Length throws when the file is absent, which the catch absorbs.
            // Files over 4096 bytes are not parsed.
            if (new System.IO.FileInfo(file).Length <= 4096)
            {
                using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file));
                var root = document.RootElement;
                // Only schema 1 is read; a file with any other schema number is ignored.
                if (root.GetProperty("schema").GetInt32() == 1)
                {
                    string primary = root.GetProperty("home").GetString() ?? "";
                    string secondary = root.GetProperty("backup").GetString() ?? "";
                    // If either id fails validation, neither id nor the enabled flag is applied.
                    if (ValidAdapterId(primary) && ValidAdapterId(secondary))
                    {
                        homeId = primary;
                        backupId = secondary;
                        // Writes the backing field directly, skipping the setter's
                        // CanEnableFallback check and its save. The getter still requires an
                        // available pair.
                        fallbackEnabled = root.GetProperty("enabled").GetBoolean();
                    }
                }
            }
        }
        catch (System.Exception) { }

        // The lambda reads the fields each time it is invoked, so it always saves the current
        // roles and flag. A failed save is reported through Notice.
        SaveConnectionPreferences = () =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
                // Writes to a temporary file first and then moves it over the target with
                // overwrite, so the target is replaced in one step.
                string temporary = file + ".tmp";
                System.IO.File.WriteAllText(temporary,
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        schema = 1,
                        enabled = fallbackEnabled,
                        home = homeId,
                        backup = backupId
                    }));
                System.IO.File.Move(temporary, file, true);
            }
            catch (System.Exception) { Notice = "Não foi possível salvar a preferência de conexões."; }
        };
    }

    /// <summary>
    /// An empty id passes, so a file with empty ids loads as unset roles, which
    /// ReconcileConnectionRoles can fill later.
    /// </summary>
    private static bool ValidAdapterId(string id) =>
        id.Length <= 128 &&
        !id.Any(char.IsControl);
    public System.Collections.Generic.IReadOnlyList<DeviceRow> Devices { get; private set; } =
        System.Array.Empty<DeviceRow>();
    public bool DevicesLoaded { get; private set; }
    public bool AccountBusy { get; set; }
    public bool CanManageDevices => HasAccount && !AccountBusy && !GameBusy;
    /// <summary>
    /// Binding is offered only after the list has loaded and no entry is marked as this PC.
    /// </summary>
    public bool CanBindDevice => CanManageDevices && DevicesLoaded && !Devices.Any(d => d.ThisPC);
    /// <summary>
    /// Not loaded, loaded but empty, and a count each get their own message.
    /// </summary>
    public string DevicesMessage => L.T(!DevicesLoaded ? "Atualize a lista para consultar seus computadores."
        : Devices.Count == 0 ? "Nenhum computador vinculado. Este PC será vinculado ao conectar o jogo."
        : L.F("{0} computador(es) vinculado(s)", Devices.Count));
    public string DevicePolicy => L.T(role == "admin"
        ? "Administrador: sem cotas por conta de computadores e tempo de jogo."
        : "Até 10 computadores vinculados. O acesso e o saldo do trial são compartilhados pela conta; o servidor aplica os limites de uso.");

    /// <summary>
    /// Every element needs string id and name properties and a boolean this_pc, or the call throws.
    /// Devices is assigned only after ToArray finishes, so a throw leaves the old list. Sorting
    /// descending on ThisPC puts this PC first, then the rest by name.
    /// </summary>
    public void ApplyDevices(System.Text.Json.JsonElement devices, string hostname)
    {
        Devices = devices.EnumerateArray()
            .Select(d => new DeviceRow(
                d.GetProperty("id").GetString()!,
                d.GetProperty("name").GetString()!,
                d.GetProperty("this_pc").GetBoolean(),
                hostname))
            .OrderByDescending(d => d.ThisPC).ThenBy(d => d.Name).ToArray();
        DevicesLoaded = true;
        Refresh();
    }

    /// <summary>
    /// Raises no notification itself; its caller refreshes.
    /// </summary>
    private void ClearDevices()
    {
        Devices = System.Array.Empty<DeviceRow>();
        DevicesLoaded = false;
    }
    public System.Collections.Generic.IReadOnlyList<RelayChoice> Relays { get; private set; } =
        System.Array.Empty<RelayChoice>();

    private RelayChoice? selectedRelay;
    /// <summary>
    /// Locked during a session. Null is accepted only when the relay list is empty, so clearing a
    /// list box cannot drop a valid selection.
    /// </summary>
    public RelayChoice? SelectedRelay
    {
        get => selectedRelay;
        set
        {
            if (GameBusy) return;
            // && binds tighter than ||, so this reads (value == null && Relays.Count > 0) || value
            // == selectedRelay.
            if (value == null && Relays.Count > 0 || value == selectedRelay) return;
            selectedRelay = value;
            Refresh();
        }
    }

    private ConnectionRow? selectedConnection;
    public System.Collections.Generic.IReadOnlyList<ConnectionRow> Connections { get; private set; } =
        System.Array.Empty<ConnectionRow>();

    /// <summary>
    /// Unlike SelectedRelay, this accepts null.
    /// </summary>
    public ConnectionRow? SelectedConnection
    {
        get => selectedConnection;
        set
        {
            if (GameBusy) return;
            selectedConnection = value;
            Refresh();
        }
    }

    public System.Collections.Generic.IReadOnlyList<GameChoice> Games { get; private set; } =
        System.Array.Empty<GameChoice>();
    private GameChoice? selectedGame;
    public GameChoice? SelectedGame
    {
        get => selectedGame;
        set
        {
            if (GameBusy) return;
            selectedGame = value;
            Refresh();
        }
    }
    /// <summary>
    /// Only StartGame sets this to true and only FinishGame sets it back to false.
    /// </summary>
    public bool GameBusy { get; private set; }
    public bool CanSelectGame => HasAccount && !GameBusy;
    /// <summary>
    /// The code uses the states idle, starting, waiting, ready, playing and stopping.
    /// </summary>
    private string gameState = "idle";
    public string GameState => gameState;
    private string gameMessage = "";
    public string GameMessage
    {
        // The message is stored untranslated and translated on each read, so a language change
        // shows it in the new language after Refresh.
        get => L.T(gameMessage);
        private set => gameMessage = value;
    }
    public bool ShowGameMessage => GameMessage.Length > 0;
    private string pathLabel = "";
    public string PathLabel
    {
        get => L.T(pathLabel);
        private set => pathLabel = value;
    }
    public bool ShowPath => GameBusy && PathLabel.Length > 0;

    /// <summary>
    /// Turns server rows into choices labelled "city · country", or just the country when the city
    /// is missing or blank. For example, code "br" with city "Recife" becomes "Recife · Brasil".
    /// Codes other than BR and US are shown as given. A missing id or country_code throws.
    /// </summary>
    public void ApplyRelays(System.Text.Json.JsonElement rows)
    {
        var relays = new System.Collections.Generic.List<RelayChoice>();
        foreach (var row in rows.EnumerateArray())
        {
            string id = row.GetProperty("id").GetString()!;
            string country = row.GetProperty("country_code").GetString()!;
            country = country.ToUpperInvariant() switch { "BR" => "Brasil", "US" => "Estados Unidos", _ => country };
            string city = row.TryGetProperty("city", out var value) ? value.GetString() ?? "" : "";
            relays.Add(new RelayChoice(id, string.IsNullOrWhiteSpace(city) ? country : city + " · " + country));
        }
        // During a session the selected relay object is kept: it replaces the entry with the same
        // id, or is appended if the server no longer lists it, so the locked selection still
        // appears in the list.
        if (GameBusy && selectedRelay != null)
        {
            int existing = relays.FindIndex(r => r.Id == selectedRelay.Id);
            if (existing >= 0) relays[existing] = selectedRelay; else relays.Add(selectedRelay);
        }
        Relays = relays;
        if (!GameBusy)
            selectedRelay = relays.FirstOrDefault(r => r.Id == selectedRelay?.Id) ?? relays.FirstOrDefault();
        Refresh();
        // Raised after the full refresh, so the selection is read again after the new Relays list.
        Changed(nameof(SelectedRelay));
    }

    /// <summary>
    /// A game stays selected only if an entry with the same Pid and Executable is still present.
    /// Otherwise the selection becomes null rather than the first game.
    /// </summary>
    public void SetGames(System.Collections.Generic.IEnumerable<GameChoice> games)
    {
        if (GameBusy) return;
        Games = games.ToArray();
        selectedGame = Games.FirstOrDefault(g => g.Pid == selectedGame?.Pid &&
            g.Executable == selectedGame?.Executable);
        Refresh();
    }

    /// <summary>
    /// Preview mode never starts a session here, and CanConnect must hold.
    /// </summary>
    public void StartGame()
    {
        if (IsPreview || !CanConnect) return;
        // The backup choice is frozen here for the whole session, and FallbackEnabled reads this
        // copy while GameBusy.
        activeFallback = FallbackEnabled;
        // The unprotected-connection count belongs to the previous session and starts again from
        // zero.
        directEstablished = 0;
        GameBusy = true;
        gameState = "starting";
        connectedAt = null;
        connected = false;
        GameMessage = "Preparando conexão. Autorize a captura na confirmação do Windows.";
        Refresh();
    }

    public void GameEvent(string name)
    {
        // Events are ignored when no session is running. While stopping, only the three stop and
        // loss events get through, so late progress events cannot move the state backward.
        if (!GameBusy || gameState == "stopping" && name != "relay_lost" &&
            name != "redirect_stopping_wait_for_game_exit" && name != "stop_requested") return;
        // Unknown names match no case but still cause a Refresh.
        switch (name)
        {
            case "waiting_for_game": gameState = "waiting";
                GameMessage = "Abra o jogo para continuar. Ele será identificado automaticamente."; break;
            case "game_process_restarting":
                // A restarted game process starts with no unprotected connections counted and no
                // connected time.
                directEstablished = 0;
                gameState = "waiting"; connected = false; connectedAt = null;
                GameMessage = "Aguardando o jogo concluir a inicialização…"; break;
            case "game_process_replaced": gameState = "starting"; connected = false;
                GameMessage = "Preparando a conexão após a inicialização do jogo…"; break;
            case "game_restart_timeout":
            // These events leave gameState and GameBusy unchanged; the session stays busy until
            // FinishGame.
            case "game_restart_limit": connected = false;
                GameMessage = "O jogo foi encerrado durante a inicialização. Abra o jogo e conecte novamente."; break;
            case "game_detected": gameState = "starting"; GameMessage = "Preparando conexão…"; break;
            case "access_checking": GameMessage = "Verificando seu acesso…"; break;
            case "device_binding": GameMessage = "Vinculando este computador à sua conta…"; break;
            case "relay_authorizing": GameMessage = "Autorizando conexão do jogo…"; break;
            case "relay_connecting": GameMessage = "Conectando ao servidor pela internet selecionada…"; break;
            case "capture_starting": GameMessage = "Preparando captura do jogo…"; break;
            // Connected becomes true, but the timer stays unset until the first game_flow.
            case "redirect_ready": gameState = "ready"; connected = true; connectedAt = null;
                GameMessage = "Pronto. Entre na partida para abrir uma nova conexão pelo CysaTia. Conexões já abertas continuam no caminho anterior."; break;
            // game_flow counts only from ready or playing. ??= keeps the first timestamp, so
            // Duration measures from the first flow and later flows do not restart it.
            case "game_flow" when gameState is "ready" or "playing":
                connectedAt ??= System.DateTimeOffset.UtcNow;
                gameState = "playing"; GameMessage = "Seu jogo está conectado ao CysaTia."; break;
            case "stop_requested":
            case "redirect_stopping_wait_for_game_exit":
                gameState = "stopping"; connected = false; connectedAt = null;
                GameMessage = "Conexão encerrada. Feche a janela do Tibia para liberar a captura."; break;
            // Path events change only the label, which ShowPath displays during a session.
            case "path_fixed": PathLabel = "Internet da casa · backup desativado"; break;
            case "path_home": PathLabel = "Internet da casa"; break;
            case "path_backup": PathLabel = "Backup pelo celular"; break;
            // Like relay_lost, this moves to stopping but keeps GameBusy set until FinishGame.
            case "selected_interface_lost":
                gameState = "stopping"; connected = false; connectedAt = null;
                GameMessage = "A internet selecionada foi desconectada. O backup está desativado. Feche o jogo para conectar novamente."; break;
            case "relay_lost":
                gameState = "stopping"; connected = false; connectedAt = null;
                GameMessage = "A conexão com o relay caiu. Feche o jogo e conecte novamente. Verifique suas conexões de internet."; break;
            case "renewal_blocked": GameMessage = "Não foi possível renovar o acesso. Novas conexões protegidas estão bloqueadas e podem seguir diretamente pela internet; as já aceitas permanecem até terminarem."; break;
            case "renewal_retry": GameMessage = "A renovação está temporariamente indisponível. A conexão atual será preservada enquanto válida."; break;
            case "relay_renewed": GameMessage = "Acesso renovado. As conexões existentes foram preservadas."; break;
        }
        Refresh();
    }

    /// <summary>
    /// Ends the session. activeFallback is left as it is, but the getter ignores it once GameBusy
    /// is false.
    /// </summary>
    public void FinishGame(string message)
    {
        directEstablished = 0;
        GameBusy = false;
        connected = false;
        connectedAt = null;
        PathLabel = "";
        gameState = "idle";
        GameMessage = message;
        Refresh();
    }

    /// <summary>
    /// Moves to stopping without checking GameBusy and without clearing it, so the session still
    /// waits for FinishGame.
    /// </summary>
    public void GameCommunicationLost()
    {
        gameState = "stopping";
        connected = false;
        connectedAt = null;
        GameMessage = "A comunicação com a captura foi interrompida. Feche o jogo; aguardando a liberação da captura.";
        Refresh();
    }
    public bool CanRedeemInvitation => HasAccount && !IsPreview && !AccountBusy;

    public System.Collections.Generic.IReadOnlyList<LanguageChoice> Languages => L.Languages;
    public LanguageChoice SelectedLanguage
    {
        // First throws if L.Code matches no listed language.
        get => Languages.First(l => l.Code == L.Code);
        set { if (value != null && value.Code != L.Code) L.Apply(value.Code, !IsPreview); }
    }

    private string diagnosticMessage = "Pronto para verificar.";
    public string DiagnosticMessage
    {
        get => L.T(diagnosticMessage);
        set { diagnosticMessage = value; Changed(nameof(DiagnosticMessage)); }
    }

    private string updateMessage = "Atualizações online ainda não configuradas.";
    public string UpdateMessage
    {
        get => L.T(updateMessage);
        set { updateMessage = value; Changed(nameof(UpdateMessage)); }
    }

    private string diagnosticFile = "";
    public string DiagnosticFile
    {
        get => diagnosticFile;
        set { diagnosticFile = value; Refresh(); }
    }
    public bool HasDiagnosticFile => diagnosticFile.Length > 0;
    public bool CanSendDiagnostic => IsPreview || HasAccount && !AccountBusy;

    /// <summary>
    /// Each relay, connection and device row refreshes its own text first, then a single full
    /// Refresh runs.
    /// </summary>
    public void RefreshLanguage()
    {
        foreach (var relay in Relays)
        {
            relay.RefreshLanguage();
        }

        foreach (var connection in Connections)
        {
            connection.RefreshLanguage();
        }

        foreach (var device in Devices)
        {
            device.RefreshLanguage();
        }

        Refresh();
    }

    public string EnvironmentLabel => L.T("CysaTia para Windows");
    public string ProductVersion => typeof(Presentation).Assembly.GetName().Version?.ToString(3) ?? "—";
    public string VersionLabel => L.F("CysaTia para Windows · {0}", ProductVersion);
    string tier = "", status = "", role = "";
    bool trialEnabled;
    System.DateTimeOffset? promoUntil;
    public bool IsPreview { get; }
    public bool HasAccount { get; private set; }
    public string AccountID { get; private set; } = "";
    public bool ShowLive => !IsPreview;
    /// <summary>
    /// The condition is (IsPreview || GameBusy). During a session, the button stays usable except
    /// while stopping. Outside one, starting needs no account operation running, access, a relay
    /// and, when fallback is on, valid roles.
    /// </summary>
    public bool CanConnect => IsPreview || GameBusy
        ? IsPreview || gameState != "stopping"
        : !AccountBusy && HasAccess && SelectedRelay != null &&
          (!FallbackEnabled || HasValidConnectionRoles);

    /// <summary>
    /// A null promoUntil compares false, so promotional access needs a known future end. A trial
    /// needs to be enabled and have a positive balance.
    /// </summary>
    public bool HasAccess => IsPreview || HasAccount && (
        status is "paid" or "admin" ||
        status == "promotional" && promoUntil > System.DateTimeOffset.UtcNow ||
        status == "trial" && trialEnabled && remaining > 0);
    public bool ShouldOfferSubscription => IsPreview || HasAccount && status is not ("paid" or "admin") && role != "admin";
    /// <summary>
    /// The "or" patterns bind to status, so this means HasAccount &amp;&amp; status is one of the
    /// three values.
    /// </summary>
    public bool ShowTrialPolicy => IsPreview || HasAccount && status is "trial" or "daily_limit" or "expired";

    public string AccessHeading => L.T(IsPreview ? "Seu período de teste" :
        status switch
        {
            "admin" => "Administrador",
            "paid" => "Assinatura ativa",
            "trial" => "Seu período de teste",
            "daily_limit" => "Você usou o tempo de hoje",
            "expired" => "Continue com CysaTia",
            "promotional" => "Acesso promocional ativo",
            _ => "Seu acesso"
        });

    /// <summary>
    /// entered is true only on the change from no account to an account, so the page and notice
    /// reset only then; later access updates keep the user's page. A negative balance becomes 0.
    /// Trial day is clamped to 1 to 3, with null giving 1, so 5 becomes 3. Only the exact lowercase
    /// second provider name selects it; anything else shows the default.
    /// </summary>
    public void SetAccount(string plan, string accessStatus, int seconds, int? day,
        string accountRole = "user", bool enabled = false, System.DateTimeOffset? promotion = null,
        string authProvider = "apple")
    {
        bool entered = !HasAccount;
        HasAccount = true;
        tier = plan;
        status = accessStatus;
        role = accountRole;
        trialEnabled = enabled;
        promoUntil = promotion;
        remaining = System.Math.Max(0, seconds);
        trialDay = System.Math.Clamp(day ?? 1, 1, 3);
        shell = true;
        provider = authProvider == "google" ? "Google" : "Apple";
        if (entered)
        {
            page = "overview";
            Notice = "";
        }
        Refresh();
    }

    /// <summary>
    /// account_id, tier, status, remaining_seconds, role and trial_enabled are required, and a
    /// missing one throws. trial_day is used only when numeric, promo_until only when a string, and
    /// a null auth_provider falls back to the default.
    /// </summary>
    public void ApplyAccess(System.Text.Json.JsonElement access)
    {
        AccountID = access.GetProperty("account_id").GetString()!;
        string plan = access.GetProperty("tier").GetString()!;
        string accessStatus = access.GetProperty("status").GetString()!;
        int seconds = access.GetProperty("remaining_seconds").GetInt32();
        int? day = access.TryGetProperty("trial_day", out var trialDay) && trialDay.ValueKind == System.Text.Json.JsonValueKind.Number
            ? trialDay.GetInt32() : null;
        string accountRole = access.GetProperty("role").GetString()!;
        bool enabled = access.GetProperty("trial_enabled").GetBoolean();
        System.DateTimeOffset? promotion = access.TryGetProperty("promo_until", out var promoUntilElement) && promoUntilElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? promoUntilElement.GetDateTimeOffset() : null;
        string authProvider = access.TryGetProperty("auth_provider", out var providerElement) ? providerElement.GetString() ?? "apple" : "apple";
        SetAccount(plan, accessStatus, seconds, day, accountRole, enabled, promotion, authProvider);
    }

    public bool ConnectionsLoading { get; set; }
    private string connectionsError = "";
    public string ConnectionsError
    {
        get => L.T(connectionsError);
        set => connectionsError = value;
    }
    public bool CanRefreshConnections => !ConnectionsLoading;
    public bool ShowConnectionsMessage => Connections.Count == 0;
    /// <summary>
    /// Shown in order of priority: an error, then loading, then the empty-list hint.
    /// </summary>
    public string ConnectionsMessage => L.T(ConnectionsError != ""
        ? ConnectionsError
        : ConnectionsLoading
            ? "Identificando suas conexões…"
            : "Conecte-se à internet. Suas conexões aparecerão aqui.");

    /// <summary>
    /// During a session, the row whose Key matches the selected connection is reused as the same
    /// instance. The other rows are rebuilt with the current hideIP value. Outside a session, the
    /// selection is matched again by Id and falls back to the first row.
    /// </summary>
    internal void SetConnections(System.Collections.Generic.IEnumerable<AdapterSnapshot> adapters)
    {
        Connections = adapters.Select(a => GameBusy && selectedConnection?.Adapter.Key == a.Key
            ? selectedConnection
            : new ConnectionRow(a, hideIP)).ToArray();
        if (!GameBusy)
            selectedConnection = Connections.FirstOrDefault(c => c.Adapter.Id == selectedConnection?.Adapter.Id) ??
                Connections.FirstOrDefault();
        // Runs after Connections is replaced, so empty roles are filled from the new list. It does
        // nothing during a session.
        ReconcileConnectionRoles();
        Refresh();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    string page = "overview", provider = "Apple", notice = "";
    object[] noticeArgs = System.Array.Empty<object>();
    bool shell;

    /// <summary>
    /// In preview the shell shows at once, with one relay and two sample adapters, so the window
    /// fills without network or account data. Through SetConnections, the first adapter becomes
    /// home and the second becomes backup.
    /// </summary>
    public Presentation(bool preview)
    {
        IsPreview = preview;
        shell = preview;
        if (preview)
        {
            Relays = new[]
            {
                new RelayChoice("br-1", "Brasil")
            };
            selectedRelay = Relays[0];
            SetConnections(new[]
            {
                new AdapterSnapshot("preview-ethernet", "Ethernet",
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, 1, 1,
                    new[] { System.Net.IPAddress.Parse("192.0.2.24"), System.Net.IPAddress.Parse("2001:db8::24") }),
                new AdapterSnapshot("preview-wifi", "Wi-Fi",
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211, 2, 2,
                    new[] { System.Net.IPAddress.Parse("198.51.100.18") })
            });
            // Indexes follow the order passed to SetConnections.
            Connections[0].SetIdentity(new PublicIdentity("192.0.2.24", "Provedor de demonstração"));
            Connections[1].SetIdentity(new PublicIdentity("198.51.100.18", "Provedor de demonstração"));
        }
    }

    public bool ShowLogin => !shell;
    public bool ShowShell => shell;
    public bool CanNavigate => IsPreview || HasAccount;
    public bool ShowOverview => page == "overview";
    public bool ShowConnections => page == "connections";
    public bool ShowAccount => page == "account";
    public bool ShowSettings => page == "settings";
    /// <summary>
    /// page is only ever set to the four names Navigate accepts, so the default covers "overview".
    /// </summary>
    public string PageTitle => L.T(page switch
    {
        "connections" => "Conexões",
        "account" => "Minha conta",
        "settings" => "Configurações",
        _ => "Visão geral"
    });
    public string AccountLabel => L.T(IsPreview ? "Conta de demonstração" : HasAccount ? L.F("Conta {0}", provider) : "Nenhuma conta conectada");
    public string PlanLabel => L.T(IsPreview ? "Gratuito" : !HasAccount ? "Entre para acessar sua conta" : role == "admin" || tier == "admin" ? "Administrador" : tier == "subscriber" ? "Assinante" : "Gratuito");
    public string Provider => L.T(provider);
    public string ProviderLabel => L.T(L.F("Conectado com {0}", provider));

    bool connected = false;
    System.DateTimeOffset? connectedAt;
    public bool Connected => connected;
    /// <summary>
    /// Only preview mode lets connections change, and only while not connected.
    /// </summary>
    public bool CanChangeConnections => IsPreview && !connected;
    public string ConnectionTitle => L.T(HasAccess ? "Pronto para começar" : AccessHeading);

    public string ConnectionDetail => L.T(IsPreview ? "Dia 1 de 3 · saldo de 30 min 00 s"
        : !HasAccount ? ""
        : status switch
        {
            "trial" => L.F("Dia {0} de 3 · saldo de {1} min {2:00} s", trialDay, remaining / 60, remaining % 60),
            "paid" or "admin" => "Sua conta tem acesso ao CysaTia.",
            "daily_limit" => "Volte no próximo período ou assine para continuar.",
            "expired" => "Seu teste terminou. Assine para continuar jogando com proteção.",
            "promotional" => promoUntil is { } until
                ? L.F("Acesso liberado até {0}", until.ToLocalTime().ToString("g", L.Culture))
                : "Entre novamente para verificar seu acesso.",
            _ => ""
        });

    /// <summary>
    /// During a real session the button means cancel while waiting or starting, close the game
    /// while stopping, and disconnect otherwise.
    /// </summary>
    public string ConnectLabel => L.T(!IsPreview && GameBusy
        ? (gameState is "waiting" or "starting" ? "Cancelar" : gameState == "stopping" ? "Feche o jogo" : "Desconectar jogo")
        : connected ? "Desconectar jogo" : "Conectar jogo");

    /// <summary>
    /// Protection warnings take priority over the game state, so partial protection shows even
    /// while playing.
    /// </summary>
    public string StatusLabel => L.T(
        HasUnprotectedConnections ? "Proteção parcial" :
        ShowProtectionWarning ? "Acesso encerrado" :
        !IsPreview && GameBusy
            ? gameState switch
            {
                "waiting" => "Aguardando jogo",
                "starting" => "Conectando",
                "ready" => "Aguardando jogo",
                "playing" => "Conectado",
                _ => "Desconectando"
            }
            : connected ? "Conectado" : "Desconectado");

    public string Duration
    {
        get
        {
            if (IsPreview) return connected ? "00:12:48" : "—";
            if (connectedAt is not { } started) return "—";
            return (System.DateTimeOffset.UtcNow - started).ToString(@"hh\:mm\:ss");
        }
    }

    int remaining;
    int? trialDay;

    /// <summary>
    /// Formats notice with its arguments on each read. The setter clears the arguments and raises
    /// only Notice and HasNotice.
    /// </summary>
    public string Notice
    {
        get => L.F(notice, noticeArgs);
        set { notice = value; noticeArgs = System.Array.Empty<object>(); Changed(nameof(Notice)); Changed(nameof(HasNotice)); }
    }

    /// <summary>
    /// Keeps the format and arguments separately, so the text is formatted at each read.
    /// </summary>
    public void SetNotice(string format, params object[] args)
    {
        notice = format;
        noticeArgs = args;
        Refresh();
    }
    public bool HasNotice => !string.IsNullOrWhiteSpace(notice);

    bool hideIP;
    /// <summary>
    /// Pushes the value into the existing rows. Rows created later in SetConnections take it from
    /// hideIP.
    /// </summary>
    public bool HideIP
    {
        get => hideIP;
        set
        {
            hideIP = value;
            Changed(nameof(HideIP));
            foreach (var connection in Connections) connection.Hide(value);
        }
    }
    bool fallbackEnabled, activeFallback;
    public bool FallbackEnabled
    {
        // During a session this returns the frozen choice. Otherwise the stored preference counts
        // only while both adapters are available, so it comes back when they reconnect.
        get => GameBusy ? activeFallback : fallbackEnabled && HasAvailableFallbackPair;
        set
        {
            // Enabling needs CanEnableFallback. Disabling is allowed whenever no session is
            // running. A value that is already set returns early without saving.
            if (GameBusy || (value && !CanEnableFallback) || fallbackEnabled == value) return;
            fallbackEnabled = value;
            ReconcileConnectionRoles();
            SaveConnectionPreferences?.Invoke();
            Refresh();
        }
    }

    public void Navigate(string target)
    {
        // Any other page name is ignored.
        if (target is not ("overview" or "connections" or "account" or "settings")) return;
        // Settings can be opened without an account, and since shell becomes true it can be opened
        // from the login screen too.
        if (!CanNavigate && target != "settings") return;
        page = target;
        shell = true;
        Notice = "";
        Refresh();
    }

    public void SignIn(string name)
    {
        // Only the two known provider names are accepted. Outside preview this only sets a notice
        // and signs nobody in.
        if (name is not ("Apple" or "Google")) return;
        if (IsPreview)
        {
            provider = name;
            shell = true;
            page = "overview";
            Notice = "";
            Refresh();
            return;
        }

        SetNotice("A entrada com {0} ainda não está disponível nesta versão. Tente novamente após atualizar o aplicativo.", name);
    }

    /// <summary>
    /// Refused during a session. Connection roles and the fallback preference are kept, so they
    /// survive signing out. Preview keeps its sample connections.
    /// </summary>
    public void SignOut()
    {
        if (GameBusy) return;
        DiagnosticFile = "";
        ClearDevices();
        AccountID = "";
        Relays = System.Array.Empty<RelayChoice>();
        Games = System.Array.Empty<GameChoice>();
        selectedGame = null;
        selectedRelay = null;
        selectedConnection = null;
        HasAccount = false;
        tier = status = role = "";
        trialEnabled = false;
        promoUntil = null;
        remaining = 0;
        trialDay = null;
        connected = false;
        shell = false;
        if (!IsPreview) Connections = System.Array.Empty<ConnectionRow>();
        Notice = "";
        Refresh();
    }

    /// <summary>
    /// Only preview mode flips the connected flag.
    /// </summary>
    public void ToggleConnection()
    {
        if (!IsPreview) return;
        connected = !connected;
        Notice = "";
        Refresh();
    }

    /// <summary>
    /// A null property name tells bindings that every property changed, which is why computed
    /// properties need no notifications of their own.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// The last reported number of game connections that bypassed the relay. It is reset at the
    /// start, restart and end of a session.
    /// </summary>
    private int directEstablished;

    public bool HasUnprotectedConnections =>
        GameBusy && gameState != "stopping" && directEstablished > 0;
    /// <summary>
    /// The warning also appears when access ends mid-session, but not once stopping.
    /// </summary>
    public bool ShowProtectionWarning =>
        GameBusy && gameState != "stopping" && (HasUnprotectedConnections || !HasAccess);

    public string ProtectionHeading => L.T(HasUnprotectedConnections
        ? "Conexão sem proteção detectada"
        : "Seu acesso terminou");

    public string ProtectionMessage => L.T(HasUnprotectedConnections
        ? "Uma conexão do Tibia está seguindo diretamente pela sua internet. As conexões já aceitas pelo CysaTia continuam protegidas. Para proteger todas, desconecte e entre novamente na partida com o CysaTia ativo."
        : "Novas conexões não têm acesso à proteção e podem seguir diretamente pela sua internet. A partida já autorizada pode continuar. Atualize seu acesso antes de iniciar outra partida.");

    /// <summary>
    /// Any malformed reply is ignored: a non-object, a missing or negative count, or a known flag
    /// that is not boolean. It is also ignored outside an active, non-stopping session.
    /// </summary>
    public void ObserveProtection(System.Text.Json.JsonElement reply)
    {
        if (!GameBusy || gameState == "stopping" ||
            reply.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !reply.TryGetProperty("direct_established", out var direct) ||
            direct.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !direct.TryGetInt32(out int count) || count < 0 ||
            !reply.TryGetProperty("known", out var known) ||
            known.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            return;
        // A zero with known false keeps the old count. With a previous count of 2, {0, false}
        // leaves 2, while {0, true} sets 0 and {3, false} sets 3.
        if (known.GetBoolean() || count > 0) directEstablished = count;
        Refresh();
    }
}
