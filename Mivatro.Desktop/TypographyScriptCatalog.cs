/*
 * Maps a culture to the resource key of a bundled font for its script, or to null when no bundled
 * font is chosen for that language.
 */
using System.Globalization;

namespace Mivatro.Desktop;

/// <summary>
/// Pure script-to-bundled-font catalog.
/// </summary>
internal static class TypographyScriptCatalog
{
    internal static string? ResolveFontResourceKey(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        // Matching is by two-letter language name, so the region matters only for Chinese. Exactly
        // "zh-TW" or "zh-HK" (ordinal comparison) selects Traditional Chinese, while any other
        // "zh" culture, such as "zh-CN" or "zh-SG", gets Simplified. Every "sr" culture maps to
        // the Cyrillic font.
        return culture.TwoLetterISOLanguageName switch
        {
            "zh" when string.Equals(culture.Name, "zh-TW", StringComparison.Ordinal) ||
                string.Equals(culture.Name, "zh-HK", StringComparison.Ordinal) =>
                "Mivatro.Font.TraditionalChinese",
            "zh" => "Mivatro.Font.SimplifiedChinese",
            "yue" => "Mivatro.Font.TraditionalChinese",
            "ja" => "Mivatro.Font.Japanese",
            "ko" => "Mivatro.Font.Korean",
            "ar" or "fa" or "ur" => "Mivatro.Font.Arabic",
            "he" => "Mivatro.Font.Hebrew",
            "hi" or "bn" or "mr" or "ne" or "kn" or "ta" => "Mivatro.Font.Indic",
            "th" => "Mivatro.Font.Thai",
            "ru" or "uk" or "kk" or "sr" or "mk" or "bg" or "be" => "Mivatro.Font.Cyrillic",
            "el" => "Mivatro.Font.Greek",
            "hy" => "Mivatro.Font.Armenian",
            _ => null
        };
    }
}
