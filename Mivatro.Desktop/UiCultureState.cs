/*
 * Holds the culture choice last applied in a volatile field, so every thread reads the latest
 * selection; when nothing is selected yet, the reading thread's own cultures are used.
 */
using System.Globalization;
using System.Threading;

namespace Mivatro.Desktop;

internal static class UiCultureState
{
    private static Selection? _selected;

    internal static Selection? Selected
    {
        get => Volatile.Read(ref _selected);
        set => Volatile.Write(ref _selected, value);
    }

    internal static CultureInfo CurrentCulture => Selected?.Culture ?? CultureInfo.CurrentCulture;

    internal static CultureInfo CurrentUICulture => Selected?.UICulture ?? CultureInfo.CurrentUICulture;

    internal sealed record Selection(CultureInfo Culture, CultureInfo UICulture);
}
