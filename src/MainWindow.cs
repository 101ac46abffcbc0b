/*
 * Builds the main window and wires its parts together. In normal mode it loads connection
 * preferences, starts the update, connection and game subsystems, and after load restores the
 * account and starts the periodic access refresh. With --design-preview it instead applies
 * language, theme and screen from the command line and may render screenshots. Closing the window
 * cancels the shared lifetime token, which ends the background loops in the other parts. The
 * remaining handlers route clicks either to preview-only model changes or to the real account,
 * game and portal operations, and RunDiagnostic validates the core executable's self-tests.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia.Windows;

public partial class MainWindow : Window
{
    public Presentation Model { get; }

    public MainWindow()
    {
        var arguments=Environment.GetCommandLineArgs();
        bool design=arguments.Contains("--design-preview");
        L.Load();
        if(design)
        {
            string? language=arguments.FirstOrDefault(a=>a.StartsWith("--language="));
            // language[11..] strips the --language= prefix, for example --language=en gives en.
            if(language is not null) L.Apply(language[11..],false);
        }
        Model=new Presentation(design);
        Appearance.Load();
        if(design)
        {
            string? theme=arguments.FirstOrDefault(a=>a.StartsWith("--theme="));
            // theme[8..] strips the --theme= prefix.
            if(theme is not null) Appearance.Apply(theme[8..],false);
        }
        InitializeComponent();
        DataContext=Model;
        Title=Model.EnvironmentLabel;
        Language=System.Windows.Markup.XmlLanguage.GetLanguage(L.Code);
        L.Changed+=LanguageChanged;
        Closed+=(_,_)=>L.Changed-=LanguageChanged;
        ThemePicker.SelectedIndex=Appearance.Choice switch
            {"light"=>1,"dark"=>2,_=>0};
        if(design)
        {
            string? screen=arguments.FirstOrDefault(a=>a.StartsWith("--screen="));
            if(screen is not null)
            {
                // screen[9..] strips --screen=; login signs the preview out, and any other value
                // is passed to Navigate.
                if(screen[9..]=="login") Model.SignOut(); else Model.Navigate(screen[9..]);
            }
        }
        if(!design)
        {
            Model.InitializeConnectionPreferences();
            InitializeUpdates();
            InitializeConnections();
            InitializeGame();
            // startupAccountReady is set even when the restore failed, because
            // InitializeAccountAsync catches its own exceptions, so a pending startup update can
            // still proceed.
            Loaded+=async(_,_)=>
            {
                await InitializeAccountAsync();
                startupAccountReady=true;
                _=RefreshAccessPeriodicallyAsync();
            };
        }
        else Model.UpdateMessage="Prévia visual. Nenhuma atualização será buscada.";
        Microsoft.Win32.SystemEvents.UserPreferenceChanged+=SystemPreferencesChanged;
        Closed+=(_,_)=>
        {
            // The lifetime is cancelled first so every wait and loop linked to it stops.
            lifetime.Cancel();
            accountBridge?.Dispose();
            loginDeadline?.Cancel();
            Microsoft.Win32.SystemEvents.UserPreferenceChanged-=SystemPreferencesChanged;
        };

        if(design)
        {
            string? export=arguments.FirstOrDefault(a=>a.StartsWith("--render-design="));
            if(export is not null)
                Loaded+=async(_,_)=>await RenderDesignAsync(export[16..]);
        }
    }

    private void LanguageChanged()
    {
        Language=System.Windows.Markup.XmlLanguage.GetLanguage(L.Code);
        Title=Model.EnvironmentLabel;
        Model.RefreshLanguage();
    }

    private void SystemPreferencesChanged(object? sender,
        Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // SystemEvents can raise this off the UI thread, so the current theme choice is reapplied
        // through the dispatcher.
        if(!lifetime.IsCancellationRequested)
            _=Dispatcher.InvokeAsync(()=>Appearance.Apply(Appearance.Choice,false));
    }

    private async void AppleSignIn_Click(object sender, RoutedEventArgs e)
    {
        if(Model.IsPreview) Model.SignIn("Apple");
        else await BeginAppleAsync();
    }

    private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        if(Model.IsPreview) Model.SignIn("Google");
        else await BeginLoginAsync("google");
    }

    private async void Navigate_Click(object sender, RoutedEventArgs e)
    {
        Model.Navigate((string)((RadioButton)sender).Tag);
        PageScroll.ScrollToTop();
        // Opening the account page also fetches the device list.
        if(Model.ShowAccount && !Model.IsPreview) await ManageDevicesAsync("devices");
    }

    private async void PageButton_Click(object sender,RoutedEventArgs e)
    {
        Model.Navigate((string)((Button)sender).Tag);
        PageScroll.ScrollToTop();
        if(Model.ShowAccount && !Model.IsPreview) await ManageDevicesAsync("devices");
    }

    private void OpenSettings_Click(object sender,RoutedEventArgs e)
    {
        Model.Navigate("settings");
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if(Model.IsPreview) Model.SignOut();
        else await SignOutAsync();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if(Model.IsPreview) Model.ToggleConnection();
        else await ConnectGameAsync();
    }

    private void Subscription_Click(object sender, RoutedEventArgs e)
    {
        OpenAccountPortal();
    }

    private async void RefreshAccount_Click(object sender, RoutedEventArgs e)
    {
        if(Model.IsPreview)
        {
            Model.Notice="Prévia: os dados desta conta são demonstrativos.";
            return;
        }
        await RefreshAccountAsync();
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        OpenAccountPortal("delete");
    }

    private void OpenAccountPortal(string section="")
    {
        if(Model.IsPreview)
        {
            Model.Notice="Prévia: o gerenciamento de conta acontece no site.";
            return;
        }
        // Only delete and invitation become anchors; any other section opens the top of the page.
        string anchor=section is "delete" or "invitation"?"#"+section:"";
        try
        {
            Process.Start(new ProcessStartInfo(
                $"https://www.relay-portal.example/minha-conta{anchor}")
                {UseShellExecute=true});
            Model.Notice="Entre no site com a mesma conta Apple ou Google do aplicativo. Ao concluir, atualize sua conta aqui.";
        }
        catch
        {
            Model.Notice="Não foi possível abrir o navegador. " +
                "Acesse Minha conta no site do CysaTia.";
        }
    }

    private void CycleAppearance_Click(object sender, RoutedEventArgs e)
    {
        // Any choice other than dark, including a system-following one, switches to dark; the
        // second argument is false in preview.
        Appearance.Apply(Appearance.Choice=="dark"?"light":"dark",!Model.IsPreview);
        ThemePicker.SelectedIndex=Appearance.Choice=="dark"?2:1;
    }

    private void ThemePicker_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // The IsLoaded check ignores the selection set during construction.
        if(IsLoaded && ThemePicker.SelectedItem is ComboBoxItem item &&
            item.Tag is string mode) Appearance.Apply(mode,!Model.IsPreview);
    }

    private async void ValidateCore_Click(object sender, RoutedEventArgs e)
    {
        await RunDiagnostic("selftest");
    }

    private async void ValidateTransport_Click(object sender,RoutedEventArgs e)
    {
        await RunDiagnostic("tls-selftest");
    }

    /// <summary>
    /// Runs cysatia-core with a 5 s deadline, or 15 s for the TLS test, and accepts only exit 0 with
    /// schema 1 and the exact expected event and flags.
    /// </summary>
    private async Task RunDiagnostic(string command)
    {
        // Both buttons stay disabled until finally, so only one diagnostic runs at a time.
        ValidateButton.IsEnabled=false;
        TransportButton.IsEnabled=false;
        Model.DiagnosticMessage="Verificando…";
        // Bound the entire step from process start through validated output.
        using CancellationTokenSource deadline=
            CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(command=="tls-selftest"?15:5));
        Process? child=null;
        try
        {
            string executable=Path.Combine(AppContext.BaseDirectory,"cysatia-core.exe");
            // A missing executable gets its own reinstall message.
            if(!File.Exists(executable)) throw new FileNotFoundException();
            child=new Process{StartInfo=new ProcessStartInfo(executable)
            {
                UseShellExecute=false,CreateNoWindow=true,
                RedirectStandardOutput=true,RedirectStandardError=true,
                WorkingDirectory=AppContext.BaseDirectory
            }};
            child.StartInfo.ArgumentList.Add(command);
            if(!child.Start()) throw new IOException();
            var output=ReadBoundedAsync(child.StandardOutput,deadline.Token);
            var error=ReadBoundedAsync(child.StandardError,deadline.Token);
            await child.WaitForExitAsync(deadline.Token);
            string text=await output; await error;
            using var json=System.Text.Json.JsonDocument.Parse(text);
            var value=json.RootElement;
            // selftest must report network false; tls-selftest must report mtls and loopback_only
            // true and tls exactly 1.3; a missing property throws and ends in the generic failure
            // message.
            if(child.ExitCode!=0 || value.GetProperty("schema").GetInt32()!=1 ||
                value.GetProperty("event").GetString()!=(command=="selftest"
                    ?"contract_selftest_passed":"tls13_quic_selftest_passed") ||
                (command=="selftest" && value.GetProperty("network").GetBoolean()) ||
                (command=="tls-selftest" && (!value.GetProperty("mtls").GetBoolean() ||
                    !value.GetProperty("loopback_only").GetBoolean() ||
                    value.GetProperty("tls").GetString()!="1.3"))) throw new InvalidDataException();
            Model.DiagnosticMessage=command=="selftest"
                ?"Núcleo verificado. A interface e o núcleo estão se comunicando corretamente."
                :"Transporte local verificado com TLS 1.3. " +
                    "Este resultado não valida a conexão com o servidor ou a captura do jogo.";
        }
        catch(OperationCanceledException)
        {
            Model.DiagnosticMessage="A verificação foi interrompida ou excedeu o prazo.";
        }
        catch(FileNotFoundException)
        {
            Model.DiagnosticMessage="Um componente do aplicativo não foi encontrado. " +
                "Reinstale o CysaTia e tente novamente.";
        }
        catch(Exception)
        {
            Model.DiagnosticMessage="Não foi possível verificar o aplicativo. " +
                "Salve um diagnóstico e entre em contato com o suporte.";
        }
        finally
        {
            if(child is not null)
            {
                // The child and its tree are killed if still running, for example after the
                // deadline.
                try { if(!child.HasExited) child.Kill(entireProcessTree:true); }
                catch(InvalidOperationException) { }
                child.Dispose();
            }
            ValidateButton.IsEnabled=true;
            TransportButton.IsEnabled=true;
        }
    }

    /// <summary>
    /// Reads until end of stream and accepts at most 4096 characters: filling the 4097th slot means
    /// there is more output, so the call throws. For example, 4096 characters return normally and
    /// 4097 throw.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader,CancellationToken token)
    {
        // One character of head-room detects oversized output while keeping
        // memory deliberately bounded.
        var buffer=new char[4097];
        int count=0;
        while(count<buffer.Length)
        {
            int read=await reader.ReadAsync(buffer.AsMemory(count),token);
            if(read==0) return new string(buffer,0,count);
            count+=read;
        }
        throw new InvalidDataException("Diagnostic response too large.");
    }
}
