using System.Globalization;
using System.Text.RegularExpressions;
using Lorrolor.Desktop.Core;
using Xunit;

namespace Lorrolor.Desktop.Tests;

public sealed class LocalizationTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("lorrolor-locale-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Walks up from the test output folder to the one holding LorrolorDesktop.slnx. It returns
    /// every .cs file under src/Lorrolor.Desktop joined into one text, and throws if no parent has
    /// that file.
    /// </summary>
    private static string DesktopSources()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "LorrolorDesktop.slnx")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("LorrolorDesktop.slnx");
        return string.Join("\n", Directory.EnumerateFiles(Path.Combine(directory.FullName, "src", "Lorrolor.Desktop"), "*.cs",
            SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    // The literals in key positions: first, or a branch of a ternary; "prefix-" + x is a built key.
    private static IEnumerable<string> Literals(IEnumerable<string> parts, string lead) =>
        parts.SelectMany(part => Regex.Matches(part, $@"(?:{lead})\s*""([\w-]+)""(?!\s*\+)").Select(m => m.Groups[1].Value));

    /// <summary>
    /// Returns the first capture group of every match.
    /// </summary>
    private static IEnumerable<string> Groups(string text, string pattern) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[1].Value);

    /// <summary>
    /// A key counts as resolved only when it reads as non-blank text. KeyNotFoundException and
    /// FormatException count as missing, and any other exception fails the test.
    /// </summary>
    private static bool Resolves(Func<string> read)
    {
        try { return !string.IsNullOrWhiteSpace(read()); }
        catch (Exception error) when (error is KeyNotFoundException or FormatException) { return false; }
    }

    [Fact]
    public void EveryKeyTheCodeReadsResolvesInEveryLocale()
    {
        var code = DesktopSources();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Literal keys in indexer lookups such as T["x"] or text[a ? "x" : "y"].
        keys.UnionWith(Literals(Groups(code, @"\b(?:T|t|Text|text)\[([^\]]*)\]"), "^|[?:]"));
        keys.UnionWith(Literals(Groups(code, @"((?:\b(?:Notice|Confirm|Feedback|Present|Label|AddAsync|Format)|(?<![.\w])Add)\([^;{]*)"),
            @"[?:(,]|(?<![=!<>])="));
        // What ConnectAsync and ErrorKey return is shown as ConnectionManagerWindow's feedback.
        keys.UnionWith(Literals(Groups(code, @"(ConnectAsync\([^)]*\)\s*\{[\s\S]*?\n    \}|ErrorKey\([^)]*\)\s*=>[^;]*)"),
            @"return|phase =|[?:]"));
        // Keys built by concatenation are skipped by Literals, so each runtime-built family is
        // added by hand.
        keys.UnionWith(ConnectionColors.Names.Select(name => "color-" + name));
        keys.UnionWith(new[] { "checking", "startingEngine", "loading" }.Select(state => "stage-" + StartupPresentation.Phase(state)));
        keys.UnionWith(new[] { "Idle", "Checking", "Available", "Current", "Downloading", "Ready", "Failed" }.Select(phase => "update" + phase));
        var recovery = Literals(Groups(code, @"\.Recovery\(([^)]*)\)"), "^|[?:]").Distinct().ToArray();
        var formatted = Groups(code, @"\.Format\(\s*""([\w-]+)""").Distinct().ToArray();
        var replaced = Regex.Matches(code, @"\[\s*""([\w-]+)""\s*\]\.Replace\(\s*""(\{\w+\})""")
            .Select(m => (Key: m.Groups[1].Value, Placeholder: m.Groups[2].Value)).ToArray();

        var text = new Localization(root);
        var missing = new List<string>();
        foreach (var locale in Localization.Locales)
        {
            text.SetLocale(locale);
            Assert.Equal(locale, text.Locale);
            missing.AddRange(keys.Where(key => !Resolves(() => text[key])).Select(key => locale + ": " + key));
            missing.AddRange(recovery.Where(key => !Resolves(() => text.Recovery(key))).Select(key => locale + ": recovery " + key));
            // Format must place its argument in the result. Otherwise the lambda yields "", which
            // Resolves reports as missing.
            missing.AddRange(formatted.Where(key => !Resolves(() => text.Format(key, "engine.example").Contains("engine.example") ? key : ""))
                .Select(key => locale + ": format " + key));
            // A literal key followed by .Replace("{name}", …) must contain that placeholder in
            // every locale.
            missing.AddRange(replaced.Where(r => !text[r.Key].Contains(r.Placeholder)).Select(r => locale + ": " + r.Key + " " + r.Placeholder));
        }
        // Misses are gathered first, so one run lists every locale and key at fault.
        Assert.Empty(missing);
    }

    [Fact]
    public void ASavedLocaleWinsOverTheSystemLanguage()
    {
        WithCulture("de-DE", () =>
        {
            // The first instance saves "ja"; the second must read it back despite the de-DE
            // culture.
            new Localization(root).SetLocale("ja");
            var text = new Localization(root);
            Assert.Equal("ja", text.Locale);
            Assert.Equal("キャンセル", text["cancel"]);
        });
    }

    [Theory]
    [InlineData("xx-YY", "de-DE", "en")] // an unknown saved locale falls back to English, not to the system's
    [InlineData(null, "zh-TW", "zh-HK")]
    public void AnUnknownLocaleFallsBackToEnglish(string? saved, string culture, string expected)
    {
        if (saved is not null) File.WriteAllText(Path.Combine(root, "locale.txt"), saved);
        WithCulture(culture, () => Assert.Equal(expected, new Localization(root).Locale));
    }

    /// <summary>
    /// The culture is restored in finally, so a failed assertion does not leak it into other tests.
    /// </summary>
    private static void WithCulture(string name, Action action)
    {
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(name);
        try { action(); }
        finally { CultureInfo.CurrentUICulture = previous; }
    }
}
