using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Environments;

/// <summary>
/// Serves translated <see cref="PresentAttribute"/> labels (display name + short name + enum
/// value tags) from JSON catalogs in the <c>StepPresentCatalog/</c> folder next to the
/// executable — one file per language, named <c>catalog.{lang}.json</c> — so an editor or
/// translator can change the terms without rebuilding.
///
/// The language (which catalog to read) is request-scoped — the <c>lang</c> query parameter,
/// else the browser's cultural context (<see cref="ResolveLanguage"/>), else the configured
/// language.
///
/// File shape:
/// <code>
/// {
///   "labels": { "&lt;Property name&gt;": { "name": "...", "shortName": "...", "valueLabels": { "&lt;int&gt;": "..." } } }
/// }
/// </code>
/// Any missing file, key or value simply falls back to the English text supplied by the caller,
/// so an empty <c>labels</c> object makes a language behave exactly like English. A malformed
/// file is ignored (English is served) and, being re-stat'ed on every request, a fix takes
/// effect on the next request without any restart or redeploy.
/// </summary>
public sealed class PresentCatalogService
{
    /// <summary>Catalogs live under this directory, directly under the executable's base
    /// directory, one file per language named <c>catalog.{lang}.json</c>.</summary>
    public const string CatalogFolder = "StepPresentCatalog";

    /// <summary>One label of a language's catalog: per <c>[Present]</c> property name, the display
    /// name, the short (fixed-width) name (either may be null) and an optional rendered-value label
    /// map keyed by enum int value.</summary>
    public sealed record PresentLabel(
        string Name,
        string ShortName,
        IReadOnlyDictionary<int, string>? ValueLabels = null);

    /// <summary>
    /// A single shared empty map is returned for English and for every failed or missing catalog.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PresentLabel> Empty =
        new Dictionary<string, PresentLabel>();

    // Enum value labels for English come from the enums themselves (reflection), generated once
    // per property: each declared enum value → its name spaced at capital boundaries.
    // Language catalogs override per value.
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<int, string>?> EnglishValueLabelCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The file's write time is stored with its labels so a later edit can be detected.
    /// </summary>
    private sealed record CacheSlot(DateTime FileWriteTimeUtc, IReadOnlyDictionary<string, PresentLabel> Labels);

    private readonly UserService _userService;
    private readonly ILogger<PresentCatalogService> _logger;
    private readonly ConcurrentDictionary<string, CacheSlot> _cache = new();

    public PresentCatalogService(UserService userService, ILogger<PresentCatalogService> logger)
    {
        _userService = userService;
        _logger = logger;
    }

    public static string CatalogDirectory => Path.Combine(AppContext.BaseDirectory, CatalogFolder);

