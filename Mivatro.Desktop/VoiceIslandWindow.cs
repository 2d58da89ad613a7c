/*
 * Hosts a borderless voice-status surface whose size, position, reveal and content follow
 * projections passed to Present on the UI thread. Present compares each projection with the view
 * model's previous state and applies it. It then chooses immediate placement, enter, exit, size
 * morph or content crossfade. Each of these uses keyframe animations that stop at their end, so
 * the local values set beforehand become the settled result. Revision counters and the
 * presentation generation turn completion callbacks from superseded animations into no-ops. Hit
 * testing and the native window region track the drawn shapes through the nested region mask, and
 * a timer and window-message hook move the window when monitors change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ThreadingTask = System.Threading.Tasks.Task;
using Mivatro.Desktop;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed partial class VoiceIslandWindow : Window
{
    /// <summary>
    /// Layout constants for the recording rows in device-independent units.
    /// SetRecordingLayoutMetrics uses the attached set for Top placement and the floating set for
    /// every other placement.
    /// </summary>
    private const double RecordingMascotTop = 41;
    private const double RecordingTextTop = 48;
    private const double RecordingActionsTop = 43;
    private const double RecordingAttachedMascotLeft = 30;
    private const double RecordingAttachedTextLeft = 59;
    private const double RecordingAttachedTrailingInset = 24;
    private const double RecordingFloatingMascotLeft = 22;
    private const double RecordingFloatingTextLeft = 51;
    private const double RecordingFloatingTrailingInset = 16;
    /// <summary>
    /// Added together with the action button size to the trailing inset, so text ends before the
    /// trailing button.
    /// </summary>
    private const double RecordingTextActionGap = 5;
    private const double RecordingActionButtonSize = 28;
    private readonly IWindowsIslandDisplayService _displayService;
    private readonly IIslandPositionPreferenceSource _positionPreference;
    /// <summary>
    /// Drives OnMonitorTimer. It starts on every visible Present and stops on exit and on shutdown.
    /// </summary>
    private readonly DispatcherTimer _monitorTimer;
    private readonly VoiceIslandViewModel _viewModel;
    /// <summary>
    /// Shared with the display service for region and hit-test updates. Reading its Bounds
    /// refreshes the device matrix and surface shapes that its Contains relies on, which is why
    /// several calls read Bounds and discard the result before UpdateHitTest.
    /// </summary>
    private readonly IIslandWindowRegionMask _windowRegion;
    /// <summary>
    /// Vertical offset of the surface inside the hosting window. UpdateSurfaceAnchor recomputes it
    /// whenever the canvas or hosting height changes.
    /// </summary>
    private readonly TranslateTransform _surfaceAnchorTransform;
    /// <summary>
    /// Slide offset, animated between DirectionalOffset and 0 during enter and exit.
    /// </summary>
    private readonly TranslateTransform _presentationTransform;
    /// <summary>
    /// Null until the native window exists. Reposition and region updates need a non-zero handle
    /// from it.
    /// </summary>
    private HwndSource? _source;
    /// <summary>
    /// Monitor the window is pinned to. Null means the next Reposition picks the cursor's monitor,
    /// falling back to the primary one.
    /// </summary>
    private IslandMonitorSelectionState? _monitorSelection;
    /// <summary>
    /// Together with the next field, records the last generation and semantic state that were
    /// announced, so RaiseLiveRegionIfNeeded fires once per change.
    /// </summary>
    private long _announcedPresentationGeneration;
    private VoiceIslandSemanticState? _announcedSemanticState;
    /// <summary>
    /// A dependency property so it can be animated. Its change callback rebuilds the clip geometry
    /// on every animation tick, and the default of 1 means fully revealed.
    /// </summary>
    private static readonly DependencyProperty PresentationRevealProgressProperty =
        DependencyProperty.Register(
            nameof(PresentationRevealProgress),
            typeof(double),
            typeof(VoiceIslandWindow),
            new FrameworkPropertyMetadata(1.0, OnPresentationRevealProgressChanged));
    private double PresentationRevealProgress
    {
        get => (double)GetValue(PresentationRevealProgressProperty);
        set => SetValue(PresentationRevealProgressProperty, value);
    }
    /// <summary>
    /// Size the surface is animating toward. It is also the fallback wherever the canvas width or
    /// height is unset or not positive.
    /// </summary>
    private double _animationTargetWidth;
    private double _animationTargetHeight;
    /// <summary>
    /// Full hosting window size. It is the settle size when animations are invalidated without
    /// preserving values, and the default panel size for Reposition.
    /// </summary>
    private double _hostingWidth;
    private double _hostingHeight;
    /// <summary>
    /// Bumped by InvalidateAnimations. Each visual completion callback captures it and returns
    /// early if it has changed since.
    /// </summary>
    private long _animationRevision;
    /// <summary>
    /// Plays the same role for content crossfades and is bumped by BeginContentTransition and
    /// CancelContentTransition.
    /// </summary>
    private long _contentAnimationRevision;
    /// <summary>
    /// Generation that the running visual animations were started for, compared by
    /// IsCurrentAnimation.
    /// </summary>
    private long _animationPresentationGeneration;
    /// <summary>
    /// Projection to hide with once the exit animation ends. Present clears it, so a late exit
    /// completion cannot hide a window that was shown again.
    /// </summary>
    private VoiceIslandProjection? _pendingHiddenProjection;
    private bool _closedForShutdown;
    private bool _exitAnimating;
    private bool _interactionEnabled;
    /// <summary>
    /// True while width and height animations run. It makes canvas size changes refresh hit
    /// testing, and it stops CompleteVisualAnimation from cancelling the size animation.
    /// </summary>
    private bool _sizeAnimationActive;
    /// <summary>
    /// Set by PrepareEnterInitialState and consumed by the next BeginEnter that is not retargeting
    /// an exit, which then grows the canvas from the smaller initial size.
    /// </summary>
    private bool _initialShowSizeAnimationActive;

    internal VoiceIslandRoot IslandRoot;
    internal Grid SurfaceCanvas;
    internal VoiceIslandBackgroundShape IslandSurface;
    internal Grid SurfaceContentHost;
    internal Grid ContentTransitionLayers;
    internal Grid SurfaceContent;
    internal Canvas CompactContent;
    internal Grid ExpandedContent;
    internal Grid ListeningMascot;
    internal StackPanel ListeningRecordingActions;
    internal VoiceIslandWaveform ListeningWaveform;
    internal Grid RecordingTranscriptMascot;
    internal VoiceIslandTranscriptMarquee RecordingTranscript;
    internal StackPanel RecordingTranscriptActions;
    internal Grid ShortcutReminderMascot;
    internal TextBlock ShortcutReminderText;
    internal StackPanel ShortcutReminderActions;
    internal TextBox RecoveryTextBox;
    internal Image ContentTransitionSnapshot;

    /// <summary>
    /// Raised only while interaction is enabled, tagged with the presentation generation current at
    /// that moment.
    /// </summary>
    internal event EventHandler<VoiceIslandHoverChangedEventArgs>? HoverChanged;
    internal VoiceIslandTransitionKind LastTransitionKind { get; private set; } = VoiceIslandTransitionKind.None;

    internal void Present(VoiceIslandProjection projection)
    {
        // VerifyAccess throws off the dispatcher thread. All change flags below are computed
        // before ApplyProjection, because afterwards the view model holds the new values and every
        // comparison would read as unchanged.
        ArgumentNullException.ThrowIfNull(projection);
        VerifyAccess();
        if (!projection.Scene.IsVisible)
        {
            BeginExit(projection);
            return;
        }

        bool wasHidden = !IsVisible;
        bool wasExiting = _exitAnimating;
        bool wasCompact = _viewModel.IsCompact;
        bool reduceMotionChanged = projection.ReduceMotion != _viewModel.ReduceMotion;
        // True when the running size animation belongs to another generation. Further down, it
        // restarts a morph even when the target size has not changed.
        bool retargetedSizeVisualPresentation = projection.Scene.PresentationGeneration != _animationPresentationGeneration;
        bool generationChanged = projection.Scene.PresentationGeneration != _viewModel.PresentationGeneration;
        // Compares against the animation target with AreClose's 0.01 tolerance, not against the
        // rendered size. Repeating a projection of the same size in the middle of a morph
        // therefore does not restart it.
        bool geometryChanged = !AreClose(_animationTargetWidth, projection.PanelWidth)
            || !AreClose(_animationTargetHeight, projection.PanelHeight);
        VoiceIslandSemanticState previousSemanticState = _viewModel.SemanticState;
        // A compact/expanded switch counts as a semantic change even when the semantic state is
        // equal.
        bool semanticChanged = previousSemanticState != projection.SemanticState
            || wasCompact != projection.IsCompact;
        bool requestsContentTransition = VoiceIslandContentTransitionPolicy.ShouldAnimate(
            previousSemanticState,
            projection.SemanticState,
            wasHidden,
            projection.ReduceMotion);
        // Crossfades run only for a window already on screen, with motion allowed, and when the
        // content changes. A compact/expanded switch always qualifies; otherwise the policy
        // decides.
        bool animateContent = !wasHidden
            && !projection.ReduceMotion
            && semanticChanged
            && (wasCompact != projection.IsCompact
                || requestsContentTransition);
        // The snapshot must be taken here, before ApplyProjection swaps the bound content, so that
        // it holds the outgoing state.
        bool contentSnapshotPrepared = animateContent && TryPrepareContentTransitionSnapshot();
        // Any running crossfade is dropped when no new one starts but the content, generation or
        // motion mode moved, so an old snapshot cannot stay over new content.
        if (!animateContent && (wasHidden || projection.ReduceMotion || semanticChanged || generationChanged || reduceMotionChanged))
            CancelContentTransition();
        _pendingHiddenProjection = null;
        // The projection goes in first because the recording margins and content bucket read the
        // new ShowsFinishControl and IsCompact. Interaction is enabled before the native window is
        // created, so the first region built in OnSourceInitialized accepts input.
        _viewModel.ApplyProjection(projection);
        SetRecordingLayoutMetrics(IsFloatingPresentation());
        SetActiveContentBucket(projection.IsCompact);
        _interactionEnabled = true;
        EnsureNativeWindow();

        if (wasHidden)
        {
            // First show: size and intro state are set while the window is still hidden. It is
            // placed on the cursor's monitor when none is pinned, and its region is applied before
            // Show, so it never appears at an old size or with an old region.
            SetWindowSizeImmediately(projection.PanelWidth, projection.PanelHeight);
            if (!projection.ReduceMotion)
                PrepareEnterInitialState();
            UpdateLayout();
            Reposition(forceCursorMonitor: _monitorSelection is null, updateWindowRegion: false);
            UpdateWindowRegion();
            Show();
            UpdateLayout();
        }

        // Reduce-motion jumps straight to the final size and visuals whenever anything would
        // otherwise animate, including a size animation that is already running.
        if (projection.ReduceMotion && (wasHidden || wasExiting || geometryChanged || _sizeAnimationActive || reduceMotionChanged))
        {
            SetPresentationImmediately(projection.PanelWidth, projection.PanelHeight);
            UpdateLayout();
            UpdatePresentationClip();
        }
        else if (wasHidden)
        {
            // Normal first show: slides and reveals in from the pose that PrepareEnterInitialState
            // set.
            BeginEnter(projection.Scene.PresentationGeneration);
        }
        else if (wasExiting && geometryChanged)
        {
            // Reappearing during an exit at a new size: the morph starts first, then the enter
            // resumes from current values while keeping the morph's size animation alive.
            BeginMorph(projection.Scene.PresentationGeneration, projection.PanelWidth, projection.PanelHeight);
            BeginEnter(projection.Scene.PresentationGeneration, retargetingExit: true, preserveSizeAnimation: true);
        }
        else if (wasExiting)
        {
            // Reappearing during an exit at the same size: reverses from the current exit values
            // and restores the hit testing that BeginExit turned off.
            BeginEnter(projection.Scene.PresentationGeneration, retargetingExit: true);
            _ = _windowRegion.Bounds;
            _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
        }
        else if (geometryChanged || (_sizeAnimationActive && retargetedSizeVisualPresentation))
        {
            // A size change, or a size animation started for an older generation, morphs to the
            // new size and completes any unfinished intro alongside it.
            BeginMorphPreservingVisibility(projection.Scene.PresentationGeneration, projection.PanelWidth, projection.PanelHeight);
        }

        // Starts after the size handling, so the crossfade runs against the new layout.
        if (animateContent)
            BeginContentTransition(projection.Scene.PresentationGeneration, contentSnapshotPrepared);

        // Repositions after an exit is reversed, because BeginExit dropped the monitor pin. It
        // also repositions after a size change in Bottom placement, because placement takes the
        // panel height.
        if (!wasHidden && (wasExiting || (geometryChanged && _positionPreference.Current == IslandPositionPreference.Bottom)))
            Reposition(forceCursorMonitor: _monitorSelection is null, updateWindowRegion: false);
        _monitorTimer.Start();
        RaiseLiveRegionIfNeeded(projection);
    }

    /// <summary>Intro setup applied while the hidden native window can still be resized.</summary>
    private void PrepareEnterInitialState()
    {
        // Attached (Top) placement keeps the surface and content opaque and relies on reveal and
        // slide, while floating placements also start transparent. The canvas starts at
        // InitialShowVisibleSize, and BeginEnter later grows it to the target.
        bool isFloating = IsFloatingPresentation();
        PresentationRevealProgress = 0;
        SurfaceCanvas.Opacity = isFloating ? 0 : 1;
        SurfaceContentHost.Opacity = isFloating ? 0 : 1;
        _presentationTransform.Y = DirectionalOffset();
        _initialShowSizeAnimationActive = true;
        IslandDipSize initialSize = VoiceIslandSurfaceGeometry.InitialShowVisibleSize(_animationTargetWidth, _animationTargetHeight);
        SurfaceCanvas.Width = initialSize.Width;
        SurfaceCanvas.Height = initialSize.Height;
        UpdateLayout();
        UpdatePresentationClip();
    }

    /// <summary>Emerge from a shell equal to the authored height and settle to the full presentation.</summary>
    private void BeginEnter(
        long presentationGeneration,
        bool retargetingExit = false,
        bool preserveSizeAnimation = false)
    {
        // When retargeting, start values come from the live, possibly animated properties, so
        // reversing an exit has no jump; otherwise they come from the fully hidden pose.
        bool isFloating = IsFloatingPresentation();
        double fromOpacity = retargetingExit ? SurfaceCanvas.Opacity : isFloating ? 0 : 1;
        double fromOffset = retargetingExit ? _presentationTransform.Y : DirectionalOffset();
        double fromRevealProgress = retargetingExit ? PresentationRevealProgress : 0;
        double fromContentOpacity = retargetingExit
            ? SurfaceContentHost.Opacity
            : isFloating
                ? 0
                : 1;
        // Normally every running animation is stopped with its current value kept. With
        // preserveSizeAnimation a concurrent morph continues and the revision stays the same, so
        // that morph's completion still counts.
        if (!preserveSizeAnimation)
            InvalidateAnimations(preserveCurrentValues: true);
        long revision = _animationRevision;
        _animationPresentationGeneration = presentationGeneration;
        _exitAnimating = false;
        if (!preserveSizeAnimation)
            _sizeAnimationActive = false;
        // The grow from the initial size runs only for the first enter after
        // PrepareEnterInitialState. The flag is cleared either way, so a later enter cannot reuse
        // it.
        bool animateInitialSize = _initialShowSizeAnimationActive && !retargetingExit;
        _initialShowSizeAnimationActive = false;
        if (animateInitialSize)
            _sizeAnimationActive = true;
        LastTransitionKind = VoiceIslandTransitionKind.Enter;

        var opacity = CreateAnimation(fromOpacity, 1, VoiceIslandMotionPolicy.EnterDuration, new KeySpline(0.2, 0, 0.14, 1));
        var offset = CreateAnimation(fromOffset, 0, VoiceIslandMotionPolicy.EnterDuration, new KeySpline(0.2, 0, 0.14, 1));
        var reveal = CreateAnimation(fromRevealProgress, 1, VoiceIslandMotionPolicy.EnterDuration, new KeySpline(0.2, 0, 0.14, 1));
        var contentOpacity = CreatePresentationContentAnimation(
            fromRevealProgress,
            1,
            fromContentOpacity,
            VoiceIslandMotionPolicy.EnterDuration,
            new KeySpline(0.2, 0, 0.14, 1));
        // Completion is tied to the offset animation, since all four animations share the same
        // duration and curve.
        offset.Completed += (_, _) => CompleteVisualAnimation(revision, presentationGeneration);
        // Settled values are written as local values first. The Stop-fill animations show the
        // motion, and when they end each property falls back to these values.
        SurfaceCanvas.Opacity = 1;
        _presentationTransform.Y = 0;
        PresentationRevealProgress = 1;
        SurfaceContentHost.Opacity = 1;
        if (animateInitialSize)
        {
            // Example: if the canvas Width is still NaN, the start width falls back to the target,
            // so the width animation simply holds at the target.
            double fromWidth = CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth);
            double fromHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
            SurfaceCanvas.Width = _animationTargetWidth;
            SurfaceCanvas.Height = _animationTargetHeight;
            var width = CreateAnimation(fromWidth, _animationTargetWidth, VoiceIslandMotionPolicy.EnterDuration, new KeySpline(0.2, 0, 0.14, 1));
            var height = CreateAnimation(fromHeight, _animationTargetHeight, VoiceIslandMotionPolicy.EnterDuration, new KeySpline(0.2, 0, 0.14, 1));
            height.Completed += (_, _) => CompleteInitialSizeAnimation(revision, presentationGeneration);
            SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, width);
            SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, height);
        }
        SurfaceCanvas.BeginAnimation(UIElement.OpacityProperty, opacity);
        _presentationTransform.BeginAnimation(TranslateTransform.YProperty, offset);
        BeginAnimation(PresentationRevealProgressProperty, reveal);
        // Only floating placements animate content opacity. Passing null for Top removes any
        // earlier content animation, leaving the host at its local opacity of 1.
        SurfaceContentHost.BeginAnimation(UIElement.OpacityProperty, isFloating ? contentOpacity : null);
    }

    /// <summary>Move directly to the next authored size.</summary>
    private void BeginMorph(long presentationGeneration, double targetWidth, double targetHeight)
    {
        // The start size is read before invalidation, so a morph already in flight continues from
        // the size currently drawn.
        double fromWidth = CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth);
        double fromHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
        InvalidateAnimations(preserveCurrentValues: true);
        long revision = _animationRevision;
        _animationPresentationGeneration = presentationGeneration;
        // Targets are updated so that later fallbacks and settle steps use the new size.
        _animationTargetWidth = targetWidth;
        _animationTargetHeight = targetHeight;
        _exitAnimating = false;
        _sizeAnimationActive = true;
        LastTransitionKind = VoiceIslandTransitionKind.Morph;

        SurfaceCanvas.Width = targetWidth;
        SurfaceCanvas.Height = targetHeight;
        var width = CreateAnimation(fromWidth, targetWidth, VoiceIslandMotionPolicy.MorphDuration, new KeySpline(0.22, 0, 0.16, 1));
        var height = CreateAnimation(fromHeight, targetHeight, VoiceIslandMotionPolicy.MorphDuration, new KeySpline(0.22, 0, 0.16, 1));
        height.Completed += (_, _) => CompleteSizeAnimation(revision, presentationGeneration);
        SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, width);
        SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, height);
        // Layout and a Bounds read push the new shape to hit testing at once, rather than waiting
        // for the morph to end.
        UpdateLayout();
        _ = _windowRegion.Bounds;
        _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
    }

    /// <summary>
    /// True while any of the four intro properties is more than 0.01 away from its shown value,
    /// that is, after an interrupted enter or exit.
    /// </summary>
    private bool PresentationNeedsEnterCompletion()
    {
        return !AreClose(SurfaceCanvas.Opacity, 1)
            || !AreClose(_presentationTransform.Y, 0)
            || !AreClose(PresentationRevealProgress, 1)
            || !AreClose(SurfaceContentHost.Opacity, 1);
    }

    /// <summary>Keep a partial intro visible while the exact current intent changes size.</summary>
    private void BeginMorphPreservingVisibility(long presentationGeneration, double targetWidth, double targetHeight)
    {
        // Must be sampled before BeginMorph, whose invalidation freezes the current values. The
        // following BeginEnter then resumes from those values without stopping the new size
        // animation.
        bool needsEnterCompletion = PresentationNeedsEnterCompletion();
        BeginMorph(presentationGeneration, targetWidth, targetHeight);
        if (needsEnterCompletion)
            BeginEnter(presentationGeneration, retargetingExit: true, preserveSizeAnimation: true);
    }

    private void BeginExit(VoiceIslandProjection projection)
    {
        // Input is cut first: the crossfade is cancelled, the mask is disabled, hit testing is
        // cleared, and monitor tracking stops with its pin dropped, so the next show picks the
        // cursor's monitor.
        CancelContentTransition();
        _interactionEnabled = false;
        _displayService.UpdateHitTest(null, false);
        _monitorTimer.Stop();
        _monitorSelection = null;
        // A window that is already hidden, or reduced motion, hides at once through CompleteHide.
        if (!IsVisible || projection.ReduceMotion)
        {
            CompleteHide(projection);
            return;
        }

        // Floating placement exits to transparent and offset. Attached placement keeps opacity 1
        // and only slides and un-reveals.
        bool isFloating = IsFloatingPresentation();
        double fromOpacity = SurfaceCanvas.Opacity;
        double fromOffset = _presentationTransform.Y;
        double fromRevealProgress = PresentationRevealProgress;
        double fromContentOpacity = SurfaceContentHost.Opacity;
        double toOpacity = isFloating ? 0 : 1;
        double toOffset = DirectionalOffset();
        InvalidateAnimations(preserveCurrentValues: true);
        long revision = _animationRevision;
        long presentationGeneration = projection.Scene.PresentationGeneration;
        _animationPresentationGeneration = presentationGeneration;
        // Kept for CompleteExitAnimation; Present discards it if the window is shown again first.
        _pendingHiddenProjection = projection;
        _exitAnimating = true;
        _sizeAnimationActive = false;
        _initialShowSizeAnimationActive = false;
        LastTransitionKind = VoiceIslandTransitionKind.Exit;
        SurfaceCanvas.Opacity = toOpacity;
        _presentationTransform.Y = toOffset;
        PresentationRevealProgress = 0;
        SurfaceContentHost.Opacity = isFloating ? 0 : 1;

        var opacity = CreateAnimation(fromOpacity, toOpacity, VoiceIslandMotionPolicy.ExitDuration, new KeySpline(0.34, 0, 0.22, 1));
        var offset = CreateAnimation(fromOffset, toOffset, VoiceIslandMotionPolicy.ExitDuration, new KeySpline(0.34, 0, 0.22, 1));
        var reveal = CreateAnimation(fromRevealProgress, 0, VoiceIslandMotionPolicy.ExitDuration, new KeySpline(0.34, 0, 0.22, 1));
        var contentOpacity = CreatePresentationContentAnimation(
            fromRevealProgress,
            0,
            fromContentOpacity,
            VoiceIslandMotionPolicy.ExitDuration,
            new KeySpline(0.34, 0, 0.22, 1));
        // Hiding is tied to the reveal animation. A newer revision or generation makes this
        // callback a no-op.
        reveal.Completed += (_, _) => CompleteExitAnimation(revision, presentationGeneration);
        SurfaceCanvas.BeginAnimation(UIElement.OpacityProperty, opacity);
        _presentationTransform.BeginAnimation(TranslateTransform.YProperty, offset);
        BeginAnimation(PresentationRevealProgressProperty, reveal);
        SurfaceContentHost.BeginAnimation(UIElement.OpacityProperty, isFloating ? contentOpacity : null);
    }

    private void CompleteVisualAnimation(long revision, long presentationGeneration)
    {
        // While a morph still runs, only the opacity and slide animations are removed, so the size
        // keeps animating. Otherwise everything settles to the target and hosting sizes.
        if (!IsCurrentAnimation(revision, presentationGeneration)) return;
        if (_sizeAnimationActive)
        {
            SurfaceCanvas.BeginAnimation(UIElement.OpacityProperty, null);
            _presentationTransform.BeginAnimation(TranslateTransform.YProperty, null);
        }
        else
        {
            InvalidateAnimations(preserveCurrentValues: false);
        }
        SurfaceCanvas.Opacity = 1;
        _presentationTransform.Y = 0;
    }

    private void CompleteSizeAnimation(long revision, long presentationGeneration)
    {
        // Removes the size animations and writes the target size as local values. After a layout
        // pass it re-anchors, re-clips and refreshes hit testing against the final shape.
        if (!IsCurrentAnimation(revision, presentationGeneration)) return;
        _sizeAnimationActive = false;
        SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, null);
        SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, null);
        SurfaceCanvas.Width = _animationTargetWidth;
        SurfaceCanvas.Height = _animationTargetHeight;
        UpdateLayout();
        UpdateSurfaceAnchor();
        UpdatePresentationClip();
        _ = _windowRegion.Bounds;
        _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
    }

    private void CompleteInitialSizeAnimation(long revision, long presentationGeneration)
    {
        // Same settle as CompleteSizeAnimation, but it also requires the size flag to still be
        // set.
        if (!IsCurrentAnimation(revision, presentationGeneration) || !_sizeAnimationActive) return;
        _sizeAnimationActive = false;
        SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, null);
        SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, null);
        SurfaceCanvas.Width = _animationTargetWidth;
        SurfaceCanvas.Height = _animationTargetHeight;
        UpdateLayout();
        UpdateSurfaceAnchor();
        UpdatePresentationClip();
        _ = _windowRegion.Bounds;
        _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
    }

    private void CompleteExitAnimation(long revision, long presentationGeneration)
    {
        // Hides only for the exit that is still current, and only while a pending projection
        // remains.
        if (!IsCurrentAnimation(revision, presentationGeneration) || _pendingHiddenProjection is not { } projection) return;
        CompleteHide(projection);
    }

    private void InvalidateAnimations(bool preserveCurrentValues)
    {
        // Current values are read before the animations are removed, because removing a WPF
        // animation makes the property show its base value instead of the animated one.
        double currentWindowWidth = CurrentPositiveValue(Width, _animationTargetWidth);
        double currentWindowHeight = CurrentPositiveValue(Height, _animationTargetHeight);
        double currentCanvasWidth = CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth);
        double currentCanvasHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
        double currentOpacity = SurfaceCanvas.Opacity;
        double currentOffset = _presentationTransform.Y;
        double currentRevealProgress = PresentationRevealProgress;
        double currentContentOpacity = SurfaceContentHost.Opacity;

        // Bumping the revision turns every pending completion callback that captured the old value
        // into a no-op.
        _animationRevision++;
        BeginAnimation(FrameworkElement.WidthProperty, null);
        BeginAnimation(FrameworkElement.HeightProperty, null);
        SurfaceCanvas.BeginAnimation(FrameworkElement.WidthProperty, null);
        SurfaceCanvas.BeginAnimation(FrameworkElement.HeightProperty, null);
        SurfaceCanvas.BeginAnimation(UIElement.OpacityProperty, null);
        _presentationTransform.BeginAnimation(TranslateTransform.YProperty, null);
        BeginAnimation(PresentationRevealProgressProperty, null);
        SurfaceContentHost.BeginAnimation(UIElement.OpacityProperty, null);

        // Preserving writes the sampled values back as local values and freezes the pose
        // mid-motion. Otherwise the pose jumps to settled: hosting size, target canvas size,
        // opaque, unshifted and fully revealed.
        if (preserveCurrentValues)
        {
            Width = currentWindowWidth;
            Height = currentWindowHeight;
            SurfaceCanvas.Width = currentCanvasWidth;
            SurfaceCanvas.Height = currentCanvasHeight;
            SurfaceCanvas.Opacity = currentOpacity;
            _presentationTransform.Y = currentOffset;
            PresentationRevealProgress = currentRevealProgress;
            SurfaceContentHost.Opacity = currentContentOpacity;
        }
        else
        {
            Width = _hostingWidth;
            Height = _hostingHeight;
            SurfaceCanvas.Width = _animationTargetWidth;
            SurfaceCanvas.Height = _animationTargetHeight;
            SurfaceCanvas.Opacity = 1;
            _presentationTransform.Y = 0;
            PresentationRevealProgress = 1;
            SurfaceContentHost.Opacity = 1;
        }
        // Both anchor and clip depend on the sizes just written, so they are recomputed here.
        UpdateSurfaceAnchor();
        UpdatePresentationClip();
    }

    private static void OnPresentationRevealProgressChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        ((VoiceIslandWindow)dependencyObject).UpdatePresentationClip();
    }

    private void UpdatePresentationClip()
    {
        // The clip is rebuilt from the current canvas size, reveal progress and placement.
        // Background and content host share one geometry, so content never draws outside the
        // revealed shape; the canvas and inner content clips are cleared so only that shape
        // applies.
        double presentationWidth = CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth);
        double presentationHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
        Geometry presentationGeometry = VoiceIslandBackgroundShape.CreatePresentationGeometry(
            presentationWidth,
            presentationHeight,
            PresentationRevealProgress,
            IsFloatingPresentation());
        SurfaceCanvas.Clip = null;
        IslandSurface.Clip = presentationGeometry;
        SurfaceContentHost.Clip = presentationGeometry;
        SurfaceContent.Clip = null;
    }

    private void OnSurfaceCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Each size step during a size animation also refreshes hit testing, but only after a
        // native handle exists.
        UpdateSurfaceAnchor();
        UpdatePresentationClip();
        if (_sizeAnimationActive && _source is { Handle: not 0 })
        {
            _ = _windowRegion.Bounds;
            _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
        }
    }

    private bool IsCurrentAnimation(long revision, long presentationGeneration)
        => revision == _animationRevision
           && presentationGeneration == _animationPresentationGeneration
           && presentationGeneration == _viewModel.PresentationGeneration;

    private double DirectionalOffset()
    {
        // Computed from the view model's panel height and the current placement preference.
        return VoiceIslandSurfacePresentationPolicy.HiddenOffset(
            _viewModel.PanelHeight,
            _positionPreference.Current);
    }

    private bool IsFloatingPresentation()
        => _positionPreference.Current != IslandPositionPreference.Top;

    private void SetSurfaceAlignment()
    {
        // For Top the root is top-aligned; otherwise it stretches. The canvas sits at the bottom
        // for Bottom and at the top for every other placement.
        IslandRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
        IslandRoot.VerticalAlignment = _positionPreference.Current == IslandPositionPreference.Top
            ? VerticalAlignment.Top
            : VerticalAlignment.Stretch;
        SurfaceCanvas.HorizontalAlignment = HorizontalAlignment.Center;
        SurfaceCanvas.VerticalAlignment = _positionPreference.Current == IslandPositionPreference.Bottom
            ? VerticalAlignment.Bottom
            : VerticalAlignment.Top;
        bool isFloating = _positionPreference.Current != IslandPositionPreference.Top;
        // Floating mode changes the shape, the row margins, the anchor and the clip, so all four
        // are refreshed.
        IslandSurface.IsFloating = isFloating;
        SetRecordingLayoutMetrics(isFloating);
        UpdateSurfaceAnchor();
        UpdatePresentationClip();
    }

    private void UpdateSurfaceAnchor()
    {
        // Hosting height falls back to _hostingHeight while the window Height is unset.
        double canvasHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
        double hostingHeight = CurrentPositiveValue(Height, _hostingHeight);
        _surfaceAnchorTransform.Y = VoiceIslandSurfacePresentationPolicy.TopAnchoredCanvasOffset(
            canvasHeight,
            hostingHeight,
            _positionPreference.Current);
    }

    private void SetRecordingLayoutMetrics(bool isFloating)
    {
        // Example: attached text keeps 24 + 28 + 5 = 57 clear on the right, and floating keeps 16
        // + 28 + 5 = 49. Reads ShowsFinishControl, so it must run after ApplyProjection.
        double mascotLeft = isFloating ? RecordingFloatingMascotLeft : RecordingAttachedMascotLeft;
        double textLeft = isFloating ? RecordingFloatingTextLeft : RecordingAttachedTextLeft;
        double trailingInset = isFloating ? RecordingFloatingTrailingInset : RecordingAttachedTrailingInset;
        double textTrailingInset = trailingInset + RecordingActionButtonSize + RecordingTextActionGap;
        var mascotMargin = new Thickness(mascotLeft, RecordingMascotTop, 0, 0);
        var textMargin = new Thickness(textLeft, RecordingTextTop, textTrailingInset, 0);
        var actionsMargin = new Thickness(0, RecordingActionsTop, trailingInset, 0);
        // With the finish control shown, the retry stacks move down to a top of 82. The transcript
        // then reserves no button space, for example 24 instead of 57 when attached.
        var retryMargin = _viewModel.ShowsFinishControl
            ? new Thickness(0, 82, trailingInset, 0)
            : actionsMargin;
        ListeningMascot.Margin = mascotMargin;
        ListeningRecordingActions.Margin = retryMargin;
        ListeningWaveform.Margin = textMargin;
        RecordingTranscriptMascot.Margin = mascotMargin;
        RecordingTranscript.Margin = _viewModel.ShowsFinishControl
            ? new Thickness(textLeft, RecordingTextTop, trailingInset, 0)
            : textMargin;
        RecordingTranscriptActions.Margin = retryMargin;
        ShortcutReminderMascot.Margin = mascotMargin;
        ShortcutReminderText.Margin = textMargin;
        ShortcutReminderActions.Margin = actionsMargin;
    }

    /// <summary>Freeze the old content layer before the first state-specific layout pass.</summary>
    private bool TryPrepareContentTransitionSnapshot()
    {
        // Size prefers the rendered host size, then the canvas size, then the animation target,
        // skipping unset or non-positive values.
        double width = CurrentPositiveValue(
            SurfaceContentHost.ActualWidth,
            CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth));
        double height = CurrentPositiveValue(
            SurfaceContentHost.ActualHeight,
            CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight));
        // Capture runs before the cancel resets opacities and drops any earlier snapshot. An
        // unusable size returns false, so Present falls back to the light content fade.
        RenderTargetBitmap? snapshot = CaptureContentTransitionSnapshot(width, height);
        CancelContentTransition();
        if (snapshot is null) return false;
        ContentTransitionSnapshot.Source = snapshot;
        ContentTransitionSnapshot.Width = width;
        ContentTransitionSnapshot.Height = height;
        ContentTransitionSnapshot.Opacity = 1;
        ContentTransitionSnapshot.Visibility = Visibility.Visible;
        return true;
    }

    private RenderTargetBitmap? CaptureContentTransitionSnapshot(double width, double height)
    {
        // NaN, infinite, zero or negative sizes produce no bitmap.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return null;

        DpiScale deviceScale = VisualTreeHelper.GetDpi(this);
        // Pixel size rounds up at the monitor's scale: 300.2 × 80 DIPs at 150% gives ceil(450.3) =
        // 451 by 120 pixels, never below 1.
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(width * deviceScale.DpiScaleX));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(height * deviceScale.DpiScaleY));
        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            deviceScale.PixelsPerInchX,
            deviceScale.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(ContentTransitionLayers);
        // Frozen so the Image holds a fixed, unchangeable bitmap.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Reveal the settled canvas with the same curve as the cached snapshot fade.</summary>
    private void BeginContentTransition(long presentationGeneration, bool snapshotPrepared)
    {
        // The new revision makes older crossfade completions ignore themselves.
        _contentAnimationRevision++;
        long revision = _contentAnimationRevision;
        SurfaceContent.Opacity = 1;

        // With a snapshot, the live content fades from 0 to 1 while the snapshot fades from 1 to 0
        // on the same duration and spline. Without one, the content only dips to 0.92 and returns
        // to 1.
        var canvasReveal = CreateAnimation(
            snapshotPrepared ? 0 : 0.92,
            1,
            VoiceIslandMotionPolicy.ModeTransitionDuration,
            VoiceIslandMotionPolicy.CreateModeTransitionSpline());
        // Cleanup is tied to the live content's animation and skipped if a newer transition or
        // generation arrived.
        canvasReveal.Completed += (_, _) =>
        {
            if (IsCurrentContentAnimation(revision, presentationGeneration))
                CompleteContentTransition();
        };
        SurfaceContent.BeginAnimation(UIElement.OpacityProperty, canvasReveal);
        if (snapshotPrepared)
        {
            var snapshotFade = CreateAnimation(
                1,
                0,
                VoiceIslandMotionPolicy.ModeTransitionDuration,
                VoiceIslandMotionPolicy.CreateModeTransitionSpline());
            ContentTransitionSnapshot.BeginAnimation(UIElement.OpacityProperty, snapshotFade);
        }
    }

    private bool IsCurrentContentAnimation(long revision, long presentationGeneration)
        => revision == _contentAnimationRevision
           && presentationGeneration == _viewModel.PresentationGeneration;

    private void CancelContentTransition()
    {
        // The bump stops any pending completion. Content returns to opaque, and the snapshot is
        // hidden with its bitmap released.
        _contentAnimationRevision++;
        SurfaceContent.BeginAnimation(UIElement.OpacityProperty, null);
        SurfaceContent.Opacity = 1;
        ContentTransitionSnapshot.BeginAnimation(UIElement.OpacityProperty, null);
        ContentTransitionSnapshot.Opacity = 1;
        ContentTransitionSnapshot.Source = null;
        ContentTransitionSnapshot.Visibility = Visibility.Collapsed;
    }

    private void CompleteContentTransition()
    {
        // Same reset as the cancel, but without a revision bump; it runs when the current
        // crossfade ends.
        SurfaceContent.BeginAnimation(UIElement.OpacityProperty, null);
        SurfaceContent.Opacity = 1;
        ContentTransitionSnapshot.BeginAnimation(UIElement.OpacityProperty, null);
        ContentTransitionSnapshot.Opacity = 1;
        ContentTransitionSnapshot.Source = null;
        ContentTransitionSnapshot.Visibility = Visibility.Collapsed;
    }

    private void ResetContentHost()
    {
        // Re-applies the visible bucket from the view model's current IsCompact.
        SetActiveContentBucket(_viewModel.IsCompact);
    }

    private void SetActiveContentBucket(bool isCompact)
    {
        // SetCurrentValue changes the effective value without replacing a binding or style value.
        // Exactly one of the two buckets ends up visible.
        CompactContent.SetCurrentValue(UIElement.VisibilityProperty,
            isCompact ? Visibility.Visible : Visibility.Collapsed);
        ExpandedContent.SetCurrentValue(UIElement.VisibilityProperty,
            isCompact ? Visibility.Collapsed : Visibility.Visible);
    }

    private static DoubleAnimationUsingKeyFrames CreateAnimation(double from, double to, TimeSpan duration, KeySpline spline)
    {
        // FillBehavior.Stop releases the property when the animation ends, so it shows its base
        // value. Callers therefore set the base value to the target before starting.
        DoubleAnimationUsingKeyFrames animation = new()
        {
            FillBehavior = FillBehavior.Stop
        };
        // A discrete frame at time zero pins the start value even when the property currently
        // holds something else.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(duration), spline));
        return animation;
    }

    /// <summary>
    /// Produces 31 frames at even time steps from 0 to 30, with linear interpolation between them.
    /// Each value is taken from the spline-eased progress, so an arbitrary function follows the
    /// same easing as the plain spline animations.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames CreateDerivedAnimation(
        TimeSpan duration,
        KeySpline spline,
        Func<double, double> valueForProgress)
    {
        ArgumentNullException.ThrowIfNull(spline);
        ArgumentNullException.ThrowIfNull(valueForProgress);

        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        const int sampleCount = 30;
        for (int index = 0; index <= sampleCount; index++)
        {
            double normalizedTime = index / (double)sampleCount;
            double progress = spline.GetSplineProgress(normalizedTime);
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(
                valueForProgress(progress),
                KeyTime.FromTimeSpan(TimeSpan.FromTicks(
                    (long)Math.Round(duration.Ticks * normalizedTime)))));
        }

        return animation;
    }

    /// <summary>
    /// Run the child opacity on the reveal-progress timeline. The gap between the
    /// current opacity and the reveal-equivalent opacity fades out over the
    /// animation, so a retarget never jumps between curves.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames CreatePresentationContentAnimation(
        double fromRevealProgress,
        double toRevealProgress,
        double currentContentOpacity,
        TimeSpan duration,
        KeySpline spline)
    {
        // Example: if ContentOpacity(fromRevealProgress) returns 0.4 while the content is actually
        // at 0.7, the correction is 0.3. At eased progress 0.5 the value gets +0.15, and at the
        // end it gets nothing; results are clamped to [0, 1].
        double currentRevealEquivalent = VoiceIslandSurfacePresentationPolicy.ContentOpacity(fromRevealProgress);
        double startingCorrection = currentContentOpacity - currentRevealEquivalent;
        return CreateDerivedAnimation(duration, spline, progress =>
        {
            double targetProgress = fromRevealProgress + (toRevealProgress - fromRevealProgress) * progress;
            return Math.Clamp(
                VoiceIslandSurfacePresentationPolicy.ContentOpacity(targetProgress)
                + startingCorrection * (1 - progress),
                0,
                1);
        });
    }

    /// <summary>
    /// Unset WPF Width and Height read as NaN. NaN, infinities, zero and negative values all take
    /// the fallback.
    /// </summary>
    private static double CurrentPositiveValue(double value, double fallback)
        => double.IsFinite(value) && value > 0 ? value : fallback;

    /// <summary>
    /// Tolerance of 0.01 DIP: 100 and 100.005 count as close, while 100 and 100.02 do not.
    /// </summary>
    private static bool AreClose(double left, double right) => Math.Abs(left - right) < 0.01;

    internal void Reposition(
        bool forceCursorMonitor = false,
        bool updateWindowRegion = true,
        IslandDipSize? panelSize = null)
    {
        VerifyAccess();
        // Does nothing without a native handle or while the scene is hidden.
        if (_source is not { Handle: not 0 } || !_viewModel.Scene.IsVisible) return;

        // Alignment is refreshed first because the placement preference may have changed since the
        // last pass.
        SetSurfaceAlignment();
        IslandMonitorSnapshot monitorSnapshot = default;
        // A forced pick, or no pin, resolves the cursor's monitor and then the primary one. A
        // pinned monitor that no longer exists uses the same fallback. If none is found, the
        // window stays where it is; otherwise TryGetMonitor fills the snapshot with the pinned
        // monitor.
        if (forceCursorMonitor || _monitorSelection is null)
        {
            if (!_displayService.TryGetCursorMonitor(ref monitorSnapshot)
                && !_displayService.TryGetPrimaryMonitor(ref monitorSnapshot))
                return;
            _monitorSelection = new(IslandMonitorIdentity.From(ref monitorSnapshot), null, null);
        }
        else if (!_displayService.TryGetMonitor(_monitorSelection.Value.Current.Handle, ref monitorSnapshot))
        {
            if (!_displayService.TryGetCursorMonitor(ref monitorSnapshot)
                && !_displayService.TryGetPrimaryMonitor(ref monitorSnapshot))
                return;
            _monitorSelection = new(IslandMonitorIdentity.From(ref monitorSnapshot), null, null);
        }

        // Panel size defaults to the hosting size. The frame is computed from the monitor, that
        // size, the panel height and the preference.
        IslandDipSize desiredPanelSize = panelSize ?? new IslandDipSize(_hostingWidth, _hostingHeight);
        IslandWindowFrame frame = VoiceIslandSurfaceGeometry.ResolvePlacement(
            monitorSnapshot,
            desiredPanelSize,
            _viewModel.PanelHeight,
            _positionPreference.Current);
        // Layout is brought up to date before the frame is set, so the region built afterwards
        // matches. Callers passing false update the region themselves.
        if (updateWindowRegion) EnsurePresentationLayout();
        _displayService.TrySetWindowFrame(_source.Handle, ref frame);
        if (updateWindowRegion) UpdateWindowRegion();
    }

    /// <summary>
    /// Repositioning can run before the render pass that follows a synchronous show,
    /// so lay out the root when the hosting window or shell does not yet match
    /// its current size.
    /// </summary>
    private void EnsurePresentationLayout()
    {
        double newShellWidth = CurrentPositiveValue(SurfaceCanvas.Width, _animationTargetWidth);
        double newShellHeight = CurrentPositiveValue(SurfaceCanvas.Height, _animationTargetHeight);
        double newHostingWidth = CurrentPositiveValue(Width, _hostingWidth);
        double newHostingHeight = CurrentPositiveValue(Height, _hostingHeight);
        if (AreClose(SurfaceCanvas.ActualWidth, newShellWidth)
            && AreClose(SurfaceCanvas.ActualHeight, newShellHeight)
            && AreClose(IslandSurface.ActualWidth, newShellWidth)
            && AreClose(IslandSurface.ActualHeight, newShellHeight)
            && AreClose(IslandRoot.ActualWidth, newHostingWidth)
            && AreClose(IslandRoot.ActualHeight, newHostingHeight))
            return;
        UpdateLayout();
    }

    internal ThreadingTask CloseForShutdownAsync()
    {
        // Callable from any thread, so the flag is read with Volatile. When the window is already
        // closed, or the dispatcher is shutting down, it returns a completed task at once.
        if (Volatile.Read(in _closedForShutdown)
            || Dispatcher.HasShutdownStarted
            || Dispatcher.HasShutdownFinished)
            return ThreadingTask.CompletedTask;
        if (Dispatcher.CheckAccess())
        {
            CloseForShutdown();
            return ThreadingTask.CompletedTask;
        }
        // From another thread it marshals at Send priority, and the returned task completes once
        // the close has run.
        return Dispatcher.InvokeAsync(CloseForShutdown, DispatcherPriority.Send).Task;
    }

    private void CloseForShutdown()
    {
        // The flag makes repeated calls no-ops. Animations and transitions settle before input is
        // disabled and the region cleared. Events and the message hook are detached before Close.
        if (_closedForShutdown) return;
        _closedForShutdown = true;
        _sizeAnimationActive = false;
        _initialShowSizeAnimationActive = false;
        InvalidateAnimations(preserveCurrentValues: false);
        CancelContentTransition();
        _interactionEnabled = false;
        ClearWindowRegion();
        _monitorTimer.Stop();
        _positionPreferenceWatch.Cancel();
        MouseEnter -= OnMouseEnter;
        MouseLeave -= OnMouseLeave;
        SurfaceCanvas.SizeChanged -= OnSurfaceCanvasSizeChanged;
        _source?.RemoveHook(WindowProcedure);
        _source = null;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        // Falls back to the PresentationSource when FromHwnd gives none. Without either, no hook,
        // region or preference watch is set up.
        _source = HwndSource.FromHwnd(handle) ?? PresentationSource.FromVisual(this) as HwndSource;
        if (_source is null) return;
        _source.AddHook(WindowProcedure);
        // The window is configured as a non-activating tool window, the first region is applied,
        // and preference following starts without being awaited.
        _displayService.TryConfigureNonActivatingToolWindow(_source.Handle);
        UpdateWindowRegion();
        _ = FollowPositionPreferenceAsync();
    }

    private void EnsureNativeWindow()
    {
        if (_source is not null) return;
        // EnsureHandle creates the native window without showing it, which raises
        // SourceInitialized and so runs OnSourceInitialized. It is skipped once the source exists.
        _ = new WindowInteropHelper(this).EnsureHandle();
    }

    private void UpdateWindowRegion()
    {
        // With a native handle the region goes to the window. Before that, only the hit-test state
        // is updated.
        if (_source is { Handle: not 0 })
            _displayService.TryUpdateWindowRegion(_source.Handle, _windowRegion, _interactionEnabled);
        else
            _displayService.UpdateHitTest(_windowRegion, _interactionEnabled);
    }

    private void ClearWindowRegion()
    {
        // Same split as UpdateWindowRegion, but it passes no mask and disables interaction.
        if (_source is { Handle: not 0 })
            _displayService.TryUpdateWindowRegion(_source.Handle, null, false);
        else
            _displayService.UpdateHitTest(null, false);
    }

    private nint WindowProcedure(nint windowHandle, int message, nint wordParameter, nint longParameter, ref bool handled)
    {
        // Every message goes to the display service, and its Handled and Result are returned as
        // they stand.
        var result = _displayService.HandleWindowMessage(windowHandle, message, wordParameter, longParameter);
        if (result.EnvironmentChange != IslandWindowEnvironmentChange.None)
        {
            // Environment changes trigger a Reposition that is deferred at Loaded priority,
            // outside the message handler. The ForceCursorMonitor flag makes it pick the monitor
            // again.
            Dispatcher.BeginInvoke(
                () => Reposition(result.EnvironmentChange.HasFlag(IslandWindowEnvironmentChange.ForceCursorMonitor)),
                DispatcherPriority.Loaded);
        }
        handled = result.Handled;
        return result.Result;
    }

    private void OnMonitorTimer(object? sender, EventArgs e)
    {
        // Runs only while the window is shown with a pinned monitor.
        if (!_viewModel.Scene.IsVisible || _monitorSelection is not { } monitorSelection) return;

        IslandMonitorSnapshot cursorMonitor = default;
        IslandMonitorSnapshot primaryMonitor = default;
        IslandMonitorSnapshot currentMonitor = default;
        bool hasCursorMonitor = _displayService.TryGetCursorMonitor(ref cursorMonitor);
        bool hasPrimaryMonitor = _displayService.TryGetPrimaryMonitor(ref primaryMonitor);
        var currentStillExists = _displayService.TryGetMonitor(monitorSelection.Current.Handle, ref currentMonitor);
        // The reducer receives the cursor monitor, the primary monitor, whether the pinned monitor
        // still exists and the current time. It returns the new selection and whether to move.
        var observation = IslandMonitorSelectionReducer.Observe(
            ref monitorSelection,
            hasCursorMonitor ? IslandMonitorIdentity.From(ref cursorMonitor) : null,
            hasPrimaryMonitor ? IslandMonitorIdentity.From(ref primaryMonitor) : null,
            currentStillExists,
            DateTimeOffset.UtcNow);
        // Stored before Reposition, so that Reposition uses the reducer's chosen monitor.
        _monitorSelection = observation.State;
        if (observation.ShouldMove) Reposition();
    }

    private void OnMouseEnter(object? sender, MouseEventArgs e)
    {
        // Disabled during exit and after shutdown, so hover is reported only for an interactive
        // surface.
        if (_interactionEnabled)
            HoverChanged?.Invoke(this, new VoiceIslandHoverChangedEventArgs(_viewModel.PresentationGeneration, true));
    }

    private void OnMouseLeave(object? sender, MouseEventArgs e)
    {
        if (_interactionEnabled)
            HoverChanged?.Invoke(this, new VoiceIslandHoverChangedEventArgs(_viewModel.PresentationGeneration, false));
    }

    private void RaiseLiveRegionIfNeeded(VoiceIslandProjection projection)
    {
        // Announces only when the scene has a Presentation and the generation or semantic state
        // differs from the last announcement. Recording both values first means repeated
        // projections announce once.
        bool isUserVisible = projection.Scene.Presentation is not null;
        if (isUserVisible
            && (_announcedPresentationGeneration != projection.Scene.PresentationGeneration
                || _announcedSemanticState != projection.SemanticState))
        {
            _announcedPresentationGeneration = projection.Scene.PresentationGeneration;
            _announcedSemanticState = projection.SemanticState;
            IslandRoot.RaiseSemanticStateChanged();
        }
    }

    /// <summary>
    /// Connects WPF shapes to device-pixel region and hit testing. Bounds, read on the UI thread,
    /// caches the from-device matrix and the current surfaces. Contains later answers client-pixel
    /// queries from those caches alone, so it reflects the shapes as of the last Bounds read.
    /// </summary>
    internal sealed class WpfIslandWindowRegionMask(
        VoiceIslandWindow window,
        FrameworkElement root,
        IReadOnlyList<Shape> surfaces) : IIslandWindowRegionMask
    {
        private readonly VoiceIslandWindow _window = window;
        private readonly FrameworkElement _root = root;
        private readonly IReadOnlyList<Shape> _surfaces = surfaces;
        /// <summary>
        /// Identity until the first Bounds read.
        /// </summary>
        private Matrix _fromDevice = Matrix.Identity;
        private VisibleSurface[] _visibleSurfaces = [];

        public IslandPixelRect Bounds
        {
            get
            {
                // Off the UI thread it returns an empty rectangle and leaves the caches as they
                // are.
                if (!_window.Dispatcher.CheckAccess()) return default;
                CompositionTarget? compositionTarget = PresentationSource.FromVisual(_root)?.CompositionTarget;
                Matrix toDevice = compositionTarget?.TransformToDevice ?? Matrix.Identity;
                _fromDevice = compositionTarget?.TransformFromDevice ?? Matrix.Identity;
                _visibleSurfaces = CaptureVisibleSurfaces(_root, _surfaces);
                // Window DIPs are scaled by the device matrix and rounded up: a width of 300 at
                // M11 = 1.25 gives 375 pixels.
                int width = Math.Max(0, (int)Math.Ceiling(_window.Width * toDevice.M11));
                int height = Math.Max(0, (int)Math.Ceiling(_window.Height * toDevice.M22));
                return new(0, 0, width, height);
            }
        }

        public bool Contains(IslandPixelPoint clientPoint)
        {
            // Returns false off the UI thread or while interaction is disabled. Otherwise it
            // converts the pixel point to DIPs with the cached matrix and tests the cached
            // surfaces.
            if (!_window.Dispatcher.CheckAccess() || !_window._interactionEnabled) return false;
            Point device = _fromDevice.Transform(new Point(clientPoint.X, clientPoint.Y));
            return ContainsVisibleSurface(_visibleSurfaces, device);
        }

        internal static bool ContainsVisibleSurface(
            Visual root,
            IReadOnlyList<Shape> surfaces,
            Point point)
        {
            ArgumentNullException.ThrowIfNull(root);
            ArgumentNullException.ThrowIfNull(surfaces);
            // Captures surfaces fresh without touching the caches, for callers that already hold a
            // point in root coordinates.
            return ContainsVisibleSurface(CaptureVisibleSurfaces(root, surfaces), point);
        }

        private static VisibleSurface[] CaptureVisibleSurfaces(Visual root, IReadOnlyList<Shape> surfaces)
            => surfaces
                .Where(surface => surface.Visibility == Visibility.Visible && !surface.RenderedGeometry.IsEmpty())
                .Select(surface => new VisibleSurface(
                    root.TransformToDescendant(surface),
                    surface.RenderedGeometry))
                .ToArray();

        private static bool ContainsVisibleSurface(IReadOnlyList<VisibleSurface> surfaces, Point point)
        {
            // The first surface whose transform succeeds and whose fill contains the point returns
            // true; an empty list returns false.
            foreach ((GeneralTransform transform, Geometry geometry) in surfaces)
            {
                if (transform.TryTransform(point, out Point vector) && geometry.FillContains(vector))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs a root-to-shape transform with the shape's rendered geometry as captured at the
        /// time.
        /// </summary>
        private sealed record VisibleSurface(GeneralTransform Transform, Geometry Geometry);
    }
}
