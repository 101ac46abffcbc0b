using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CysaTia.Windows;

public sealed record LanguageChoice(string Code, string Name);

/// <summary>
/// The interface language. Portuguese texts are the keys, so Portuguese needs no table and a text
/// missing from a translation still shows in Portuguese instead of disappearing.
/// </summary>
public sealed class L : INotifyPropertyChanged
{
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CysaTia", "language.json");
    private static IReadOnlyDictionary<string, string> table = new Dictionary<string, string>();

    public static IReadOnlyList<LanguageChoice> Languages { get; } =
        [new("pt-BR", "Português (Brasil)"), new("en", "English")];
    /// <summary>
    /// The one source that TrExtension bindings read through the indexer.
    /// </summary>
    public static L Instance { get; } = new();
    public static string Code { get; private set; } = "pt-BR";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("pt-BR");
    public static event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private L() { }

    public string this[string key] => T(key);

    public static string T(string text) => table.TryGetValue(text, out var translated) ? translated : text;

    public static string F(string format, params object?[] args) => string.Format(Culture, T(format), args);

    /// <summary>
    /// The saved choice wins; without one the system language is used when it is listed, by its
    /// full tag or its parent (en-US gives en), else Portuguese. Nothing is saved here.
    /// </summary>
    public static void Load()
    {
        string? code = null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(PathName));
            if (document.RootElement.GetProperty("schema").GetInt32() == 1)
                code = document.RootElement.GetProperty("code").GetString();
        }
        catch (Exception) { }
        var system = CultureInfo.CurrentUICulture;
        code = Listed(code) ? code : Listed(system.Name) ? system.Name : Listed(system.Parent.Name) ? system.Parent.Name : "pt-BR";
        Apply(code!, false);
    }

    /// <summary>
    /// An unlisted code is ignored. The indexer change ("Item[]") refreshes every TrExtension
    /// binding, and Changed lets the window refresh the model's own texts.
    /// </summary>
    public static void Apply(string code, bool save)
    {
        if (!Listed(code)) return;
        table = code == "pt-BR" ? new Dictionary<string, string>() : Table(code);
        Code = code;
        Culture = CultureInfo.GetCultureInfo(code);
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
        Changed?.Invoke();
        if (!save) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            File.WriteAllText(PathName, JsonSerializer.Serialize(new { schema = 1, code }));
        }
        catch (Exception) { }
    }

    private static bool Listed(string? code) => Languages.Any(l => l.Code == code);

    private static Dictionary<string, string> Table(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"CysaTia.Windows.Languages.{code}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
