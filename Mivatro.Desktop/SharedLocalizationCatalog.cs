/*
 * Looks up localized strings for a culture from JSON files under the app's Localization folder and
 * rewrites printf-style placeholders as .NET composite-format slots. A culture name is first
 * mapped to a supported locale through a metadata catalog that is parsed once, on first use. Each
 * locale's keys are read from up to three files and cached per locale. A lookup falls back to
 * en-US when the resolved locale lacks the key. The required variant reports each missing locale,
 * key and source combination once, through Trace and an optional Serilog logger, and then returns
 * an ellipsis.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;

namespace Mivatro.Desktop;

internal static partial class SharedLocalizationCatalog
{
    private const string FallbackLocale = "en-US";

    private static readonly string LocalizationRoot = Path.Combine(AppContext.BaseDirectory, "Localization");
    /// <summary>
    /// Keys are compared case-insensitively, so "en-us" and "en-US" share one table, loaded with
    /// the casing of the first request; tables are never evicted or reloaded.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> LocaleCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds null when the catalog file is absent; with the default Lazy mode, an exception from
    /// parsing is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CatalogMetadata?> Metadata = new(LoadMetadata);
    /// <summary>
    /// Used as a set (the byte value is ignored) and never cleared, so each combination is
    /// diagnosed at most once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> DiagnosedMissingKeys = new(StringComparer.Ordinal);
    private static Serilog.ILogger? DiagnosticLogger;

    internal static void SetDiagnosticLogger(Serilog.ILogger logger) =>
        DiagnosticLogger = logger ?? throw new ArgumentNullException(nameof(logger));

    internal static string GetRequiredSharedString(string key, CultureInfo culture, string? sourceI18nGitlink = null, string? entry = null) =>
        GetSharedString(key, culture) ?? DiagnoseMissingKey(key, culture, sourceI18nGitlink, entry);

    internal static string? GetSharedString(string key, CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(culture);

        // A culture that cannot be resolved is served from the fallback locale directly.
        var locale = ResolveLocale(culture.Name) ?? FallbackLocale;
        if (LoadLocale(locale).TryGetValue(key, out var value))
        {
            return NormalizePlaceholders(value);
        }

        // The second lookup is skipped when the fallback was already the first table searched.
        if (!string.Equals(locale, FallbackLocale, StringComparison.OrdinalIgnoreCase) &&
            LoadLocale(FallbackLocale).TryGetValue(key, out value))
        {
            return NormalizePlaceholders(value);
        }

        return null;
    }

    internal static int SupportedLocaleCount => Metadata.Value?.SupportedLocales.Count ?? 0;

    internal static string? GetNativeLocaleName(string locale)
    {
        var metadata = Metadata.Value;
        // Returns null both when the catalog is missing and when the locale is not listed; the
        // lookup ignores case.
        return metadata is null ? null : metadata.NativeLocaleNames.GetValueOrDefault(locale);
    }

    internal static IReadOnlyDictionary<string, string> LoadLocale(string locale) =>
        LocaleCache.GetOrAdd(locale, LoadLocaleFiles);

    internal static string? ResolveLocale(string cultureName)
    {
        var metadata = Metadata.Value;
        if (metadata is null)
        {
            return null;
        }

        // An exact, case-insensitive match wins before any alias is tried.
        if (metadata.SupportedLocales.Contains(cultureName))
        {
            return cultureName;
        }

        // Aliases are tried in catalog order and the first raw prefix match wins, so a shorter
        // value listed earlier shadows longer values that start with it.
        foreach (var alias in metadata.OrderedAliases)
        {
            if (cultureName.StartsWith(alias.Value, StringComparison.OrdinalIgnoreCase))
            {
                return alias.Target;
            }
        }

        // Falls back to the text before the first hyphen, e.g. "de-AT" looks up "de"; the result
        // is null when no default is listed.
        var separatorIndex = cultureName.IndexOf('-');
        var language = separatorIndex < 0 ? cultureName : cultureName[..separatorIndex];
        return metadata.LanguageDefaults.GetValueOrDefault(language);
    }

    private static CatalogMetadata? LoadMetadata()
    {
        var path = Path.Combine(LocalizationRoot, "locale-catalog.json");
        if (!File.Exists(path))
        {
            return null;
        }

        // GetProperty throws if a required property is missing, so a malformed catalog fails when
        // Metadata is first read.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        var locales = root.GetProperty("locales").EnumerateArray().ToArray();
        var supportedLocales = locales
            .Select(locale => locale.GetProperty("identifier").GetString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unlike the set above, which merges identifiers that differ only in case, ToDictionary
        // throws on them.
        var nativeLocaleNames = locales.ToDictionary(
            locale => locale.GetProperty("identifier").GetString()!,
            locale => locale.GetProperty("nativeName").GetString()!,
            StringComparer.OrdinalIgnoreCase);
        var languageDefaults = root.GetProperty("languageDefaults")
            .EnumerateObject()
            .ToDictionary(property => property.Name, property => property.Value.GetString()!, StringComparer.OrdinalIgnoreCase);
        var aliases = root.GetProperty("orderedAliases")
            .EnumerateArray()
            .Select(alias => new LocaleAlias(alias.GetProperty("value").GetString()!, alias.GetProperty("target").GetString()!))
            .ToArray();
        return new CatalogMetadata(supportedLocales, nativeLocaleNames, languageDefaults, aliases);
    }

    private static IReadOnlyDictionary<string, string> LoadLocaleFiles(string locale)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Files are merged in this order and missing files are skipped; Add throws when a key
        // repeats across files, and a locale with no files yields an empty table that still gets
        // cached.
        foreach (var fileName in new[] { "common.json", "app.json", "keyboard.json" })
        {
            var path = Path.Combine(LocalizationRoot, "locales", locale, fileName);
            if (!File.Exists(path)) continue;

            // A file whose JSON is null contributes no keys.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
            foreach (var value in values)
            {
                result.Add(value.Key, value.Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Explicit positions are 1-based and become 0-based; an implicit one takes the lowest slot not
    /// used so far. For example, "%2$@ of %@" becomes "{1} of {0}", and "%d items" becomes "{0:N0}
    /// items".
    /// </summary>
    private static string NormalizePlaceholders(string value)
    {
        var usedPositions = new HashSet<int>();
        var nextPosition = 0;
        var output = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length;)
        {
            // The escaped pair is copied intact so its second '%' is never read as a placeholder
            // start; the final Replace collapses it to one '%'.
            if (value[index] == '%' && index + 1 < value.Length && value[index + 1] == '%')
            {
                output.Append("%%");
                index += 2;
                continue;
            }

            if (value[index] == '%')
            {
                // Match searches from index onward, so the Index check ensures the placeholder
                // starts at this '%'; otherwise the '%' is copied literally, as in "100% sure".
                var match = ApplePlaceholderRegex().Match(value, index);
                if (match.Success && match.Index == index)
                {
                    var position = match.Groups[1].Success
                        ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                        : NextUnusedPosition(usedPositions, ref nextPosition);
                    usedPositions.Add(position);
                    // Integers get the N0 group-separator format; all other conversions become a
                    // bare slot.
                    output.Append(match.Groups[2].Value switch
                    {
                        "@" or "s" => $"{{{position}}}",
                        "d" => $"{{{position}:N0}}",
                        "f" => $"{{{position}}}",
                        _ => $"{{{position}}}",
                    });
                    index += match.Length;
                    continue;
                }
            }

            output.Append(value[index]);
            index++;
        }

        return output.ToString().Replace("%%", "%", StringComparison.Ordinal);
    }

    /// <summary>
    /// Skips slots already claimed, then returns the current one and advances past it. For example,
    /// with {0, 1} used and next at 0, it returns 2 and leaves next at 3.
    /// </summary>
    private static int NextUnusedPosition(HashSet<int> usedPositions, ref int nextPosition)
    {
        while (usedPositions.Contains(nextPosition))
        {
            nextPosition++;
        }

        return nextPosition++;
    }

    private static string DiagnoseMissingKey(
        string key,
        CultureInfo culture,
        string? sourceI18nGitlink,
        string? entry)
    {
        // An unresolved culture is reported under its raw name rather than under the fallback
        // locale.
        var resolved = ResolveLocale(culture.Name) ?? culture.Name;
        // The entry is not part of the key, so the same miss reached from several entries with one
        // source is reported once.
        var diagnosticKey = $"{resolved}|{key}|{sourceI18nGitlink}";
        if (DiagnosedMissingKeys.TryAdd(diagnosticKey, 0))
        {
            var eventValue = new
            {
                eventName = "localization_missing_key",
                locale = resolved,
                requestedLocale = culture.Name,
                key,
                resourceTable = GetResourceTable(key),
                entry,
                i18nGitlink = sourceI18nGitlink ?? "unknown",
            };
            Trace.WriteLine(JsonSerializer.Serialize(eventValue));

            try
            {
                // Both "entry" and "callsite" carry the entry value; when no logger has been set,
                // only the Trace line is written.
                DiagnosticLogger?
                    .ForContext("eventName", eventValue.eventName, destructureObjects: false)
                    .ForContext("locale", eventValue.locale, destructureObjects: false)
                    .ForContext("requestedLocale", eventValue.requestedLocale, destructureObjects: false)
                    .ForContext("key", eventValue.key, destructureObjects: false)
                    .ForContext("resourceTable", eventValue.resourceTable, destructureObjects: false)
                    .ForContext("entry", eventValue.entry ?? "unknown", destructureObjects: false)
                    .ForContext("callsite", eventValue.entry ?? "unknown", destructureObjects: false)
                    .ForContext("i18nGitlink", eventValue.i18nGitlink, destructureObjects: false)
                    .Error("Localization key missing");
            }
            catch
            {
                // The explicit Trace emission above is the floor guarantee; never let
                // localization diagnostics affect production rendering.
            }
        }

        // Every miss returns this placeholder, whether or not it was diagnosed just now.
        return "…";
    }

    /// <summary>
    /// Maps the key's first dot-separated segment to a table name for diagnostics only; a key
    /// without a dot is matched as a whole.
    /// </summary>
    private static string GetResourceTable(string key)
    {
        var prefix = key.Split('.', 2, StringSplitOptions.None)[0];
        return prefix switch
        {
            "common" => "common.json",
            "app" => "app.json",
            "keyboard" => "keyboard.json",
            "marketing" => "marketing.json",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Group 1 captures an optional "n$" position and group 2 captures the conversion letter; other
    /// conversions, such as %x, do not match and stay literal.
    /// </summary>
    [GeneratedRegex(@"%(?!%)(?:(\d+)\$)?[-+#0 '\d]*(?:\*|\d+)?(?:\.(?:\*|\d+))?(?:hh|h|ll|l|L|z|t|j)?([@dfs])", RegexOptions.CultureInvariant)]
    private static partial Regex ApplePlaceholderRegex();

    private sealed record CatalogMetadata(
        IReadOnlySet<string> SupportedLocales,
        IReadOnlyDictionary<string, string> NativeLocaleNames,
        IReadOnlyDictionary<string, string> LanguageDefaults,
        IReadOnlyList<LocaleAlias> OrderedAliases);

    private sealed record LocaleAlias(string Value, string Target);
}
