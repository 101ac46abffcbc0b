// Stand-in for cysatia-core.exe, which is not in this repository: it answers the app's commands,
// with its server-side state in one JSON file. Each part names the
// outside service it replaces at its top.
using System.Text;
using System.Text.Json.Nodes;

namespace CysaTia.Core;

internal static class Program
{
    private static readonly StreamWriter Output = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

    private static int Main(string[] args) => args switch
    {
        ["selftest"] => SelfTests.Contract(),
        ["tls-selftest"] => SelfTests.Tls(),
        ["update-check"] => Updater.Check(),
        ["update-apply"] => Updater.Apply(),
        ["update-install", var folder] => Updater.Install(folder),
        ["account-worker"] => AccountWorker.Run(),
        ["capture", var pipe] => CaptureHelper.Run(pipe),
        _ => 2
    };

    /// <summary>One JSON object a line, UTF-8 without a byte order mark.</summary>
    internal static void Print(JsonObject line) => Output.WriteLine(line.ToJsonString());

    internal static JsonObject Event(string name) => new() { ["schema"] = 1, ["event"] = name };
}
