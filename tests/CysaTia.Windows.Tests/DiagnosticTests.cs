/*
 * Checks the local diagnostic log and the bundle built from it. Rows recorded through
 * LocalDiagnosticLog must reach the zip's events.jsonl entry reduced to event names, detail codes
 * and plain values. Sanitize must drop rows that are too old, dated ahead, or of another shape. A
 * file over MaxBytes must roll over to a previous file.
 */
using System.IO.Compression;
using System.Text.Json;

namespace CysaTia.Windows.Tests;

public class DiagnosticTests
{
    /// <summary>
    /// The log's own folder; DiagnosticBundle.Create reads its rows from here.
    /// </summary>
    private static readonly string Folder = Path.GetDirectoryName(LocalDiagnosticLog.FilePath)!;

    /// <summary>
    /// Builds a bundle for the given time and returns one string per non-empty line of
    /// events.jsonl.
    /// </summary>
    private static string[] BundleEvents(DateTimeOffset now)
    {
        using var zip = new ZipArchive(new MemoryStream(DiagnosticBundle.Create(Folder, now)));
        using var reader = new StreamReader(zip.GetEntry("events.jsonl")!.Open());
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void LoggedRowsReachTheBundleWithoutValues()
    {
        string marker = "marker_" + Guid.NewGuid().ToString("N");
        LocalDiagnosticLog.Record(marker, "invalid_callback", 400);
        // Only the query's parameter names reach the bundle, as "client_id,state"; their values do
        // not.
        LocalDiagnosticLog.RecordAppleAuthorization("https://appleid.apple.com/auth/authorize?client_id=secret-client&state=" + marker);
        // The adapter address is dropped. Numeric and boolean counts are flattened to dotted keys
        // such as "counts.claimed".
        using (var reply = JsonDocument.Parse("{\"schema\":1,\"event\":\"redirect_counts\",\"adapter\":\"198.51.100.7\",\"counts\":{\"claimed\":3,\"new_capture_disabled\":false}}"))
            LocalDiagnosticLog.RecordCapture(reply.RootElement);
        // Only the context and the exception's type name are kept; the message text, a path here,
        // is not.
        LocalDiagnosticLog.RecordGameException(new IOException("C:\\Users\\maria\\secret"), "reading_events");

        // One second ahead, so the rows just written fall inside the window.
        string all = string.Join("\n", BundleEvents(DateTimeOffset.UtcNow.AddSeconds(1)));
        Assert.Contains("\"event\":\"" + marker + "\",\"detail\":\"invalid_callback\",\"http_status\":400", all);
        Assert.Contains("\"detail\":\"client_id,state\"", all);
        Assert.Contains("\"detail\":\"redirect_counts\",\"values\":{\"schema\":1,\"counts.claimed\":3,\"counts.new_capture_disabled\":false}", all);
        Assert.Contains("\"detail\":\"reading_events:IOException\"", all);
        Assert.DoesNotContain("secret", all);
        Assert.DoesNotContain("198.51.100.7", all);
        Assert.DoesNotContain("maria", all);
    }

    [Fact]
    public void SanitizeKeepsOnlyRecentRowsOfTheLogsOwnShape()
    {
        var now = DateTimeOffset.Parse("2026-12-13T12:00:00Z");
        // Builds a log row with the fixed event restore_ok, a time, and any extra properties.
        string Row(string time, string rest = "") => "{\"time\":\"" + time + "\",\"event\":\"restore_ok\"" + rest + "}";
        Assert.Equal("{\"time\":\"2026-12-13T11:00:00+00:00\",\"event\":\"restore_ok\",\"detail\":\"a_b\",\"http_status\":404}",
            DiagnosticBundle.Sanitize(Row("2026-12-13T11:00:00+00:00", ",\"detail\":\"a_b\",\"http_status\":404"), now));
        // Rows exactly 48 hours old are kept; at 307, one second older is dropped.
        Assert.NotNull(DiagnosticBundle.Sanitize(Row("2026-12-11T12:00:00+00:00"), now));
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-11T11:59:59+00:00"), now));
        // A row one second after "now" is dropped.
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-13T12:00:01+00:00"), now));
        // A property outside the log's set is refused, even with a plain value.
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-13T11:00:00+00:00", ",\"email\":\"a\""), now));
        // Details that look like an address or a path, and string values at 312, remove the whole
        // row.
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-13T11:00:00+00:00", ",\"detail\":\"maria@example.com\""), now));
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-13T11:00:00+00:00", ",\"detail\":\"C:\\\\Users\""), now));
        Assert.Null(DiagnosticBundle.Sanitize(Row("2026-12-13T11:00:00+00:00", ",\"values\":{\"ip\":\"192.0.2.1\"}"), now));
        // An event name not in the log's own form, and input that is not a JSON object (314, 315),
        // give null.
        Assert.Null(DiagnosticBundle.Sanitize("{\"time\":\"2026-12-13T11:00:00Z\",\"event\":\"Home Wi-Fi\"}", now));
        Assert.Null(DiagnosticBundle.Sanitize("not json", now));
        Assert.Null(DiagnosticBundle.Sanitize("[1]", now));
    }

    [Fact]
    public void AFullLogRollsOverToThePreviousFile()
    {
        string old = "old_" + Guid.NewGuid().ToString("N");
        LocalDiagnosticLog.Record(old);
        // Pushes the file past MaxBytes, so the next Record at 325 moves the old content to
        // windows-auth.previous.jsonl and starts a small current file.
        File.AppendAllText(LocalDiagnosticLog.FilePath, new string(' ', (int)LocalDiagnosticLog.MaxBytes) + "\n");
        string fresh = "fresh_" + Guid.NewGuid().ToString("N");
        LocalDiagnosticLog.Record(fresh);

        Assert.True(new FileInfo(LocalDiagnosticLog.FilePath).Length < 1024);
        Assert.Contains(old, File.ReadAllText(Path.Combine(Folder, "windows-auth.previous.jsonl")));
        // The new row still reaches the bundle after the rollover.
        Assert.Contains(BundleEvents(DateTimeOffset.UtcNow.AddSeconds(1)), r => r.Contains(fresh));
    }
}
