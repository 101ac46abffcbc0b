using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CysaTia.Windows;

/// <summary>
/// Runs the account worker and pairs each JSON reply line on its output with the waiting request by
/// id. Any read error, malformed or unexpected reply, timeout or end of output tears the whole
/// bridge down and fails every waiting request.
/// </summary>
internal sealed class AccountBridge : IDisposable {
    private readonly Process child;
    private readonly CancellationTokenSource stopped = new();
    private readonly SemaphoreSlim writes = new(1);
    private long sequence;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    private int disposed;

    public AccountBridge() {
        child = new Process { StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "cysatia-core.exe")) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false, true),
            WorkingDirectory = AppContext.BaseDirectory
        } };
        child.StartInfo.ArgumentList.Add("account-worker");
        if (!child.Start()) throw new IOException();
        LocalDiagnosticLog.Record("worker_started");
        _ = ReceiveAsync();
        // Standard error is read and discarded so the worker never blocks on a full error pipe.
        _ = DrainAsync();
    }

    private async Task DrainAsync() {
        var buffer = new char[1024];
        try { while (await child.StandardError.ReadAsync(buffer, stopped.Token) != 0) { } } catch { }
    }

    /// <summary>
    /// Returns null only at end of stream with nothing buffered. A line longer than maximum, or
    /// unfinished text at end of stream, throws. The newline is dropped, but a preceding '\r' stays
    /// in the text.
    /// </summary>
    internal static async Task<string?> LineAsync(StreamReader reader, int maximum, CancellationToken ct) {
        var text = new StringBuilder();
        var one = new char[1];
        while (await reader.ReadAsync(one, ct) != 0) {
            if (one[0] == '\n') return text.ToString();
            if (text.Length >= maximum) throw new InvalidDataException();
            text.Append(one[0]);
        }
        return text.Length == 0 ? null : throw new InvalidDataException();
    }

    private async Task ReceiveAsync() {
        try {
            for (string? text; (text = await LineAsync(child.StandardOutput, 65536, stopped.Token)) != null;) {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // A reply with another schema, or an id that is no longer pending (unknown,
                // duplicate or timed out), stops the bridge.
                if (root.GetProperty("schema").GetInt32() != 1 ||
                    !pending.TryRemove(root.GetProperty("id").GetInt64(), out var completion)) throw new InvalidDataException();
                // Cloned because the document is disposed at the end of this iteration.
                completion.TrySetResult(root.Clone());
            }
        } catch (Exception) {
        } finally {
            Dispose();
            foreach (var item in pending) item.Value.TrySetException(new IOException("Account worker stopped."));
            pending.Clear();
        }
    }

    public async Task<JsonElement> SendAsync(string op, string? callback = null, string? deviceId = null, string? name = null, string? invitation = null, byte[]? diagnostic = null) {
        stopped.Token.ThrowIfCancellationRequested();
        var id = Interlocked.Increment(ref sequence);
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing so that a fast reply finds its entry.
        pending[id] = completion;
        try {
            // Writes are serialized so concurrent requests never interleave within one line.
            await writes.WaitAsync(stopped.Token);
            try {
                await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { schema = 1, id, op, callback = callback ?? "", device_id = deviceId ?? "", name = name ?? "", invitation = invitation ?? "", diagnostic }));
                await child.StandardInput.FlushAsync(stopped.Token);
            } finally { writes.Release(); }
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(60), stopped.Token);
        } catch {
            pending.TryRemove(id, out _);
            Dispose();
            throw;
        }
    }

    public void Dispose() {
        // Runs once even when the reader and a sender both fail at the same moment.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopped.Cancel();
        try { if (!child.HasExited) child.Kill(true); } catch (Exception) { }
        foreach (var item in pending) item.Value.TrySetException(new IOException("Account worker stopped."));
        child.Dispose();
    }
}
