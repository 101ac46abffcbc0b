/*
 * Keeps the network connection list and device management in step with the account. Address and
 * availability events are marshalled to the dispatcher and debounced by a one-second timer into
 * RefreshConnectionsAsync. That method reads adapter snapshots off the UI thread, then looks up
 * each adapter's public identity, at most three at a time, using a five-minute cache keyed by
 * adapter. Device refresh, bind, rename and unlink go through ManageDevicesAsync under the shared
 * accountBusy guard. A background loop refreshes access every 30 seconds, and diagnostics are
 * bundled, uploaded through the account bridge and wiped from memory.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace CysaTia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The source of the refresh now in flight; a new refresh cancels it, and only the run still
    /// registered here clears the loading flag.
    /// </summary>
    private CancellationTokenSource? connectionsRefresh;
    private DispatcherTimer? networkDebounce;
    /// <summary>
    /// Maps adapter key to the lookup time and result, which may be null, with ordinal keys;
    /// entries for adapters no longer present are pruned after each successful read.
    /// </summary>
    private readonly Dictionary<string,(DateTimeOffset ObservedAt,PublicIdentity? Value)> publicIdentityCache
        =new(StringComparer.Ordinal);

    private void InitializeConnections()
    {
        // This also collapses Windows adapter notifications, which routinely
        // arrive in short bursts during tunnel and Wi-Fi changes.
        networkDebounce=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        // The tick stops the timer so one burst yields one refresh; refreshes started this way
        // bypass the identity cache like a manual refresh.
        networkDebounce.Tick+=async(_,_)=>
        {
            networkDebounce.Stop();
            await RefreshConnectionsAsync(userInitiated:true);
        };
        NetworkChange.NetworkAddressChanged+=NetworkAddressChanged;
        // Availability covers adapters that appear or disappear after the
        // app has started without changing the unicast-address collection.
        NetworkChange.NetworkAvailabilityChanged+=NetworkAvailabilityChanged;
        // The static NetworkChange events are unsubscribed on close so they no longer call into
        // the closed window.
        Closed+=(_,_)=>
        {
            networkDebounce.Stop();
            connectionsRefresh?.Cancel();
            NetworkChange.NetworkAddressChanged-=NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        };
    }

    /// <summary>
    /// An availability change is handled exactly like an address change.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender,NetworkAvailabilityEventArgs e)=>
        NetworkAddressChanged(sender,EventArgs.Empty);

    private void NetworkAddressChanged(object? sender,EventArgs e)
    {
        // These events can arrive off the UI thread, so the timer is only touched inside
        // Dispatcher.InvokeAsync.
        if(lifetime.IsCancellationRequested) return;
        _=Dispatcher.InvokeAsync(() =>
        {
            if(Model.HasAccount && !lifetime.IsCancellationRequested)
            {
                // Stop then Start restarts the one-second interval, so each new event pushes the
                // refresh back; the refresh runs one second after the last event of a burst.
                networkDebounce?.Stop(); networkDebounce?.Start();
            }
        });
    }

    private async void RefreshConnections_Click(object sender,RoutedEventArgs e)=>
        await RefreshConnectionsAsync(userInitiated:true);

    private async Task RefreshConnectionsAsync(bool userInitiated=false)
    {
        if(Model.IsPreview || !Model.HasAccount || lifetime.IsCancellationRequested) return;
        // Cancelling the previous run before replacing it makes its finally see that it is no
        // longer current, so it leaves the loading state alone.
        connectionsRefresh?.Cancel();
        using CancellationTokenSource pending=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        connectionsRefresh=pending;
        var token=pending.Token;
        Model.ConnectionsLoading=true; Model.ConnectionsError=""; Model.Refresh();

        try
        {
            // The token only keeps Task.Run from starting after cancellation, so the explicit
            // check afterwards discards a read that finished after a newer refresh began.
            var snapshots=await Task.Run(NetworkConnections.Read,token);
            token.ThrowIfCancellationRequested();
            Model.SetConnections(snapshots);
            var keys=snapshots.Select(a=>a.Key).ToHashSet(StringComparer.Ordinal);
            // Keys are copied with ToArray before removal so the dictionary is not changed while
            // it is being enumerated.
            foreach(string key in publicIdentityCache.Keys.Where(k=>!keys.Contains(k)).ToArray())
                publicIdentityCache.Remove(key);

            // Caps concurrent identity lookups at three; disposal waits until WhenAll has seen
            // every lookup finish, so no lookup can release it afterwards.
            using var limit=new SemaphoreSlim(3);
            var lookups=Model.Connections.Select(async row=>
            {
                // Automatic refreshes reuse a cached identity younger than five minutes, for
                // example one that is four minutes old, and look up again at six minutes;
                // user-initiated refreshes always look up again.
                if(!userInitiated && publicIdentityCache.TryGetValue(row.Adapter.Key,out var cached)
                    && DateTimeOffset.UtcNow-cached.ObservedAt < TimeSpan.FromMinutes(5))
                {
                    row.SetIdentity(cached.Value);
                    return;
                }
                await limit.WaitAsync(token);
                try
                {
                    var identity=await NetworkConnections.LookupAsync(row.Adapter,token);
                    token.ThrowIfCancellationRequested();
                    // Null results are cached as well, so an adapter that could not be identified
                    // is not retried by automatic refreshes until the entry ages out.
                    publicIdentityCache[row.Adapter.Key]=(DateTimeOffset.UtcNow,identity);
                    row.SetIdentity(identity);
                }
                finally { limit.Release(); }
            });
            // A failed lookup surfaces here and, unless cancelled, empties the whole list and
            // shows the error.
            await Task.WhenAll(lookups);
        }
        catch(OperationCanceledException) { return; }
        catch(Exception)
        {
            if(!token.IsCancellationRequested)
            {
                Model.SetConnections(Array.Empty<AdapterSnapshot>());
                Model.ConnectionsError="Não foi possível identificar suas conexões. Tente atualizar.";
            }
        }
        finally
        {
            // Only the run that is still current clears loading, so a superseded run cannot end
            // the loading state of its replacement.
            if(ReferenceEquals(connectionsRefresh,pending))
            {
                connectionsRefresh=null;
                Model.ConnectionsLoading=false; Model.Refresh();
            }
        }
    }

    /// <summary>
    /// Shared path for device operations: true only when the reply carries no error; the op name
    /// picks the success notice, and the plain devices listing sets an empty notice.
    /// </summary>
    private async Task<bool> ManageDevicesAsync(string op, string? id=null,string? name=null)
    {
        if(Model.IsPreview)
        {
            Model.Notice="Prévia: nenhum vínculo real foi alterado.";
            return false;
        }
        // Returns false without a notice when devices cannot be managed or another account
        // operation is running; ConnectGameAsync treats that as a failed bind and stops.
        if(!Model.CanManageDevices || accountBusy || loginPending) return false;
        accountBusy=true; AccountControls();
        try
        {
            JsonElement reply=await AccountRequestAsync(op,deviceId:id,name:name);
            if(!ApplyAccount(reply)) return false;
            Model.Notice=op switch
            {
                "devices_rename"=>"Nome do computador salvo.",
                "devices_unlink"=>"Computador desvinculado. Para usá-lo novamente, faça um novo vínculo.",
                "devices_bind"=>"Este PC está vinculado à sua conta.",
                _=>""
            };
            return true;
        }
        catch(Exception) { AccountFailure(); return false; }
        finally { accountBusy=false; AccountControls(); }
    }

    private async void RefreshDevices_Click(object sender,RoutedEventArgs e)
        => await ManageDevicesAsync("devices");

    private async void BindDevice_Click(object sender,RoutedEventArgs e)
        => await ManageDevicesAsync("devices_bind");

    private async void RenameDevice_Click(object sender,RoutedEventArgs e)
    {
        // The row comes from the button's data context; EditedName is sent as typed, and the
        // service's invalid_device_name answer becomes a notice in ApplyAccount.
        if(((FrameworkElement)sender).DataContext is DeviceRow row)
            await ManageDevicesAsync("devices_rename",row.Id,row.EditedName);
    }

    private async void Unlink_Click(object sender,RoutedEventArgs e)
    {
        if(Model.IsPreview)
        {
            Model.Notice="Prévia: nenhum dispositivo real foi desvinculado.";
            return;
        }
        if(!Model.CanManageDevices || ((FrameworkElement)sender).DataContext is not DeviceRow row) return;
        // The default result is No, so pressing Enter does not unlink.
        var answer=MessageBox.Show(this,
            L.F("Desvincular {0}? Novas conexões precisarão de um novo vínculo. " +
                "Partidas já autorizadas podem continuar.",row.Name),
            L.T("Desvincular computador"),
            MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No);
        if(answer==MessageBoxResult.Yes)
            await ManageDevicesAsync("devices_unlink",row.Id);
    }

    /// <summary>
    /// Every 30 seconds, when signed in and idle, refreshes access silently: error replies are
    /// ignored so no notice appears, unless flagged session_invalid, which is applied so local
    /// state is cleared. Connections are not rescanned, and exceptions only reset the bridge.
    /// </summary>
    private async Task RefreshAccessPeriodicallyAsync()
    {
        try
        {
            while(!lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30),lifetime.Token);
                if(!Model.HasAccount || accountBusy || loginPending) continue;
                accountBusy=true; AccountControls();
                try
                {
                    var reply=await AccountRequestAsync("refresh");
                    if(!reply.TryGetProperty("error",out _) ||
                        (reply.TryGetProperty("session_invalid",out var invalid) && invalid.GetBoolean()))
                        ApplyAccount(reply,refreshConnections:false);
                }
                catch(Exception) { accountBridge?.Dispose(); accountBridge=null; }
                finally { accountBusy=false; AccountControls(); }
            }
        }
        catch(OperationCanceledException) { }
    }

    private async void ExportDiagnostics_Click(object sender,RoutedEventArgs e)
    {
        if(Model.IsPreview)
        {
            Model.DiagnosticMessage="Prévia: nenhum diagnóstico foi gerado.";
            return;
        }
        if(!Model.HasAccount || accountBusy || loginPending)
        {
            Model.DiagnosticMessage="Entre na sua conta e aguarde a operação atual antes de enviar um diagnóstico.";
            return;
        }
        var answer=MessageBox.Show(this,L.T("Enviar os logs ao suporte? Eles serão criptografados e preservados nos servidores do CysaTia por 30 dias. Somente o suporte poderá abrir o pacote."),L.T("Enviar diagnóstico"),
            MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No);
        if(answer!=MessageBoxResult.Yes) return;

        accountBusy=true; AccountControls();
        Model.DiagnosticFile="";
        Model.DiagnosticMessage="Preparando e enviando diagnóstico criptografado…";
        byte[]? bundle=null;
        try
        {
            string logDirectory=Path.GetDirectoryName(LocalDiagnosticLog.FilePath)!;
            // Bundle creation runs on the thread pool; the lifetime token only keeps it from
            // starting after close.
            bundle=await Task.Run(() => DiagnosticBundle.Create(
                logDirectory,DateTimeOffset.UtcNow),lifetime.Token);
            var reply=await AccountRequestAsync("diagnostic_upload",diagnostic:bundle);
            // Show the server-assigned file name even when the full response
            // is a generic error; it is the only value support can verify.
            if(reply.TryGetProperty("diagnostic_file",out var fileElement))
            {
                string? fileName=fileElement.GetString();
                // Only a whole-string match of diagnostic-, 32 lowercase hex characters and
                // .zip.enc is shown; any other value leaves DiagnosticFile empty.
                if(fileName is not null &&
                   System.Text.RegularExpressions.Regex.IsMatch(fileName,
                   "\\Adiagnostic-[a-f0-9]{32}\\.zip\\.enc\\z")) Model.DiagnosticFile=fileName;
            }
            // An error reply ends the upload; a validated file name set above stays visible so it
            // can be passed to support.
            if(reply.TryGetProperty("error",out JsonElement diagnosticError))
            {
                Model.DiagnosticMessage=diagnosticError.GetString() switch
                {
                    "rate_limited"=>"Aguarde um minuto antes de enviar outro diagnóstico.",
                    "not_signed_in" or "unauthorized" or "invalid_credential"
                        =>"Sua sessão expirou. Entre novamente para enviar o diagnóstico.",
                    _=>"Não foi possível confirmar o envio. " +
                        "Se houver um nome de arquivo abaixo, informe-o ao suporte para verificar " +
                        "antes de tentar novamente."
                };
                return;
            }
            // A success reply without a valid file name is treated as a failure through
            // InvalidDataException, so the success text is only shown with a name to copy.
            if(Model.HasDiagnosticFile)
            {
                if(reply.TryGetProperty("access",out JsonElement access))
                    Model.ApplyAccess(access);
                Model.DiagnosticMessage=
                    "Diagnóstico enviado. Copie o nome do arquivo abaixo e informe-o ao suporte.";
            }
            else throw new InvalidDataException();
        }
        catch(OperationCanceledException)
        {
            Model.DiagnosticMessage="Geração do diagnóstico cancelada.";
        }
        catch(Exception)
        {
            Model.DiagnosticMessage="Não foi possível confirmar o envio do diagnóstico. " +
                "Verifique sua conexão e tente novamente.";
        }
        finally
        {
            // The bundle bytes are zeroed whatever the outcome, including cancellation.
            if(bundle is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bundle);
            accountBusy=false; AccountControls();
        }
    }

    private void CopyDiagnostic_Click(object sender,RoutedEventArgs e)
    {
        if(!Model.HasDiagnosticFile) return;
        try
        {
            // The clipboard can be held open by another process and then throws; the catch falls
            // back to asking for a manual copy.
            System.Windows.Clipboard.SetText(Model.DiagnosticFile);
            Model.DiagnosticMessage="Nome do arquivo copiado. Envie-o ao suporte.";
        }
        catch(Exception)
        {
            Model.DiagnosticMessage=
                "Não foi possível copiar. Selecione o nome do arquivo abaixo e copie manualmente.";
        }
    }
}
