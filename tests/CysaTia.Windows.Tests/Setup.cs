using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CysaTia.Windows.Tests;

/// <summary>
/// Runs before any test touches the app: the files the app keeps under LOCALAPPDATA (the log,
/// language.json, connections.json) go to a fresh temporary folder. The tests share the log and
/// the language, so they run one at a time.
/// </summary>
internal static class Setup
{
    internal static readonly string Folder = Directory.CreateTempSubdirectory("cysatia-tests-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    /// <summary>A state file of the stand-in core for one test, with the given JSON if any.</summary>
    internal static string CoreState(string? json = null)
    {
        string path = Path.Combine(Folder, "core-" + Guid.NewGuid().ToString("N") + ".json");
        if (json is not null) File.WriteAllText(path, json);
        Environment.SetEnvironmentVariable("CYSATIA_CORE_STATE", path);
        return path;
    }
}
