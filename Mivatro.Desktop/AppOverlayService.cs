/*
 * Holds the single overlay now shown and the entry point it was opened from, and raises
 * OverlayChanged when the overlay changes; Close is Show with AppOverlay.None.
 */
namespace Mivatro.Desktop;

using System;

internal sealed class AppOverlayService : IAppOverlayService
{
    public event EventHandler? OverlayChanged;

    public AppOverlay Current
    {
        get;
        private set;
    }

    public AppOverlayEntrypoint Entrypoint
    {
        get;
        private set;
    }

    public void Close() => Show(AppOverlay.None);

    public void Show(AppOverlay overlay) => Show(overlay, AppOverlayEntrypoint.Unknown);

    public void Show(AppOverlay overlay, AppOverlayEntrypoint entrypoint)
    {
        // Showing the current overlay again is ignored, so the entrypoint recorded first is kept
        // and no event fires.
        if (Current == overlay)
        {
            return;
        }

        Current = overlay;
        Entrypoint = entrypoint;
        OverlayChanged?.Invoke(this, EventArgs.Empty);
    }
}
