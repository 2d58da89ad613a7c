/*
 * Event data carrying a UI culture; a null culture throws during construction.
 */
using System.Globalization;

namespace Mivatro.Desktop;

internal sealed class UiCultureChangedEventArgs(CultureInfo culture) : EventArgs
{
    public CultureInfo Culture { get; } =
        culture ?? throw new ArgumentNullException(nameof(culture));
}
