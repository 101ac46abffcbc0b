// Stand-in for the update server and the installer, which can't be had here: the "feed" is a
// folder named in update-config.json, holding latest.json and the package zip it names; the
// installer extracts the staged package over the app folder.
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;

namespace CysaTia.Core;

internal static class Updater
{
    private static string Stage => Path.Combine(AppContext.BaseDirectory, "update-stage", "package.zip");

    internal static int Check()
    {
        try
        {
            string folder = AppContext.BaseDirectory;
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "update-config.json")))!;
            if ((int?)config["schema"] != 1) throw new InvalidDataException();
            if ((string?)config["feed"] is not { Length: > 0 } feed)
                return Done("update_disabled");
            string feedFolder = Path.GetFullPath(feed, folder);
            if (!Directory.Exists(feedFolder)) throw new DirectoryNotFoundException();
            string latestPath = Path.Combine(feedFolder, "latest.json");
            if (!File.Exists(latestPath)) return Done("update_current");
            var latest = JsonNode.Parse(File.ReadAllText(latestPath))!;
            var offered = Version.Parse((string)latest["version"]!);
            var installed = AssemblyName.GetAssemblyName(Path.Combine(folder, "CysaTia.Windows.dll")).Version!;
            // Compared on three parts, so "1.0.0" is the same version as assembly 1.0.0.0.
            if (new Version(offered.Major, offered.Minor, Math.Max(offered.Build, 0)) <= new Version(installed.Major, installed.Minor, installed.Build))
                return Done("update_current");
            Directory.CreateDirectory(Path.GetDirectoryName(Stage)!);
            File.Copy(Path.Combine(feedFolder, Path.GetFileName((string)latest["package"]!)), Stage, true);
            return Done("update_ready");
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>
    /// The installer runs from a copy in a temporary folder, so extracting over the app folder can
    /// also replace this program.
    /// </summary>
    internal static int Apply()
    {
        if (!File.Exists(Stage)) return 1;
        string copy = Path.Combine(Path.GetTempPath(), "cysatia-installer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "cysatia-core*"))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // Detached: on Windows a shell start inherits no handle, so the app's read of this
        // program's output ends when this program exits; elsewhere the standard streams are new
        // pipes for the same reason.
        bool windows = OperatingSystem.IsWindows();
        var start = new ProcessStartInfo(Path.Combine(copy, Path.GetFileName(Environment.ProcessPath!)))
        {
            UseShellExecute = windows, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = !windows, RedirectStandardOutput = !windows, RedirectStandardError = !windows
        };
        start.ArgumentList.Add("update-install");
        start.ArgumentList.Add(AppContext.BaseDirectory);
        using var installer = Process.Start(start);
        return installer is null ? 1 : Done("update_started");
    }

    /// <summary>
    /// Holds the maintenance mutex that a starting app waits for, lets the app exit, then replaces
    /// the files and removes the stage.
    /// </summary>
    internal static int Install(string folder)
    {
        using var maintenance = new Mutex(false, @"Global\CysaTia.Maintenance");
        try { maintenance.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            foreach (var app in Process.GetProcessesByName("CysaTia.Windows"))
                using (app) app.WaitForExit(TimeSpan.FromMinutes(2));
            string stage = Path.Combine(folder, "update-stage");
            ZipFile.ExtractToDirectory(Path.Combine(stage, "package.zip"), folder, true);
            Directory.Delete(stage, true);
            return 0;
        }
        finally { maintenance.ReleaseMutex(); }
    }

    private static int Done(string name)
    {
        Program.Print(Program.Event(name));
        return 0;
    }
}
