/*
 * Loads UI strings for nine locales from two embedded JSON resources and looks them up by key in
 * the current locale. The locale comes from a saved text file if one can be read, and otherwise
 * from the current UI culture. SetLocale saves a new choice and raises Changed so listeners can
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Lorrolor.Desktop;
public sealed class Localization
{
    /// <summary>
    /// Position matters: a locale's index here selects its entry in every messages array and its
    /// name in LanguageNames.
    /// </summary>
    public static readonly string[] Locales = ["en", "zh", "zh-HK", "ja", "ko", "de", "fr", "es", "pt"];
    public static readonly string[] LanguageNames = ["English","简体中文","繁體中文","日本語","한국어","Deutsch","Français","Español","Português"];
    readonly Dictionary<string, string[]> messages;
    readonly Dictionary<string, Dictionary<string, string>> recoveryMessages;
    readonly string preferencePath;
    public event Action? Changed;
    public string Locale { get; private set; }
    public DesktopConnectionMode ConnectionMode { get; set; }
    public string? RemoteHost { get; set; }
    public Localization(string dataRoot)
    {
        preferencePath = Path.Combine(dataRoot, "locale.txt");
        using var messageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorrolor.Desktop.Resources.strings.json") ?? throw new InvalidOperationException("Missing embedded native translations.");
        messages = JsonSerializer.Deserialize<Dictionary<string, string[]>>(messageStream)!;
        using var recoveryStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorrolor.Desktop.Resources.connection-recovery.json") ?? throw new InvalidOperationException("Missing embedded connection recovery translations.");
        recoveryMessages = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(recoveryStream)!;
        // Requiring one entry per locale keeps the indexer from reading past the end of any array.
        if (messages.Values.Any(values => values.Length != Locales.Length)) throw new InvalidOperationException("Incomplete native translations.");
        Locale = Normalize(CultureInfo.CurrentUICulture.Name);
        // A readable saved file overrides the culture; read failures keep the culture-derived
        // value.
        try { if (File.Exists(preferencePath)) Locale = Normalize(File.ReadAllText(preferencePath).Trim()); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Locale only ever holds a Locales entry, so IndexOf never returns -1; an unknown key throws.
    /// </summary>
    public string this[string key] => messages[key][Array.IndexOf(Locales, Locale)];
    public string Format(string key, params object?[] args) => string.Format(CultureInfo.GetCultureInfo(Locale), this[key], args);
    public string Recovery(string key) => recoveryMessages[Locale][key];
    public void SetLocale(string locale)
    {
        // Unknown or unchanged locales are ignored, so Changed fires only on a real switch, even
        // if saving fails.
        if (!Locales.Contains(locale, StringComparer.Ordinal) || locale == Locale) return;
        Locale = locale;
        try { Directory.CreateDirectory(Path.GetDirectoryName(preferencePath)!); File.WriteAllText(preferencePath, locale); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        Changed?.Invoke();
    }
    static string Normalize(string locale)
    {
        if (Locales.Contains(locale)) return locale;
        // For example, "zh-TW" becomes "zh-HK" and "zh-CN" becomes "zh".
        if (locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return locale.Contains("TW", StringComparison.OrdinalIgnoreCase) || locale.Contains("HK", StringComparison.OrdinalIgnoreCase) ? "zh-HK" : "zh";
        // For example, "de-AT" becomes "de", while "it-IT" or an empty name becomes "en".
        var language = locale.Split('-')[0].ToLowerInvariant();
        return Locales.Contains(language) ? language : "en";
    }
}

public enum DesktopConnectionMode { Local, Remote }
