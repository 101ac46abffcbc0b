/*
 * Drives the account lifecycle for the window. Every request goes through a lazily created
 * AccountBridge, and each JSON reply passes through ApplyAccount. ApplyAccount either maps an
 * error code to a user notice, clearing local state on session errors, or pushes access, relays
 * and devices into the Model. Two flags, accountBusy and loginPending, keep operations one at a
 * time: entry points return early while either is set, raise accountBusy around their request and
 * reset it in finally, and AccountControls re-derives button states. Browser sign-in starts in
 * BeginLoginAsync, which opens the authorization URL and a three-minute expiry, and completes in
 * ReceiveCallback; CancelLoginAsync and ExpireLoginAsync end it otherwise.
 */
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;

namespace CysaTia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Created on the first request and dropped by AccountFailure or by the periodic refresh after
    /// an exception, so the next request builds a fresh one.
    /// </summary>
    private AccountBridge? accountBridge;
    /// <summary>
    /// Cancelled when the window closes; the window's long-running waits and linked token sources
    /// are derived from it.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Controls the current sign-in attempt's expiry wait; cancelled when the attempt completes, is
    /// cancelled or the window closes, and replaced on each new attempt.
    /// </summary>
    private CancellationTokenSource? loginDeadline;
    /// <summary>
    /// True while a bridge request or update install is in flight; entry points check it so
    /// requests never overlap.
    /// </summary>
    private bool accountBusy;
    /// <summary>
    /// True from opening the browser until the callback is accepted, the attempt is cancelled, or
    /// it expires.
    /// </summary>
    private bool loginPending;
    /// <summary>
    /// Used only to name the completion, failure and cancellation log events; overwritten at the
    /// start of each attempt.
    /// </summary>
    private string loginProvider="apple";

    /// <summary>
    /// Drops all local account-derived state without contacting the service: stops an in-flight
    /// connection refresh, forgets cached public identities, empties the invitation box and signs
    /// the model out.
    /// </summary>
    private void ClearAccount()
    {
        connectionsRefresh?.Cancel();
        publicIdentityCache.Clear();
        InvitationCode.Clear();
        Model.SignOut();
    }

    private void AccountControls()
    {
        // The model sees both flags combined, so a pending sign-in also counts as busy for
        // bindings and for the automatic update check.
        Model.AccountBusy=accountBusy || loginPending;
        Model.Refresh();
        AppleButton.IsEnabled=!accountBusy && !loginPending;
        GoogleButton.IsEnabled=!accountBusy &&!loginPending;
        CancelLoginButton.Visibility=loginPending?Visibility.Visible:Visibility.Collapsed;
        // Cancel is shown during a pending login but disabled while a request runs, so a cancel
        // can never overlap a request.
        CancelLoginButton.IsEnabled=!accountBusy;
    }

    private async Task<JsonElement> AccountRequestAsync(string op,string? callback=null,
        string? deviceId=null,string? name=null,string? invitation=null,byte[]? diagnostic=null)
    {
        // Recreated here after AccountFailure disposed and nulled the previous bridge.
        accountBridge??=new AccountBridge();
        return await accountBridge.SendAsync(op,callback,deviceId,name,invitation,diagnostic);
    }

    private bool ApplyAccount(JsonElement reply,bool refreshConnections=true)
    {
        // Any reply with an error property yields false after setting a notice; callers treat
        // false as already handled and simply stop.
        if(reply.TryGetProperty("error",out JsonElement error))
        {
            string code=error.GetString()!;
            // http_status is optional; a missing or non-numeric value gives 0, which matches no
            // status-specific arm, so for example request_rejected without a status gets the
            // generic message.
            int httpStatus=reply.TryGetProperty("http_status",out JsonElement statusElement) &&
                statusElement.ValueKind==JsonValueKind.Number ?
                statusElement.GetInt32() : 0;
            LocalDiagnosticLog.Record("account_error",code,httpStatus);
            // Credential errors or an explicit session_invalid flag wipe local state before the
            // notice is set, so the signed-out view appears together with the expiry message.
            if(code is "unauthorized" or "invalid_credential" ||
               (reply.TryGetProperty("session_invalid",out JsonElement sessionInvalid) &&
                sessionInvalid.GetBoolean()))
            {
                ClearAccount();
            }
            // request_rejected is split only by HTTP status: 409 and 404 have their own texts, and
            // any other status falls to the default.
            Model.Notice=code switch
            {
                "apple_cancelled"=>"Entrada cancelada na Apple.",
                "apple_authentication_failed"=>"A Apple não concluiu a autenticação. Tente novamente.",
                "google_cancelled"=>"Entrada cancelada no Google.",
                "google_authentication_failed"=>"O Google não concluiu a autenticação. Tente novamente.",
                "google_unavailable"=>"A entrada com Google não está disponível no servidor. " +
                    "Tente novamente após a ativação ou recuperação do serviço.",
                "invalid_callback"=>"O retorno do navegador não corresponde à entrada em andamento.",
                "attempt_unavailable"=>"A entrada expirou. Inicie novamente.",
                "invalid_device_name"=>"Use um nome de 1 a 64 caracteres, sem caracteres de controle.",
                "request_rejected" when httpStatus==409=>"O limite de computadores vinculados foi atingido " +
                    "ou este vínculo não está disponível. Atualize a lista e desvincule um computador que não utiliza.",
                "request_rejected" when httpStatus==404=>"Este computador não está mais vinculado. Atualize a lista.",
                "credential_storage_unavailable"=>"Não foi possível proteger as credenciais no Windows. " +
                    "Tente novamente.",
                "invalid_credential" or "unauthorized"=>"Sua sessão expirou. " +
                    "Entre novamente.",
                "rate_limited"=>"Aguarde um momento antes de tentar novamente.",
                "cancelled"=>"Entrada cancelada.",
                _=>"Não foi possível acessar sua conta. Verifique a conexão e tente novamente."
            };
            return false;
        }
        // A reply with signed_in false, such as a restore with no stored session, changes nothing
        // but still counts as success.
        if(reply.GetProperty("signed_in").GetBoolean())
        {
            Model.ApplyAccess(reply.GetProperty("access"));
            if(reply.TryGetProperty("relays",out JsonElement relays) &&
               relays.ValueKind==JsonValueKind.Array)
            {
                Model.ApplyRelays(relays);
            }
            if(reply.TryGetProperty("devices",out JsonElement devices))
            {
                // hostname must accompany devices; GetProperty throws if it is absent, and the
                // caller's catch turns that into AccountFailure.
                Model.ApplyDevices(devices,reply.GetProperty("hostname").GetString()!);
            }
            // Not awaited; callers that only update access pass false to skip the network rescan.
            if(refreshConnections) _=RefreshConnectionsAsync();
        }
        return true;
    }

    /// <summary>
    /// Handles a thrown bridge call rather than an error reply: the bridge is disposed and
    /// forgotten so the next request starts a new one.
    /// </summary>
    private void AccountFailure()
    {
        LocalDiagnosticLog.Record("worker_stopped");
        accountBridge?.Dispose();accountBridge=null;
        Model.Notice="Não foi possível comunicar com o serviço de conta. Tente novamente.";
    }

    private async Task InitializeAccountAsync()
    {
        accountBusy=true; AccountControls();
        LocalDiagnosticLog.Record("restore_started");
        try
        {
            JsonElement reply=await AccountRequestAsync("restore");
            // restore_ok covers both a restored session and a reply saying there is none.
            if(ApplyAccount(reply)) LocalDiagnosticLog.Record("restore_ok");
            else LocalDiagnosticLog.Record("restore_failed");
        }
        catch(Exception) { AccountFailure(); }
        finally { accountBusy=false; AccountControls(); }
    }

    private Task BeginAppleAsync()=>BeginLoginAsync("apple");

    private async Task BeginLoginAsync(string provider)
    {
        if(accountBusy || loginPending) return;
        loginProvider=provider;
        string label=provider=="google"?"Google":"Apple";
        accountBusy=true; Model.SetNotice("Preparando entrada com {0}…",label); AccountControls();
        LocalDiagnosticLog.Record($"{provider}_begin");
        try
        {
            JsonElement reply=await AccountRequestAsync(provider=="google"?"begin_google":"begin");
            // For Google only, an http_status of 404 is read as the provider not being enabled on
            // the server, and the method returns before ApplyAccount looks at any error.
            if(provider=="google" && reply.TryGetProperty("http_status",out JsonElement status) &&
                status.GetInt32()==404)
            {
                Model.Notice="A entrada com Google ainda não foi ativada no servidor.";
                return;
            }
            if(!ApplyAccount(reply)) return;
            string url=reply.GetProperty("authorization_url").GetString()!;
            // The URL must pass the provider-specific check; a rejection throws into the catch,
            // which logs browser_failed, clears loginPending and resets the bridge.
            if(!(provider=="google"?AuthCallback.GoogleUrl(url):AuthCallback.AppleUrl(url)))
                throw new InvalidOperationException();
            if(provider=="apple") LocalDiagnosticLog.RecordAppleAuthorization(url);
            // Raised before the browser is started; if Process.Start throws, the catch clears it
            // again.
            loginPending=true;
            // The deadline is linked to the window lifetime, so closing the window also stops the
            // expiry wait; the previous attempt's source is disposed so its link does not stay.
            loginDeadline?.Dispose();
            loginDeadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
            LocalDiagnosticLog.Record("browser_opened");
            Model.SetNotice("Conclua a entrada com {0} no navegador.",label);
            // Runs in the background and ends early when loginDeadline is cancelled by completion,
            // cancel or window close.
            _=ExpireLoginAsync(loginDeadline.Token);
        }
        catch(Exception)
        {
            LocalDiagnosticLog.Record("browser_failed");
            loginPending=false; AccountFailure();
        }
        finally { accountBusy=false; AccountControls(); }
    }

    /// <summary>
    /// Waits three minutes, then polls every 100 ms until no request is in flight, because
    /// CancelLoginAsync does nothing while accountBusy is set; if the attempt is still pending it
    /// cancels it and replaces the cancel notice with an expiry one.
    /// </summary>
    private async Task ExpireLoginAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(3),token);
            while(accountBusy) await Task.Delay(100,token);
            if(loginPending)
            {
                await CancelLoginAsync();
                Model.Notice="A entrada expirou. Inicie novamente.";
            }
        }
        catch(OperationCanceledException) {}
    }

    /// <summary>
    /// Handles text delivered to the window: the window is always restored and activated, and the
    /// plain text activate stops there.
    /// </summary>
    internal async void ReceiveCallback(string text)
    {
        if(WindowState==System.Windows.WindowState.Minimized)
            WindowState=System.Windows.WindowState.Normal;
        Show(); Activate();
        if(text=="activate") return;
        // A callback is dropped when no attempt is pending, a request is already running, or
        // AuthCallback.Valid refuses the text.
        if(!loginPending || accountBusy || !AuthCallback.Valid(text))
        {
            LocalDiagnosticLog.Record("callback_rejected");
            return;
        }
        LocalDiagnosticLog.Record("callback_received");
        accountBusy=true; AccountControls(); Model.Notice="Validando sua conta…";
        try
        {
            JsonElement reply=await AccountRequestAsync("complete",callback:text);
            // Only invalid_callback keeps the attempt pending, so a mismatched callback can still
            // be followed by the right one before the deadline.
            if(!(reply.TryGetProperty("error",out JsonElement error) &&
                error.GetString()=="invalid_callback"))
            {
                // The provider has reached our protocol; only waiting on local
                // transport remains, so another attempt can never be correlated.
                loginPending=false; loginDeadline?.Cancel();
            }
            if(ApplyAccount(reply))
            {
                LocalDiagnosticLog.Record($"{loginProvider}_complete");
                Model.Notice="";
            }
            else LocalDiagnosticLog.Record($"{loginProvider}_failed");
        }
        catch(Exception) { loginPending=false; loginDeadline?.Cancel(); AccountFailure(); }
        finally { accountBusy=false; AccountControls(); }
    }

    /// <summary>
    /// Pending state and the deadline are cleared before the request, so the attempt is over
    /// locally even if the cancel request throws.
    /// </summary>
    private async Task CancelLoginAsync()
    {
        if(accountBusy || !loginPending) return;
        accountBusy=true; AccountControls(); loginDeadline?.Cancel(); loginPending=false;
        try
        {
            await AccountRequestAsync("cancel");
            LocalDiagnosticLog.Record($"{loginProvider}_cancel");
            Model.Notice="Entrada cancelada. Feche a guia de autenticação que continua aberta no navegador.";
        }
        catch(Exception) { AccountFailure(); }
        finally { accountBusy=false; AccountControls(); }
    }

    private async void CancelLogin_Click(object sender,RoutedEventArgs e)
        => await CancelLoginAsync();

    private async Task RefreshAccountAsync()
    {
        if(accountBusy || loginPending) return;
        accountBusy=true; AccountControls();
        try
        {
            JsonElement reply=await AccountRequestAsync("refresh");
            if(ApplyAccount(reply))
            {
                LocalDiagnosticLog.Record("account_refresh");
                Model.Notice="Acesso atualizado.";
            }
        }
        catch(Exception) { AccountFailure(); }
        finally { accountBusy=false; AccountControls(); }
    }

    /// <summary>
    /// Order matters: a running game blocks sign-out first; a pending login is cancelled and then
    /// cleared locally; without an account only local state is cleared; otherwise the service
    /// logout must succeed before ClearAccount, so a failed logout keeps the account shown.
    /// </summary>
    private async Task SignOutAsync()
    {
        if(Model.GameBusy)
        {
            Model.Notice="Feche o jogo e aguarde a desconexão antes de sair da conta.";
            return;
        }
        if(accountBusy) return;
        if(loginPending) { await CancelLoginAsync(); ClearAccount(); return; }
        if(!Model.HasAccount) { ClearAccount(); return; }
        accountBusy=true; AccountControls();
        try
        {
            JsonElement reply=await AccountRequestAsync("logout");
            if(ApplyAccount(reply))
            {
                LocalDiagnosticLog.Record("account_logout");
                ClearAccount();
            }
        }
        catch(Exception) { AccountFailure(); }
        finally { accountBusy=false; AccountControls(); }
    }
}
