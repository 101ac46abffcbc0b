using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CysaTia.Windows;

/// <summary>Builds the bounded diagnostic bundle.</summary>
internal static partial class DiagnosticBundle
{
    internal const int MaxInputBytes = 2 * 1024 * 1024;
    internal const int MaxEvents = 4000;
    private static readonly string[] Files = ["windows-auth.previous.jsonl", "windows-auth.jsonl"];

    internal static byte[] Create(string directory, DateTimeOffset now)
    {
        var events = new Queue<string>();
        var truncated = false;
        var sanitized = false;
        foreach (var name in Files)
        {
            try
            {
                var path = Path.Combine(directory, name);
                if (!File.Exists(path)) continue;
                // Reparse points such as links are skipped rather than followed, and this is
                // marked as a redaction.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    sanitized = true;
                    continue;
                }
                using var input = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Each file gets an equal share of the input cap, 1 MiB apiece for two files, and
                // only its tail is read.
                var wanted = (int)Math.Min(input.Length, MaxInputBytes / Files.Length);
                var skipped = input.Length > wanted;
                if (skipped)
                {
                    input.Seek(-wanted, SeekOrigin.End);
                    truncated = true;
                }
                var bytes = new byte[wanted];
                var read = 0;
                int count;
                while (read < bytes.Length && (count = input.Read(bytes, read, bytes.Length - read)) > 0)
                    read += count;
                var text = Encoding.UTF8.GetString(bytes, 0, read);
                // After seeking into the middle, the first line is probably partial, so reading
                // starts after the first newline. With no newline, the whole chunk is dropped.
                var start = skipped ? text.IndexOf('\n') + 1 : 0;
                if (skipped && start == 0) continue;
                while (start < text.Length)
                {
                    var end = text.IndexOf('\n', start);
                    if (end < 0) end = text.Length;
                    // Lines over 4096 characters, and lines Sanitize rejects, are dropped and
                    // counted as bounding.
                    if (end - start <= 4096 && Sanitize(text[start..end], now) is { } row)
                    {
                        events.Enqueue(row);
                        // Only the newest MaxEvents rows are kept. The previous file is read
                        // first, so its rows are the first to be evicted.
                        if (events.Count > MaxEvents)
                        {
                            events.Dequeue();
                            truncated = true;
                        }
                    }
                    else truncated = true;
                    start = end + 1;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                sanitized = true;
            }
        }
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, and disposal writes the
        // central directory before ToArray.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(zip, "summary.json", JsonSerializer.Serialize(new
            {
                schema = 1,
                created_at = now,
                from = now.AddHours(-48),
                to = now,
                product_version = typeof(DiagnosticBundle).Assembly.GetName().Version?.ToString(),
                update_channel = "production",
                os_version = Environment.OSVersion.Version.ToString(),
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                dotnet_version = Environment.Version.ToString(),
                event_count = events.Count,
                bounded = truncated,
                redacted = sanitized,
                redactions = new[] { "credentials", "account_ids", "device_names", "addresses",
                    "traffic", "game_data", "dumps" },
            }));
            Write(zip, "events.jsonl", string.Join("\n", events) + (events.Count > 0 ? "\n" : ""));
        }
        return buffer.ToArray();
    }

    private static void Write(ZipArchive zip, string name, string content)
    {
        using var stream = new StreamWriter(
            zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        stream.Write(content);
    }
}
