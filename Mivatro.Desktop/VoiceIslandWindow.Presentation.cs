using System.Windows;

namespace Mivatro.Desktop;

internal sealed partial class VoiceIslandWindow
{
    private readonly CancellationTokenSource _positionPreferenceWatch = new();

    /// <summary>
    /// A changed island position takes effect at once: a shown island is placed again, a hidden
    /// one is placed at its next show. Runs on the UI thread from the native window's creation
    /// until the window closes for shutdown.
    /// </summary>
    private async Task FollowPositionPreferenceAsync()
    {
        try
        {
            await foreach (var _ in _positionPreference.WatchAsync(_positionPreferenceWatch.Token))
                Reposition();
        }
        catch (OperationCanceledException) when (_positionPreferenceWatch.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Sizes the hidden window in one step: the shell takes the panel size and the window the
    /// hosting size worked out from it, with no animation running.
    /// </summary>
    private void SetWindowSizeImmediately(double panelWidth, double panelHeight)
    {
        var hosting = VoiceIslandSurfaceGeometry.HostingSize(
            CurrentPositiveValue(Width, _hostingWidth),
            CurrentPositiveValue(Height, _hostingHeight),
            panelWidth,
            panelHeight);
        _hostingWidth = hosting.Width;
        _hostingHeight = hosting.Height;
        _animationTargetWidth = panelWidth;
        _animationTargetHeight = panelHeight;
        BeginAnimation(FrameworkElement.WidthProperty, null);
        BeginAnimation(FrameworkElement.HeightProperty, null);
        Width = _hostingWidth;
        Height = _hostingHeight;
        SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, null);
        SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, null);
        SurfaceCanvas.Width = panelWidth;
        SurfaceCanvas.Height = panelHeight;
        UpdateSurfaceAnchor();
    }

    /// <summary>
    /// Reduced motion: every running animation stops and the island settles at once on the given
    /// panel size, fully shown.
    /// </summary>
    private void SetPresentationImmediately(double panelWidth, double panelHeight)
    {
        _sizeAnimationActive = false;
        _initialShowSizeAnimationActive = false;
        _exitAnimating = false;
        SetWindowSizeImmediately(panelWidth, panelHeight);
        // Settled values: full opacity, no offset, complete reveal.
        InvalidateAnimations(preserveCurrentValues: false);
        LastTransitionKind = VoiceIslandTransitionKind.None;
        _ = _windowRegion.Bounds;
        _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
    }

    /// <summary>
    /// Ends an exit: the window hides, the hidden projection is applied to the view model and the
    /// content host is reset for the next show.
    /// </summary>
    private void CompleteHide(VoiceIslandProjection projection)
    {
        _pendingHiddenProjection = null;
        _exitAnimating = false;
        _sizeAnimationActive = false;
        _initialShowSizeAnimationActive = false;
        InvalidateAnimations(preserveCurrentValues: false);
        CancelContentTransition();
        _viewModel.ApplyProjection(projection);
        ResetContentHost();
        ClearWindowRegion();
        Hide();
    }
}
