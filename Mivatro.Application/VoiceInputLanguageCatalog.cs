namespace Mivatro.Application;

/// <summary>A spoken language the voice input accepts, with the locales its text may be written in.</summary>
public sealed record VoiceInputLanguage(
    string Id,
    string EnglishName,
    string DefaultLocale,
    IReadOnlyList<string> SupportedVariantLocales);

/// <summary>Spoken languages offered in settings; "auto" (detect) is offered beside them by the callers.</summary>
public static class VoiceInputLanguageCatalog
{
    public static IReadOnlyList<VoiceInputLanguage> SelectableInputLanguages { get; } =
    [
        new("en", "English", "en-US", ["en-US", "en-GB"]),
        new("zh", "Chinese", "zh-CN", ["zh-CN", "zh-TW"]),
        new("de", "German", "de-DE", ["de-DE"]),
        new("ja", "Japanese", "ja-JP", ["ja-JP"]),
        new("ar", "Arabic", "ar-SA", ["ar-SA"])
    ];

    /// <summary>Languages with more than one locale to choose from.</summary>
    public static IReadOnlyList<VoiceInputLanguage> ConfigurableVariantLanguages { get; } =
        SelectableInputLanguages.Where(language => language.SupportedVariantLocales.Count > 1).ToArray();
}
