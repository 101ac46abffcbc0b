using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CysaTia.Windows;

/// <summary>
/// Runs the elevated capture helper ("cysatia-core.exe capture &lt;pipe&gt;") and talks to it over a
/// named pipe this process serves: one request line out, then event lines in until the helper
/// closes the pipe, and an optional stop line out.
/// </summary>
internal sealed class GameBridge : IDisposable
{
    private static readonly byte[] StopLine = Encoding.UTF8.GetBytes("{\"schema\":1,\"op\":\"stop\"}\n");
    private readonly string name = "CysaTia.Capture." + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stopped = new();
    private Process? helper;
    private bool stopRequested;

    /// <summary>
    /// The step the run is in, for the log when it fails; "helper_exit" means the helper is gone.
    /// </summary>
    internal string Phase { get; private set; } = "created";
    internal bool Running => helper is { HasExited: false };

    internal GameBridge()
    {
        // CurrentUserOnly keeps other accounts off the pipe; the elevated helper runs as the same
        // user.
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    /// <summary>
    /// Completes when the helper has closed the pipe and exited. Events are handed over from this
    /// method's own continuations, so they arrive on the caller's context. A refused elevation
    /// throws Win32Exception 1223 from the start.
    /// </summary>
    internal async Task RunAsync(object request, Action<JsonElement> onEvent)
    {
        Phase = "starting_helper";
        // Elevation is a Windows verb; elsewhere the helper starts as a plain child.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "cysatia-core.exe"))
        {
            UseShellExecute = true, Verb = OperatingSystem.IsWindows() ? "runas" : "",
            WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add("capture");
        start.ArgumentList.Add(name);
        helper = Process.Start(start) ?? throw new IOException("Capture helper did not start.");

        Phase = "waiting_for_helper";
        // A helper that exits before connecting would otherwise leave the wait open for ever.
        var connected = pipe.WaitForConnectionAsync(stopped.Token);
        if (await Task.WhenAny(connected, helper.WaitForExitAsync(stopped.Token)) != connected)
            throw new IOException("Capture helper exited before connecting.");
        await connected;

        Phase = "sending_request";
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"), stopped.Token);
        await pipe.FlushAsync(stopped.Token);
        Phase = "reading_events";
        // A stop asked for while the helper was still starting is sent as soon as the pipe is open.
        if (stopRequested) await SendStopAsync();

        using var reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 4096, true);
        for (string? line; (line = await AccountBridge.LineAsync(reader, 65536, stopped.Token)) != null;)
        {
            using var document = JsonDocument.Parse(line);
            if (document.RootElement.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException();
            onEvent(document.RootElement.Clone());
        }
        Phase = "waiting_for_helper_exit";
        await WaitForExitAsync();
    }

    internal async Task StopAsync()
    {
        stopRequested = true;
        if (Phase == "reading_events") await SendStopAsync();
    }

    private async Task SendStopAsync()
    {
        try
        {
            await pipe.WriteAsync(StopLine, stopped.Token);
            await pipe.FlushAsync(stopped.Token);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { }
    }

    /// <summary>
    /// Closing the pipe tells the helper that this side is gone; it then ends the capture on its
    /// own.
    /// </summary>
    internal void DisconnectPipe()
    {
        stopped.Cancel();
        pipe.Dispose();
    }

    internal async Task WaitForExitAsync()
    {
        if (helper is not null) await helper.WaitForExitAsync();
        Phase = "helper_exit";
    }

    public void Dispose()
    {
        DisconnectPipe();
        helper?.Dispose();
        stopped.Dispose();
    }
}
