/*
 * Checks for updates by launching the core executable with update-check, at load and every four
 * hours, but only when update-config.json sits beside the app. A StartupUpdateGate decides whether
 * an update found at startup installs automatically. While that is pending, a one-second timer
 * retries TryInstallStartupUpdateAsync until no game, account work or maintenance lock blocks it.
 * InstallUpdateAsync re-checks those conditions, starts the core with update-apply, waits up to 15
 * seconds for update_started and then shuts the application down.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace CysaTia.Windows;

public partial class MainWindow
{
    private readonly DispatcherTimer updateTimer=new(){Interval=TimeSpan.FromHours(4)};
    private readonly DispatcherTimer startupUpdateTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// Set once the first account restore has finished, even after a failure; until then the
    /// automatic install waits.
    /// </summary>
    private bool startupAccountReady;
    private bool checkingUpdate,applyingUpdate;
    private string startupWaitReason="";
    /// <summary>
    /// Automatic startup install is disabled when the command line contains --skip-startup-update.
    /// </summary>
    private readonly StartupUpdateGate startupUpdate=
        new(!Environment.GetCommandLineArgs().Contains("--skip-startup-update"));

    private void InitializeUpdates()
    {
        if(!File.Exists(Path.Combine(AppContext.BaseDirectory,"update-config.json")))
            return;
        Model.UpdateMessage="Verificando atualizações…";
        Loaded+= async(_,_)=>await CheckUpdate(startup:true);
        updateTimer.Tick+=async(_,_)=>await CheckUpdate();
        updateTimer.Start();
        startupUpdateTimer.Tick+=async(_,_)=>await TryInstallStartupUpdateAsync();
        Closed+=(_,_)=>{updateTimer.Stop();startupUpdateTimer.Stop();startupUpdate.Cancel();};
    }

    private async Task CheckUpdate(bool startup=false)
    {
        // Keeps timer ticks from starting a second check while one is running.
        if(checkingUpdate) return;
        checkingUpdate=true;
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromMinutes(16));
        var process=new Process{StartInfo=new ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory,"cysatia-core.exe"))
        {
            UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardOutput=true,RedirectStandardError=true,
            WorkingDirectory=AppContext.BaseDirectory
        }};
        try
        {
            process.StartInfo.ArgumentList.Add("update-check");
            if(!process.Start()) throw new IOException();
            // Both streams are drained while waiting for exit, so a full pipe cannot stall the
            // child; each is capped by ReadBoundedAsync.
            var output=ReadBoundedAsync(process.StandardOutput,deadline.Token);
            var error=ReadBoundedAsync(process.StandardError,deadline.Token);
            await process.WaitForExitAsync(deadline.Token);
            string result=await output; await error;
            if(process.ExitCode!=0) throw new IOException();
            using var json=JsonDocument.Parse(result);
            if(json.RootElement.GetProperty("schema").GetInt32()!=1)
                throw new InvalidDataException();
            string eventName=json.RootElement.GetProperty("event").GetString()!;
            UpdateButton.Visibility=eventName=="update_ready"?Visibility.Visible:Visibility.Collapsed;
            // An unknown event throws inside the switch and is reported as a failed check.
            Model.UpdateMessage=eventName switch
            {
                "update_ready"=>"Uma atualização foi baixada. Feche o jogo para instalar.",
                "update_current"=>"O CysaTia está atualizado.",
                "update_disabled"=>"Atualizações online ainda não configuradas.",
                _=>throw new InvalidDataException()
            };
            LocalDiagnosticLog.Record("update_event",eventName);
            // The gate is told whether this was the startup check and whether an update is ready;
            // its Pending flag then selects the automatic path.
            startupUpdate.ObserveCheck(startup,eventName=="update_ready");
            if(startupUpdate.Pending)
            {
                Model.UpdateMessage="Uma atualização foi baixada. A instalação começará automaticamente " +
                    "quando o jogo estiver fechado e a conta estiver pronta.";
                startupUpdateTimer.Start();
                await TryInstallStartupUpdateAsync();
            }
        }
        // Only closing the window is silent; the 16 minute deadline is reported as a failed check.
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested) { }
        catch(Exception)
        {
            Model.UpdateMessage="Não foi possível verificar atualizações. Tentaremos novamente mais tarde.";
        }
        finally
        {
            // The child and its tree are killed if still running, for example after the deadline
            // or a parse failure.
            try { if(!process.HasExited) process.Kill(entireProcessTree:true); }
            catch(InvalidOperationException) { }
            process.Dispose();
            checkingUpdate=false;
        }
    }

    /// <summary>
    /// Reports busy if either named global mutex exists, meaning some process has it open; the
    /// handle obtained here is released at once.
    /// </summary>
    private static bool UpdateMaintenanceBusy()
    {
        foreach(string name in new[]{"Global\\CysaTia.Capture.Active",
                                     "Global\\CysaTia.Maintenance"})
            if(Mutex.TryOpenExisting(name,out Mutex? existing))
            {
                existing.Dispose();
                return true;
            }
        return false;
    }

    private async Task TryInstallStartupUpdateAsync()
    {
        if(lifetime.IsCancellationRequested || !startupUpdate.Pending || applyingUpdate) return;
        try
        {
            bool accountBlocked=!startupAccountReady || Model.AccountBusy;
            // Re-check immediately: a new capture can start at any time and
            // must win over the staged update.
            bool captureBusy=FindGames().Count>0;
            bool maintenanceBusy=UpdateMaintenanceBusy();
            if(!startupUpdate.TryBegin(Model.GameBusy,accountBlocked,captureBusy,maintenanceBusy))
            {
                // Wait reasons are ranked game, then account, then maintenance; only changes are
                // logged, so the one-second timer does not repeat the same entry.
                string wait=Model.GameBusy || captureBusy?"update_wait_game":
                    accountBlocked?"update_wait_account":"update_wait_maintenance";
                if(wait!=startupWaitReason)
                {
                    startupWaitReason=wait;
                    LocalDiagnosticLog.Record("update_event",wait);
                }
                return;
            }
            // The timer stops before installing so ticks cannot start a second attempt.
            startupUpdateTimer.Stop();
            LocalDiagnosticLog.Record("update_event","update_auto_start");
            await InstallUpdateAsync();
        }
        catch(Exception)
        {
            // Any failure abandons the automatic install for the rest of this run.
            startupUpdate.Cancel();startupUpdateTimer.Stop();
            LocalDiagnosticLog.Record("update_event","update_auto_failed");
            Model.UpdateMessage="Não foi possível iniciar a atualização. Abra o CysaTia e tente novamente.";
        }
    }

    private async void InstallUpdate_Click(object sender,RoutedEventArgs e)
        => await InstallUpdateAsync();

    private async Task InstallUpdateAsync()
    {
        if(applyingUpdate) return;
        // Re-check for a running game immediately before handing the binary set
        // to the detached installer. A capture which appeared after the
        // Ready state must block the handoff.
        if(Model.GameBusy || FindGames().Count>0)
        {
            Model.UpdateMessage="Feche o jogo e aguarde a captura encerrar antes de atualizar.";
            return;
        }
        // Returns silently while account work, including a pending sign-in, is in progress.
        if(Model.AccountBusy) return;
        applyingUpdate=true;
        // A manual install replaces any pending automatic one.
        startupUpdate.Cancel();startupUpdateTimer.Stop();
        accountBusy=true;AccountControls();
        // Re-check the capture and maintenance locks immediately before
        // handing the binary set to the detached installer.
        try
        {
            if(UpdateMaintenanceBusy())
            {
                Model.UpdateMessage="Feche o jogo e aguarde a captura encerrar antes de atualizar.";
                return;
            }
            var startInfo=new ProcessStartInfo(Path.Combine(
                AppContext.BaseDirectory,"cysatia-core.exe"))
            {
                UseShellExecute=false,CreateNoWindow=true,
                WorkingDirectory=AppContext.BaseDirectory,
                RedirectStandardOutput=true,RedirectStandardError=true
            };
            startInfo.ArgumentList.Add("update-apply");
            using Process process=Process.Start(startInfo)!;
            if(process is null) throw new IOException();
            // The 15-second deadline is standalone and not linked to the window lifetime.
            using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var output=ReadBoundedAsync(process.StandardOutput,deadline.Token);
            var error=ReadBoundedAsync(process.StandardError,deadline.Token);
            // A core that does not confirm in time is stopped with what it started, so no installer
            // runs while the failure is shown.
            try { await process.WaitForExitAsync(deadline.Token); }
            catch(OperationCanceledException) { process.Kill(entireProcessTree:true); throw; }
            string result=await output;
            using var json=JsonDocument.Parse(result);
            await error;
            // Success needs exit code 0 and the event update_started; only then does the
            // application shut down.
            if(process.ExitCode!=0 ||
               json.RootElement.GetProperty("event").GetString()!="update_started")
                throw new IOException();
            LocalDiagnosticLog.Record("update_event","update_apply_started");
            Application.Current.Shutdown();
        }
        catch(Exception)
        {
            LocalDiagnosticLog.Record("update_event","update_apply_failed");
            Model.UpdateMessage="Não foi possível iniciar a atualização. Abra o CysaTia e tente novamente.";
        }
        finally
        {
            applyingUpdate=false;
            accountBusy=false;AccountControls();
        }
    }
}
