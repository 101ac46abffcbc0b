/*
 * Builds an in-memory zip from the tails of two JSONL logs plus a summary. Create reads each file,
 * passes every line through Sanitize, which rebuilds it from a fixed set of fields or drops it,
 * and keeps at most MaxEvents rows. Two flags feed the summary: truncated marks rows lost to size,
 * count or shape limits, and sanitized marks files skipped for being reparse points or unreadable.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CysaTia.Windows;

/// <summary>Builds the bounded diagnostic bundle.</summary>
internal static partial class DiagnosticBundle
{
    /// <summary>
    /// The budget is split evenly across Files, so each file contributes at most 2 MiB / 2 = 1 MiB.
    /// </summary>
    internal const int MaxInputBytes = 2 * 1024 * 1024;
    internal const int MaxEvents = 4000;
    /// <summary>
    /// The older file comes first, so its rows enter the queue first and are the first dropped once
    /// MaxEvents is exceeded.
    /// </summary>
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
                // Reparse points such as symlinks are not followed; skipping one marks the bundle
                // redacted.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    sanitized = true;
                    continue;
                }
                using var input = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // For example, a 3 MiB file gives wanted = 1 MiB, so the read seeks to 1 MiB
                // before the end.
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
                // Read can return fewer bytes than asked, so the loop repeats until the buffer is
                // full or the stream ends.
                while (read < bytes.Length && (count = input.Read(bytes, read, bytes.Length - read)) > 0)
                    read += count;
                var text = Encoding.UTF8.GetString(bytes, 0, read);
                // A tail read usually starts mid-line, so text before the first newline is
                // dropped. With no newline at all, IndexOf gives -1, start becomes 0 and the whole
                // chunk is skipped.
                var start = skipped ? text.IndexOf('\n') + 1 : 0;
                if (skipped && start == 0) continue;
                while (start < text.Length)
                {
                    var end = text.IndexOf('\n', start);
                    if (end < 0) end = text.Length;
                    // Lines longer than 4096 chars, blank lines and any line Sanitize rejects are
                    // dropped and mark the bundle bounded.
                    if (end - start <= 4096 && Sanitize(text[start..end], now) is { } row)
                    {
                        events.Enqueue(row);
                        // The oldest row is evicted, so the newest MaxEvents rows survive.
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
        // leaveOpen keeps buffer usable, and disposing the archive before ToArray writes its
        // central directory.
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
            // Rows are joined with newlines, adding a trailing one only when at least one row
            // exists.
            Write(zip, "events.jsonl", string.Join("\n", events) + (events.Count > 0 ? "\n" : ""));
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Returns the row rebuilt from the fields LocalDiagnosticLog writes, or null for anything else:
    /// another shape, an unknown field, a time outside the summary's 48 h window, or a name or
    /// detail outside the safe set, which keeps addresses, paths and messages out of the bundle.
    /// </summary>
    internal static string? Sanitize(string line, DateTimeOffset now)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // The row is rejected unless it is an object whose time falls in the last 48 h and
            // whose event matches SafeName.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("time", out var timeElement) || !timeElement.TryGetDateTimeOffset(out var time) ||
                time < now.AddHours(-48) || time > now ||
                !root.TryGetProperty("event", out var name) || name.ValueKind != JsonValueKind.String ||
                !SafeName().IsMatch(name.GetString()!))
                return null;
            using var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                // Properties are copied in input order. Any name not listed below, or a listed
                // name whose value fails its guard, reaches default and rejects the whole row; for
                // example, "detail": 5 returns null.
                foreach (var property in root.EnumerateObject())
                {
                    var value = property.Value;
                    switch (property.Name)
                    {
                        // Times are normalized to UTC.
                        case "time": json.WriteString("time", time.ToUniversalTime()); break;
                        case "event": json.WriteString("event", value.GetString()); break;
                        case "detail" when value.ValueKind == JsonValueKind.String && SafeDetail().IsMatch(value.GetString()!):
                            json.WriteString("detail", value.GetString()); break;
                        case "http_status" when value.TryGetInt32(out var status):
                            json.WriteNumber("http_status", status); break;
                        case "values" when value.ValueKind == JsonValueKind.Object:
                            json.WriteStartObject("values");
                            foreach (var item in value.EnumerateObject())
                            {
                                // A single bad nested name, or a value that is not a number or
                                // boolean, rejects the whole row.
                                if (!SafeName().IsMatch(item.Name) ||
                                    item.Value.ValueKind is not (JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
                                    return null;
                                json.WritePropertyName(item.Name);
                                item.Value.WriteTo(json);
                            }
                            json.WriteEndObject();
                            break;
                        default: return null;
                    }
                }
                json.WriteEndObject();
            }
            // The writer is disposed above first, so every byte is flushed into buffer.
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// \A and \z anchor the whole string, so no trailing newline slips through. Names are 1 to 64
    /// lowercase letters, digits, underscores or dots.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-z0-9_.]{1,64}\z")]
    private static partial System.Text.RegularExpressions.Regex SafeName();

    /// <summary>
    /// Details may be empty and exclude spaces, slashes and @.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z0-9_.,:-]{0,256}\z")]
    private static partial System.Text.RegularExpressions.Regex SafeDetail();

    private static void Write(ZipArchive zip, string name, string content)
    {
        // UTF8Encoding(false) writes no BOM, and disposing the writer flushes and closes the
        // entry.
        using var stream = new StreamWriter(
            zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        stream.Write(content);
    }
}
