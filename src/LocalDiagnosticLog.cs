using System.IO;
using System.Text;
using System.Text.Json;

namespace CysaTia.Windows;

/// <summary>
/// Appends one JSON line per event to the local log that DiagnosticBundle reads. Only names, codes,
/// numbers and booleans are written, never messages, values or addresses, and a failure to log is
/// swallowed so logging never breaks a job.
/// </summary>
internal static class LocalDiagnosticLog
{
    /// <summary>
    /// Past this size the file becomes windows-auth.previous.jsonl, so the two files together stay
    /// near the 2 MiB that DiagnosticBundle reads.
    /// </summary>
    internal const long MaxBytes = 1024 * 1024;
    internal static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CysaTia", "logs", "windows-auth.jsonl");
    private static readonly object Gate = new();

    internal static void Record(string name, string? detail = null, int? httpStatus = null)
        => Write(name, detail, httpStatus, null);

    /// <summary>
    /// Keeps the helper event's name and its numbers and booleans, with nested names joined by
    /// dots; strings such as addresses or paths are left out.
    /// </summary>
    internal static void RecordCapture(JsonElement reply)
    {
        try
        {
            var values = new Dictionary<string, JsonElement>();
            Collect(reply, "", values);
            Write("capture", reply.GetProperty("event").GetString(), null, values);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The message can hold paths or user names, so only the exception type and the phase are
    /// kept.
    /// </summary>
    internal static void RecordGameException(Exception exception, string phase)
        => Write("game_exception", phase + ":" + exception.GetType().Name, null, null);

    /// <summary>
    /// Records which parameters the authorization URL carried; their values include the state and
    /// client data and are never written.
    /// </summary>
    internal static void RecordAppleAuthorization(string url)
    {
        try
        {
            var names = new Uri(url).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')[0]);
            Write("apple_authorization", string.Join(",", names), null, null);
        }
        catch (Exception) { }
    }

    private static void Collect(JsonElement element, string prefix, Dictionary<string, JsonElement> values)
    {
        foreach (var property in element.EnumerateObject())
        {
            string name = prefix + property.Name;
            if (property.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                values[name] = property.Value;
            else if (property.Value.ValueKind == JsonValueKind.Object)
                Collect(property.Value, name + ".", values);
        }
    }

    private static void Write(string name, string? detail, int? httpStatus, Dictionary<string, JsonElement>? values)
    {
        try
        {
            using var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                json.WriteString("time", DateTimeOffset.UtcNow);
                json.WriteString("event", name);
                if (detail is not null) json.WriteString("detail", detail);
                if (httpStatus is { } status) json.WriteNumber("http_status", status);
                if (values is not null)
                {
                    json.WriteStartObject("values");
                    foreach (var (key, value) in values)
                    {
                        json.WritePropertyName(key);
                        value.WriteTo(json);
                    }
                    json.WriteEndObject();
                }
                json.WriteEndObject();
            }
            buffer.WriteByte((byte)'\n');
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length + buffer.Length > MaxBytes)
                    File.Move(FilePath, Path.Combine(file.DirectoryName!, "windows-auth.previous.jsonl"), true);
                using var output = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                buffer.WriteTo(output);
            }
        }
        catch (Exception) { }
    }
}
