/*
 * An overlay service contract whose default members let implementers skip entry-point support:
 * Entrypoint reports Unknown and the two-argument Show drops the entrypoint. AppOverlayService
 * supplies both itself.
 */
namespace Mivatro.Desktop;

using System;

internal interface IAppOverlayService
{
    event EventHandler? OverlayChanged;

    AppOverlay Current { get; }

    AppOverlayEntrypoint Entrypoint => AppOverlayEntrypoint.Unknown;

    void Close();

    void Show(AppOverlay overlay);

    void Show(AppOverlay overlay, AppOverlayEntrypoint entrypoint)
        => Show(overlay);
}
