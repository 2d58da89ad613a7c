/*
 * Adds or removes a high-contrast theme dictionary in the merged dictionaries of a resource
 * dictionary, based on a flag. Apply looks for the dictionary with IsHighContrastDictionary, which
 * matches on the end of its source path, ignoring case. It adds a new dictionary only when the
 * flag is on and none is present, and removes the first match only when the flag is off.
 */
using System;
using System.Linq;
using System.Windows;

namespace Mivatro.Desktop;

internal static class AccessibilityThemeManager
{
    private const string HighContrastResourcePath = "/Mivatro;component/Themes/MivatroHighContrast.xaml";

    internal static void Apply(ResourceDictionary resources, bool isHighContrast)
    {
        ArgumentNullException.ThrowIfNull(resources);

        var highContrastDictionary = resources.MergedDictionaries
            .FirstOrDefault(IsHighContrastDictionary);

        if (isHighContrast && highContrastDictionary is null)
        {
            resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(HighContrastResourcePath, UriKind.Relative)
            });
            return;
        }

        if (!isHighContrast && highContrastDictionary is not null)
        {
            resources.MergedDictionaries.Remove(highContrastDictionary);
        }
    }

    internal static bool IsHighContrastDictionary(ResourceDictionary dictionary)
    {
        // A dictionary with no Source gives null here, and the "== true" turns that null into
        // false.
        return dictionary.Source?.OriginalString.EndsWith("/Themes/MivatroHighContrast.xaml", StringComparison.OrdinalIgnoreCase) == true;
    }
}
