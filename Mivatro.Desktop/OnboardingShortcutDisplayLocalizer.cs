using System.Globalization;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;
using Strings = Mivatro.Desktop.Localization.Generated.MivatroStrings.App.Desktop.Settings;

namespace Mivatro.Desktop;

/// <summary>
/// Replaces the modifier names of a platform display with the UI culture's names; the primary key
/// keeps the layout name the platform gave it.
/// </summary>
internal static class OnboardingShortcutDisplayLocalizer
{
    internal static KeyboardBindingDisplay Localize(ShortcutBinding binding, KeyboardBindingDisplay display, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(display);
        ArgumentNullException.ThrowIfNull(culture);
        var parts = display.DisplayName.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var hasPrimary = binding.PrimaryVirtualKey is not null;
        // A display whose parts do not line up with the binding's keys is left as the platform gave it.
        if (parts.Length != binding.KeyCount)
        {
            return display;
        }

        var names = binding.PhysicalModifiers.Select(modifier => ModifierName(modifier, culture)).ToList();
        if (hasPrimary)
        {
            names.Add(parts[^1]);
        }

        return display with { DisplayName = string.Join(" + ", names) };
    }

    private static string ModifierName(PhysicalModifier modifier, CultureInfo culture) => modifier switch
    {
        PhysicalModifier.LeftCtrl => Strings.PhysicalModifierLeftControlFor(culture),
        PhysicalModifier.RightCtrl => Strings.PhysicalModifierRightControlFor(culture),
        PhysicalModifier.LeftAlt => Strings.PhysicalModifierLeftAltFor(culture),
        PhysicalModifier.RightAlt => Strings.PhysicalModifierRightAltFor(culture),
        PhysicalModifier.LeftShift => Strings.PhysicalModifierLeftShiftFor(culture),
        _ => Strings.PhysicalModifierRightShiftFor(culture)
    };
}
