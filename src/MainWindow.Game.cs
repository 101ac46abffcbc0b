/*
 * Manages a game capture session. FindGames scans the current Windows session for processes named
 * client whose image and version info pass SupportedGame.Matches, noting whether they belong to a
 * launcher installation. WaitForGameAsync repeats that scan every second until exactly one
 * candidate exists. ConnectGameAsync binds this device, waits for the game, hands a request to a
 * GameBridge, and maps its streamed events to model state, logs and a final result text given to
 * Model.FinishGame. The same entry point stops a running session, the window refuses to close
 * while a session is busy, and invitation redemption shares the account guard.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace CysaTia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Set only while a bridge run is in progress; Closing uses it to decide whether the window may
    /// close.
    /// </summary>
    private GameBridge? gameBridge;
    private CancellationTokenSource? gameDetection;

    private void InitializeGame()
    {
        // The tick refreshes the model only while a game session is busy.
        var clock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        // Refresh only while busy so an idle application remains asleep.
        clock.Tick+=(_,_)=>{ if(Model.GameBusy) Model.Refresh(); };
        clock.Start();
        // Without a bridge the window closes and any pending detection is cancelled; with a bridge
        // and a busy game the close is refused with a notice.
        Closing+=(_,e)=>
        {
            if(gameBridge is null)
            {
                gameDetection?.Cancel();
                return;
            }
            if(Model.GameBusy)
            {
                e.Cancel=true;
                Model.Notice="Feche o jogo e aguarde a liberação da captura antes de fechar o CysaTia.";
            }
        };
        Closed+=(_,_)=>
        {
            clock.Stop();
            gameBridge?.Dispose();
        };
    }

    private static IReadOnlyList<GameChoice> FindGames()
    {
        List<GameChoice> candidates=[];
        using var own=Process.GetCurrentProcess();

        HashSet<string> launcherDirectories=new(StringComparer.OrdinalIgnoreCase);
        // First pass: collects the directories of launcher processes in this session; processes
        // whose details cannot be read are skipped.
        foreach(var process in Process.GetProcessesByName("client_launcher"))
        {
            using(process)
            {
                try
                {
                    if(process.SessionId!=own.SessionId) continue;
                    string? image=ProcessImage.Read(process.Id);
                    if(image is not null) launcherDirectories.Add(Path.GetDirectoryName(image)!);
                }
                catch(Exception ex) when(ex is InvalidOperationException
                    or Win32Exception) { }
            }
        }
        foreach(Process process in Process.GetProcesses())
        using(process)
        {
            try
            {
                // Skips this process and other Windows sessions, so another user's game is never a
                // candidate.
                if(process.Id==Environment.ProcessId || process.SessionId!=own.SessionId) continue;
                if(!process.ProcessName.Equals("client",StringComparison.OrdinalIgnoreCase)) continue;
                string? path=ProcessImage.Read(process.Id);
                if(path is null || !Path.IsPathFullyQualified(path)) continue;
                FileVersionInfo version=FileVersionInfo.GetVersionInfo(path);
                // A client counts as launcher-packaged if the launcher executable sits beside it,
                // if it shares a running launcher's directory, or if it lies under that
                // directory's packages subfolder named in the code.
                bool launcherPackage=File.Exists(Path.Combine(Path.GetDirectoryName(path)!,
                    "client_launcher.exe")) || launcherDirectories.Any(directory =>
                        string.Equals(Path.GetDirectoryName(path),directory,
                            StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith(Path.Combine(directory,"packages","Tibia")+
                            Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
                // The final decision, from file name, product and company names and the launcher
                // flag, is left to SupportedGame.Matches.
                if(SupportedGame.Matches(Path.GetFileName(path),version.ProductName,
                    version.CompanyName,launcherPackage))
                    candidates.Add(new(process.Id,path,""));
            }
            catch(Exception ex) when(ex is InvalidOperationException
                or Win32Exception or NotSupportedException or IOException) { }
        }
        return candidates;
    }

    /// <summary>
    /// No candidates means another try after one second; two or more throw multiple_games instead
    /// of picking one, and ConnectGameAsync turns that into a message.
    /// </summary>
    private static async Task<GameChoice> WaitForGameAsync(CancellationToken token)
    {
        while(true)
        {
            token.ThrowIfCancellationRequested();
            IReadOnlyList<GameChoice> candidates=await Task.Run(FindGames,token);
            if(candidates.Count==1) return candidates[0];
            if(candidates.Count>1)
                throw new InvalidOperationException("multiple_games");
            await Task.Delay(1000,token);
        }
    }

    private async Task ConnectGameAsync()
    {
        // While a session is busy this entry point stops it: detection is cancelled and, if a
        // bridge exists, StopAsync is awaited; the ConnectGameAsync call already running then
        // finishes the session.
        if(Model.GameBusy)
        {
            gameDetection?.Cancel();
            Model.GameEvent("stop_requested");
            LocalDiagnosticLog.Record("game_event","stop_requested");
            if(gameBridge is not null) await gameBridge.StopAsync();
            return;
        }
        if(!Model.CanConnect || accountBusy) return;
        // With fallback disabled, a primary connection must be available.
        if(!Model.FallbackEnabled && !Model.HasAvailablePrimary)
        {
            Model.Notice="A internet da casa selecionada está desconectada. Selecione uma conexão disponível.";
            return;
        }
        // The device is bound first; CanConnect is checked again after the await because state can
        // change while binding, and a missing relay selection aborts without a notice.
        if(!await ManageDevicesAsync("devices_bind") || !Model.CanConnect ||
            Model.SelectedRelay is not {} selectedRelay) return;
        Model.StartGame();
        LocalDiagnosticLog.Record("game_start");
        // Default result text; events or exceptions below may overwrite it, and FinishGame always
        // receives the final value.
        string result="Jogo desconectado. Abra o jogo novamente para uma nova conexão.";
        using var detection=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        gameDetection=detection;
        try
        {
            Model.GameEvent("waiting_for_game");
            GameChoice game=await WaitForGameAsync(detection.Token);
            detection.Token.ThrowIfCancellationRequested();
            Model.GameEvent("game_detected");

            var request=new
            {
                schema=1,
                pid=game.Pid,
                executable=game.Executable,
                original_adapter=Model.GameAdapter,
                backup_adapter=Model.GameBackup,
                relay_id=selectedRelay.Id,
                account_id=Model.AccountID
            };
            // The bridge is disposed when this block ends; gameBridge itself is reset in the outer
            // finally.
            using var bridge=new GameBridge();
            gameBridge=bridge;
            try
            {
                // Events are handled in order: capture-related ones go to the capture log;
                // protection_state only updates the model; the other low-level capture events stop
                // there; flows mark the game as flowing; everything else is logged, passed to
                // GameEvent and, for failures, picks the result text.
                await bridge.RunAsync(request,reply=>
                {
                    string eventName=reply.GetProperty("event").GetString()!;
                    if(eventName is "redirect_counts" or "flow_opened" or "flow_closed" or
                       "capture_empty_read" or "capture_fault" or "target_exited" or
                       "capture_failed" or "admission_failed" or
                       "protection_state" or "game_replacement_scan")
                        LocalDiagnosticLog.RecordCapture(reply);
                    if(eventName=="protection_state")
                    {
                        Model.ObserveProtection(reply);
                        return;
                    }
                    if(eventName is "flow_closed" or "capture_empty_read" or "capture_fault" or
                       "target_exited" or "admission_failed" or "protection_state" or
                       "game_replacement_scan") return;
                    if(eventName=="flow_opened") { Model.GameEvent("game_flow"); return; }
                    if(eventName=="redirect_counts")
                    {
                        var counts=reply.GetProperty("counts");
                        // Any positive claimed count marks a flow; a disabled new capture shows a
                        // notice except while the session is stopping.
                        if(counts.GetProperty("claimed").GetInt32()>0)
                            Model.GameEvent("game_flow");
                        if(counts.GetProperty("new_capture_disabled").GetBoolean() &&
                           Model.GameState!="stopping")
                            Model.Notice="O limite desta captura foi atingido. " +
                                "Feche o jogo e conecte novamente antes de iniciar outra partida.";
                        return;
                    }
                    LocalDiagnosticLog.Record("game_event",eventName);
                    Model.GameEvent(eventName);
                    if(eventName is "game_restart_timeout" or "game_restart_limit")
                        result="Não foi possível acompanhar a inicialização. " +
                            "Aguarde o Tibia carregar e conecte novamente.";
                    if(eventName=="selected_interface_lost")
                        result="A internet selecionada foi desconectada. O backup está desativado. Feche o jogo para conectar novamente.";
                    if(eventName is "game_failed" or "capture_failed" or "game_busy" or
                       "interface_unavailable" or "relay_unavailable" or
                       "session_changed" or "game_process_unavailable" or
                       "invalid_game_request")
                    {
                        // http_status and code are optional; code defaults to the event name, so
                        // code-specific arms only match when the bridge sent a code.
                        int status=reply.TryGetProperty("http_status",out var statusValue) ? statusValue.GetInt32() : 0;
                        string code=reply.TryGetProperty("code",out var codeValue) ?
                            codeValue.GetString() ?? "" : eventName;
                        LocalDiagnosticLog.Record("game_failed",code,status);
                        // Arms are tried top to bottom. For example, capture_failed with code
                        // fallback_unavailable skips the not capture_failed arm and gets the
                        // generic capture text, while relay_unavailable with status 401 gets the
                        // authorization text.
                        result=eventName switch
                        {
                            "capture_failed" when code=="multiple_game_processes"
                                =>"Há mais de uma instância do jogo aberta. " +
                                  "Feche as extras e conecte novamente.",
                            "game_busy"=>"Já existe uma captura em andamento. " +
                                "Feche o outro jogo e aguarde.",
                            not "capture_failed" when code=="fallback_unavailable"
                                =>"Não foi possível preparar a troca de internet. " +
                                  "Confira as conexões da casa e do celular selecionadas e tente novamente.",
                            "interface_unavailable"=>
                                "A internet selecionada não está disponível. Atualize suas conexões.",
                            "session_changed"
                                =>"Sua conta mudou. Atualize o acesso antes de conectar.",
                            "game_process_unavailable"
                                =>"O jogo foi fechado ou pertence a outro usuário do Windows. " +
                                  "Feche e abra o jogo novamente.",
                            "capture_failed" when code=="capture_trust_failed"
                                =>"O Windows não conseguiu validar um componente do CysaTia. " +
                                  "Reinstale o aplicativo. Se o problema continuar, " +
                                  "entre em contato com o suporte.",
                            "capture_failed"=>
                                "A conexão do jogo foi interrompida. Feche o Tibia e conecte novamente. " +
                                "Se o problema continuar, entre em contato com o suporte.",
                            _=>status is 401 or 403
                                ? "O servidor não autorizou a conexão. Atualize seu acesso na Minha conta."
                                : "Não foi possível conectar ao relay pela internet selecionada. Verifique a conexão e tente novamente."
                        };
                    }
                });
            }
            catch(Win32Exception elevationCancelled) when(elevationCancelled.NativeErrorCode==1223)
            {
                // Native error 1223 from starting the bridge is logged as uac_cancelled with its
                // own message.
                result="Conexão cancelada na confirmação do Windows.";
                LocalDiagnosticLog.Record("game_failed","uac_cancelled");
            }
            catch(Exception exception)
            {
                // On any other bridge failure the pipe is dropped, the model is told communication
                // was lost if the helper still runs, and the helper's exit is awaited unless the
                // bridge phase is already helper_exit.
                LocalDiagnosticLog.RecordGameException(exception,bridge.Phase);
                LocalDiagnosticLog.Record("game_failed");
                bridge.DisconnectPipe();
                if(bridge.Running) Model.GameCommunicationLost();
                if(bridge.Phase!="helper_exit") await bridge.WaitForExitAsync();
                result="A captura foi encerrada. " +
                    "Feche o jogo antes de tentar conectar novamente.";
            }
        }
        catch(OperationCanceledException)
        {
            // Reached when detection is cancelled before a bridge starts; cancellation during the
            // bridge run lands in the inner catch instead.
            result="Conexão cancelada.";
        }
        catch(InvalidOperationException ambiguous) when(ambiguous.Message=="multiple_games")
        {
            result="Há mais de uma instância do jogo aberta. Feche as extras e clique em Conectar jogo novamente.";
        }
        catch(Exception exception)
        {
            LocalDiagnosticLog.RecordGameException(exception,"starting");
            result="Não foi possível iniciar a captura. Verifique a instalação do CysaTia.";
        }
        finally
        {
            // Always runs, so both fields are cleared and the model gets a result on every path.
            gameDetection=null;
            gameBridge=null;
            Model.FinishGame(result);
            LocalDiagnosticLog.Record("game_stopped");
        }
    }

    private async void RedeemInvitation_Click(object sender,RoutedEventArgs e)
    {
        if(!Model.CanRedeemInvitation || accountBusy || loginPending) return;
        // The code is trimmed and checked locally before any request; an invalid code keeps the
        // text and refocuses the box.
        string code=InvitationCode.Password.Trim();
        if(!InvitationPresentation.ValidCode(code))
        {
            Model.Notice=InvitationPresentation.Failure("invalid_invitation",0);
            InvitationCode.Focus();
            return;
        }
        // The box is emptied before sending, whatever the outcome.
        InvitationCode.Clear();
        accountBusy=true; AccountControls(); Model.Notice="Ativando convite…";
        try
        {
            var reply=await AccountRequestAsync("redeem_invitation",invitation:code);
            if(ApplyAccount(reply,refreshConnections:false))
            {
                Model.Notice="Convite ativado. Seu acesso foi atualizado.";
            }
            else
            {
                // ApplyAccount returned false, so error is present; its generic notice is replaced
                // with the invitation-specific text, using status 0 when none is given.
                string error=reply.GetProperty("error").GetString()!;
                int status=reply.TryGetProperty("http_status",out var statusValue)
                    ? statusValue.GetInt32() : 0;
                Model.Notice=InvitationPresentation.Failure(error,status);
            }
        }
        catch(Exception)
        {
            AccountFailure();
            Model.Notice=InvitationPresentation.Failure(null,0);
        }
        finally { accountBusy=false; AccountControls(); }
    }
}
