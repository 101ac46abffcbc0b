/*
 * Tests the L language table. Apply switches between pt-BR and en, optionally saving the choice in
 * language.json, and notifies both L.Changed and the indexer's PropertyChanged. Load prefers a
 * saved supported code and otherwise follows the system UI culture. Presentation texts follow each
 * switch. Dispose deletes the saved file and returns to pt-BR, so every test starts from the
 * default.
 */
using System.ComponentModel;
using System.Globalization;

namespace CysaTia.Windows.Tests;

public sealed class LanguageTests : IDisposable
{
    private static readonly string Saved = Path.Combine(Setup.Folder, "CysaTia", "language.json");

    public void Dispose()
    {
        File.Delete(Saved);
        L.Apply("pt-BR", false);
    }

    [Fact]
    public void ApplySwitchesTheTableAndTellsTheWindow()
    {
        int changed = 0;
        var raised = new List<string?>();
        Action count = () => changed++;
        PropertyChangedEventHandler record = (_, e) => raised.Add(e.PropertyName);
        L.Changed += count;
        L.Instance.PropertyChanged += record;
        try
        {
            L.Apply("en", false);
            // The indexer gives the same text as T, and text with no entry comes back unchanged.
            Assert.Equal(("en", "Connections", "Connections", "Texto sem tradução"), (L.Code, L.T("Conexões"), L.Instance["Conexões"], L.T("Texto sem tradução")));
            // F translates the format first, then fills in the arguments with the active culture,
            // so 1.5 prints "1.5" in English and "1,5" in pt-BR at 371.
            Assert.Equal("Day 2 of 3 · 5 min 07 s left", L.F("Dia {0} de 3 · saldo de {1} min {2:00} s", 2, 5, 7));
            Assert.Equal("1.5", L.F("{0}", 1.5));
            // Applying with false writes no file.
            Assert.False(File.Exists(Saved));

            // "fr" is not supported. Nothing changes and nothing is raised, so both counts stay at
            // 1 from the earlier en switch.
            L.Apply("fr", true);
            Assert.Equal("en", L.Code);
            Assert.Equal((1, 1), (changed, raised.Count));
            // "Item[]" is the indexer's property name, which makes bindings to L.Instance["…"]
            // refresh.
            Assert.Equal("Item[]", raised[0]);

            L.Apply("pt-BR", false);
            Assert.Equal(("Conexões", "1,5"), (L.T("Conexões"), L.F("{0}", 1.5)));
        }
        finally
        {
            L.Changed -= count;
            L.Instance.PropertyChanged -= record;
        }
    }

    [Fact]
    public void LoadPrefersTheSavedChoiceThenTheSystemLanguage()
    {
        var system = CultureInfo.CurrentUICulture;
        try
        {
            // Saves en, then switches to pt-BR without saving. Load then takes the saved en over
            // the pt-PT culture.
            L.Apply("en", true);
            L.Apply("pt-BR", false);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-PT");
            L.Load();
            Assert.Equal("en", L.Code);

            // An unsupported saved code is ignored: pt-PT maps to pt-BR, en-GB at 395 to en. The
            // file is left untouched, as 398 checks.
            File.WriteAllText(Saved, "{\"schema\":1,\"code\":\"de\"}");
            L.Load();
            Assert.Equal("pt-BR", L.Code);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-GB");
            L.Load();
            Assert.Equal("en", L.Code);
            Assert.Equal("{\"schema\":1,\"code\":\"de\"}", File.ReadAllText(Saved));
        }
        finally { CultureInfo.CurrentUICulture = system; }
    }

    [Fact]
    public void TheModelsTextsFollowTheLanguage()
    {
        // Texts are set in Portuguese first. The notice keeps its format and argument, so it can
        // be rebuilt in the new language.
        var model = new Presentation(false) { DiagnosticMessage = "Verificando…" };
        model.SetNotice("Preparando entrada com {0}…", "Google");
        model.ApplyRelays(System.Text.Json.JsonDocument.Parse("[{\"id\":\"br\",\"country_code\":\"br\",\"city\":\"São Paulo\"}]").RootElement);
        var languages = model.Languages.Select(l => l.Name);
        Assert.Equal(new[] { "Português (Brasil)", "English" }, languages);

        // Choosing English and calling RefreshLanguage switches the texts and saves the choice
        // (418).
        model.SelectedLanguage = model.Languages[1];
        model.RefreshLanguage();
        Assert.Equal(("Disconnected", "Checking…", "Preparing sign-in with Google…", "Connect game"),
            (model.StatusLabel, model.DiagnosticMessage, model.Notice, model.ConnectLabel));
        Assert.Equal("CysaTia for Windows · " + model.ProductVersion, model.VersionLabel);
        // The country name comes from country_code and is translated, while the city stays as
        // given.
        Assert.Equal("São Paulo · Brazil", model.Relays[0].Label);
        Assert.True(File.Exists(Saved));

        // Calling L.Apply directly also updates the model's texts, with no RefreshLanguage call.
        L.Apply("pt-BR", false);
        Assert.Equal(("Desconectado", "Verificando…", "Preparando entrada com Google…"),
            (model.StatusLabel, model.DiagnosticMessage, model.Notice));
        Assert.Equal("São Paulo · Brasil", model.Relays[0].Label);
    }
}