    /// <summary>Resolves the request's display language: the <c>lang</c> query parameter first,
    /// then the browser's actual language preference (Accept-Language, first entry), then the
    /// configured <c>UserConfig.LanguageCode</c>. Normalised to a catalog key — "en", "zh-Hans",
    /// "zh-Hant".</summary>
    public string ResolveLanguage(HttpRequest request)
    {
        try
        {
            var query = request?.Query["lang"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(query)) return Normalize(query);

            // An explicit lang override (above) always wins; otherwise follow the
            // browser's actual cultural context, the way a culture-aware component would.
            var accept = request?.Headers.AcceptLanguage.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(accept))
            {
                // Only the first entry is used and q-weights are ignored: "zh-TW,zh;q=0.9" →
                // "zh-TW" → "zh-Hant".
                var first = accept.Split(',')[0].Split(';')[0].Trim();
                // A bare "*" names no language, so it falls through to the configured one.
                if (first.Length > 0 && first != "*") return Normalize(first);
            }

            // Any failure while reading the request or config falls back to English.
            return Normalize(_userService?.UserConfig?.LanguageCode);
        }
        catch { return "en"; }
    }

    /// <summary>Catalog key for a supplied language: zh-Hans / zh-Hant (any zh tag), vi, ja,
    /// else en.</summary>
    public static string Normalize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return "en";
        lang = lang.Trim();
        // Chinese is handled before the primary-tag split so the script or region can pick the
        // variant: "zh-TW" → "zh-Hant", while "zh-CN" and bare "zh" → "zh-Hans".
        if (lang.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return lang.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                   lang.EndsWith("TW", StringComparison.OrdinalIgnoreCase) ||
                   lang.EndsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                   lang.EndsWith("MO", StringComparison.OrdinalIgnoreCase)
                ? "zh-Hant"
                : "zh-Hans";
        // Both separators are accepted, so "ja_JP" and "ja-JP" both give "ja".
        var primary = lang.Split('-', '_')[0];
        if (primary.Equals("vi", StringComparison.OrdinalIgnoreCase)) return "vi";
        if (primary.Equals("ja", StringComparison.OrdinalIgnoreCase)) return "ja";
        return "en";
    }

    /// <summary>The labels for a language, cached per file and re-read when its timestamp
    /// changes. English (or a missing/unreadable catalog) yields an empty map — labels fall back
    /// to their English source text.</summary>
    public IReadOnlyDictionary<string, PresentLabel> GetLabels(string lang)
    {
        // English never touches the file system; callers supply the English text themselves.
        if (string.IsNullOrEmpty(lang) || lang == "en") return Empty;
        try
        {
            var path = Path.Combine(CatalogDirectory, "catalog." + lang + ".json");
            // For a missing file this returns a fixed placeholder time rather than throwing, so a
            // missing catalog is cached as empty under that time and gets loaded once the file
            // appears and its timestamp changes.
            var write = File.GetLastWriteTimeUtc(path);
            // Two concurrent requests can both miss and both load the file; the last one to store
            // its slot wins.
            if (_cache.TryGetValue(lang, out var hit) && hit.FileWriteTimeUtc == write)
                return hit.Labels;
            // A malformed file throws inside Load, so nothing is cached and the catch serves
            // English; the file is parsed again on the next request until it loads.
            var loaded = File.Exists(path) ? Load(path) : Empty;
            _cache[lang] = new CacheSlot(write, loaded);
            return loaded;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Present catalog load failed for {Lang}; serving English.", lang);
            return Empty;
        }
    }

    /// <summary>Translated display name for a property's English name, else the built-in
    /// step-color tree translation, else the English itself.</summary>
    public string ResolveName(string key, string englishFallback, string lang) =>
        GetLabels(lang).TryGetValue(key ?? "", out var l) && l.Name != null
            ? l.Name
            : ResolveBuiltInTreeText(key, englishFallback, lang);

    /// <summary>The language's fixed-width short name for a field, falling back to the language's
    /// display name and then the English when the label exists; without a label, the built-in
    /// step-color tree translation or the English.</summary>
    public string ResolveShortName(string key, string englishFallback, string lang) =>
        GetLabels(lang).TryGetValue(key ?? "", out var l)
            ? l.ShortName ?? l.Name ?? englishFallback
            : ResolveBuiltInTreeText(key, englishFallback, lang);

    /// <summary>Translated text for a field of one of the built-in step-color trees, or the
    /// English when the language is English or the key is not a built-in tree.</summary>
    public static string ResolveBuiltInTreeText(string treeKey, string english, string lang) =>
        english is not null
        && !string.IsNullOrEmpty(lang) && lang != "en"
        && StepPresentCatalog.BuiltInStepColorTreeKeys.Contains(treeKey ?? "")
            ? BuiltInStepColorTrees.Text(english, CultureInfo.GetCultureInfo(lang))
            : english;

    /// <summary>Translated short text for a field of one of the built-in step-color trees, or the
    /// English short name when the language is English or the key is not a built-in tree.</summary>
    public static string ResolveBuiltInTreeShortText(string treeKey, string englishName, string englishShortName,
        string lang) =>
        englishShortName is not null
        && !string.IsNullOrEmpty(lang) && lang != "en"
        && StepPresentCatalog.BuiltInStepColorTreeKeys.Contains(treeKey ?? "")
            ? BuiltInStepColorTrees.ShortText(englishName, englishShortName, CultureInfo.GetCultureInfo(lang))
            : englishShortName;

    /// <summary>Per-value rendering labels for an enum-typed field, as int → text. Tags come from
    /// the enum itself (one per declared value); names are spaced at capital boundaries
    /// ("FourDegreesofFreedom" → "Four Degreesof Freedom"); catalog overrides replace by value.
    /// Non-enum fields yield null.</summary>
    public IReadOnlyDictionary<int, string>? ResolveValueLabels(string key, string lang)
    {
        var english = EnglishValueLabels(key);
        if (english == null) return null;
        // Only values declared on the enum are rendered. Catalog entries for undeclared values are
        // dropped, and an empty override falls back to the English tag.
        if (!GetLabels(lang).TryGetValue(key, out var label) || label.ValueLabels == null) return english;
        // A fresh map per call keeps the shared cached English map unchanged.
        var merged = new Dictionary<int, string>(english.Count);
        foreach (var (value, text) in english)
            merged[value] = label.ValueLabels.TryGetValue(value, out var t) && !string.IsNullOrEmpty(t) ? t : text;
        return merged;
    }

    /// <summary>The enum's declared members as value → names spaced at capital boundaries;
    /// null for non-enum or non-<c>[Present]</c> properties.</summary>
    public static IReadOnlyDictionary<int, string>? EnglishValueLabels(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Null results are cached too, so a non-enum or unknown key is reflected only once. The
        // cache is static and shared across all instances.
        return EnglishValueLabelCache.GetOrAdd(key, k =>
        {
            try
            {
                var pi = typeof(MachiningStep).GetProperty(k);
                if (pi?.GetCustomAttribute<PresentAttribute>() == null) return null;
                var t = pi.PropertyType;
                // A nullable enum property such as "Mode?" is unwrapped to its enum type.
                var enumType = t.IsEnum ? t : Nullable.GetUnderlyingType(t) is { IsEnum: true } u ? u : null;
                if (enumType == null) return null;
                var map = new Dictionary<int, string>();
                // Enum aliases sharing a value keep the last name returned. A value outside int
                // range throws in Convert.ToInt32, and the catch then yields null for the whole
                // property.
                foreach (var v in Enum.GetValues(enumType))
                    map[Convert.ToInt32(v, CultureInfo.InvariantCulture)] = SpaceOutCapitals(Enum.GetName(enumType, v));
                return map;
            }
            catch { return null; }
        });
    }

    /// <summary>Inserts a space before each capital that follows a non-capital:
    /// "FourDegreesofFreedom" → "Four Degreesof Freedom", "MacroStepH2" → "Macro Step H2";
    /// consecutive capitals stay together.</summary>
    private static string SpaceOutCapitals(string name)
    {
        var sb = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            // The first character never gets a space, and digits are not capitals: "MacroStepH2" →
            // "Macro Step H2", while "XMLFile" stays "XMLFile".
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }

    private static IReadOnlyDictionary<string, PresentLabel> Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Keys are case-sensitive and must match property names exactly. A key repeated in the
        // file keeps its last entry.
        var labels = new Dictionary<string, PresentLabel>(StringComparer.Ordinal);
        if (doc.RootElement.TryGetProperty("labels", out var root) && root.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                // A JSON null gives a null name. A non-string value throws, and the whole file is
                // then ignored.
                string name = prop.Value.TryGetProperty("name", out var n) ? n.GetString() : null;
                string shortName = prop.Value.TryGetProperty("shortName", out var s) ? s.GetString() : null;
                labels[prop.Name] = new PresentLabel(name, shortName, LoadValueLabels(prop.Value));
            }
        }
        return labels;
    }

    private static IReadOnlyDictionary<int, string> LoadValueLabels(JsonElement entry)
    {
        if (!entry.TryGetProperty("valueLabels", out var vl) || vl.ValueKind != JsonValueKind.Object)
            return null;
        var map = new Dictionary<int, string>();
        foreach (var p in vl.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String
                && int.TryParse(p.Name, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i))
                map[i] = p.Value.GetString();
        // An empty map becomes null, so ResolveValueLabels returns the English tags unchanged.
        return map.Count > 0 ? map : null;
    }
}
