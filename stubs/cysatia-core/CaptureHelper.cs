// Stand-in for the elevated capture helper with its packet-capture driver and the game relay,
// which can't be had here: it checks the request and the real game process, holds the capture
// mutex, reports the steps a redirect goes through and follows the game until it exits. No packet
// is captured or relayed.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace CysaTia.Core;

internal static class CaptureHelper
{
    internal static int Run(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(10000);
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true, NewLine = "\n" };
        void Send(string name, JsonObject? fields = null)
        {
            var line = Program.Event(name);
            foreach (var (key, value) in fields ?? []) line[key] = value?.DeepClone();
            try { writer.WriteLine(line.ToJsonString()); } catch (IOException) { }
        }

        var request = JsonNode.Parse(reader.ReadLine() ?? "{}")!.AsObject();
        if ((int?)request["schema"] != 1 || string.IsNullOrEmpty((string?)request["relay_id"]) ||
            string.IsNullOrEmpty((string?)request["original_adapter"]))
        {
            Send("invalid_game_request", new() { ["code"] = "invalid_request" });
            return 1;
        }
        Process game;
        try
        {
            game = Process.GetProcessById((int)request["pid"]!);
            if (!string.Equals(game.MainModule?.FileName, (string?)request["executable"], StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();
        }
        catch (Exception)
        {
            Send("game_process_unavailable", new() { ["code"] = "process_unavailable" });
            return 1;
        }
        using var active = new Mutex(false, @"Global\CysaTia.Capture.Active");
        bool owned;
        try { owned = active.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            Send("game_busy", new() { ["code"] = "capture_active" });
            return 1;
        }
        try
        {
            foreach (var step in new[] { "relay_authorizing", "relay_connecting", "capture_starting" }) Send(step);
            Send(string.IsNullOrEmpty((string?)request["backup_adapter"]) ? "path_fixed" : "path_home");
            Send("protection_state", new() { ["known"] = true, ["direct_established"] = 0 });
            Send("redirect_ready");
            // A stop line or a closed pipe ends the redirect; the helper still waits for the game,
            // because its open connections keep using the capture until it exits.
            var stop = Task.Run(() =>
            {
                try
                {
                    for (string? line; (line = reader.ReadLine()) != null;)
                        if ((string?)JsonNode.Parse(line)?["op"] == "stop") return true;
                }
                catch (Exception) { }
                return false;
            });
            var exited = game.WaitForExitAsync();
            if (Task.WaitAny(stop, exited) == 0)
            {
                if (stop.Result) Send("redirect_stopping_wait_for_game_exit");
                exited.Wait();
            }
            else Send("target_exited", new() { ["pid"] = game.Id });
            return 0;
        }
        finally { active.ReleaseMutex(); }
    }
}
