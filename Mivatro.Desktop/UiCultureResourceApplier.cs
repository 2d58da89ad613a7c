/*
 * Updates a resource dictionary for a culture. It sets the flow-direction resource from the
 * culture's text direction. It also points four font resources either at one script-specific font
 * or back at the original fonts. The originals are captured the first time a dictionary is seen
 * and kept in a weak table, so leaving a script culture restores them and the cache does not keep
 * the dictionary alive.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace Mivatro.Desktop;

internal static class UiCultureResourceApplier
{
    private static readonly string[] TypographyResourceKeys =
    [
        "Mivatro.Font.SpaceGrotesk",
        "Mivatro.Font.HankenGrotesk",
        "Mivatro.Font.Inter",
        "Mivatro.Font.Latin"
    ];

    private static readonly ConditionalWeakTable<ResourceDictionary, TypographyResources> BaselineTypography = new();

    internal static void Apply(ResourceDictionary resources, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(culture);

        resources["Mivatro.FlowDirection"] = culture.TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // This has to run before the loop overwrites the keys, or a script font would be captured
        // as the baseline. On first capture it throws if any of the four fonts is missing, and by
        // then the flow direction has already been set.
        var baseline = BaselineTypography.GetValue(resources, CreateBaseline);
        var scriptKey = TypographyScriptCatalog.ResolveFontResourceKey(culture);
        // A missing key or a value that is not a font leaves scriptFont null, so all four keys
        // fall back to the baseline fonts.
        var scriptFont = scriptKey is null ? null : resources[scriptKey] as System.Windows.Media.FontFamily;
        foreach (var key in TypographyResourceKeys)
        {
            resources[key] = scriptFont ?? baseline.For(key);
        }
    }

    private static TypographyResources CreateBaseline(ResourceDictionary resources) => new(
        GetFont(resources, "Mivatro.Font.SpaceGrotesk"),
        GetFont(resources, "Mivatro.Font.HankenGrotesk"),
        GetFont(resources, "Mivatro.Font.Inter"),
        GetFont(resources, "Mivatro.Font.Latin"));

    private static System.Windows.Media.FontFamily GetFont(ResourceDictionary resources, string key) =>
        resources[key] as System.Windows.Media.FontFamily ??
        throw new InvalidOperationException($"Missing typography resource '{key}'.");

    private sealed record TypographyResources(
        System.Windows.Media.FontFamily SpaceGrotesk,
        System.Windows.Media.FontFamily HankenGrotesk,
        System.Windows.Media.FontFamily Inter,
        System.Windows.Media.FontFamily Latin)
    {
        /// <summary>
        /// The keys here must match TypographyResourceKeys; any other key throws.
        /// </summary>
        public System.Windows.Media.FontFamily For(string key) => key switch
        {
            "Mivatro.Font.SpaceGrotesk" => SpaceGrotesk,
            "Mivatro.Font.HankenGrotesk" => HankenGrotesk,
            "Mivatro.Font.Inter" => Inter,
            "Mivatro.Font.Latin" => Latin,
            _ => throw new ArgumentOutOfRangeException(nameof(key))
        };
    }
}
