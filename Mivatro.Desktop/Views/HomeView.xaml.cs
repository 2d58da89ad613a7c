/*
 * Drives the Home dashboard's presentation. It sizes rows, columns and the scrollable activity
 * calendar from the space available, and animates the usage counters and a left-to-right highlight
 * sweep over the visible calendar cells. Load, data-context, visibility, system-setting and
 * view-model events all funnel into ScheduleMotion, which merges them into one dispatcher
 * callback. That callback either jumps straight to final values or starts the animations, and a 16
 * ms timer then advances frames until both finish. Per-view-model progress lives in a static weak
 * table, so a count-up plays once per account generation even if the view is recreated.
 * FinishMotion is the shared stop path: it snaps the numbers and restores the calendar brushes.
 */
namespace Mivatro.Desktop.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using Mivatro.Desktop.Localization.Generated;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

/// <summary>
/// Three-column Home dashboard with a calendar that fills the available width.
/// Counts come from <see cref="HomeViewModel"/>; this view owns presentation only.
/// </summary>
internal partial class HomeView : UserControl
{
    /// <summary>
    /// The effective reduced-motion flag. Only UpdateHomePreference writes it, through the private
    /// setter, and ScenarioReduceHomeMotion below is one of its three inputs.
    /// </summary>
    public static readonly DependencyProperty ReduceHomeMotionProperty =
        DependencyProperty.Register(nameof(ReduceHomeMotion), typeof(bool), typeof(HomeView));
    /// <summary>
    /// This is the input flag. Its change callback, PreferenceChanged, recomputes ReduceHomeMotion
    /// every time the followed resource changes.
    /// </summary>
    public static readonly DependencyProperty ScenarioReduceHomeMotionProperty =
        DependencyProperty.Register(nameof(ScenarioReduceHomeMotion), typeof(bool), typeof(HomeView),
            new PropertyMetadata(PreferenceChanged));

    public bool ReduceHomeMotion
    {
        get => (bool)GetValue(ReduceHomeMotionProperty);
        private set => SetValue(ReduceHomeMotionProperty, value);
    }

    public bool ScenarioReduceHomeMotion
    {
        get => (bool)GetValue(ScenarioReduceHomeMotionProperty);
        set => SetValue(ScenarioReduceHomeMotionProperty, value);
    }

    /// <summary>
    /// Start and end values for the seven animated counters. RenderFrame interpolates between them,
    /// and HomeMotionValues.Format turns them into text for the nine number blocks. RenderNumbers
    /// also reads _motionTarget to pick units, so it must be current before any render.
    /// </summary>
    private double[] _motionFrom = new double[7];
    private double[] _motionTarget = new double[7];

    private void InitializeHomeMotion()
    {
        // At 16 ms the timer ticks about 62.5 times a second. UpdateFrameTimer runs it only while
        // a number or sweep animation is active.
        _homeFrameTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(16) };
        _homeFrameTimer.Tick += HomeRendering;
        // Follows the "Mivatro.Motion.IsReduced" resource, so changing that resource reruns
        // UpdateHomePreference through PreferenceChanged.
        SetResourceReference(ScenarioReduceHomeMotionProperty, "Mivatro.Motion.IsReduced");

        Loaded += MotionLoaded; Unloaded += MotionUnloaded;
        // While loaded, the old view model's handlers are detached, which also snaps any animation
        // to its end, before attaching to the new one. Before load, only the starting text is
        // seeded, so the first frame shows zeros, final values or placeholders.
        DataContextChanged += (_, _) => { if (IsLoaded) { DisconnectMotion(); ConnectMotion(); } else SeedNumberPresentation(); };
        // Hiding ends all motion. Showing again re-arms the entry sweep, so the calendar flashes
        // again each time the view returns.
        IsVisibleChanged += (_, _) => { if (!IsLoaded) return; if (!IsVisible) FinishMotion(); else { _entrySweepPending = true; ScheduleMotion(); } };
        // Any horizontal, viewport or extent change stops the sweep, because the cell positions
        // PrepareSweep captured no longer match what is on screen.
        CalendarScrollViewer.ScrollChanged += (_, e) => { if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0 || e.ExtentWidthChange != 0) FinishSweep(); };
    }

    /// <summary>
    /// The table is static and keyed weakly by HomeViewModel. Every HomeView bound to the same view
    /// model shares one session, and an entry lives only as long as its view model.
    /// </summary>
    private static readonly ConditionalWeakTable<HomeViewModel, HomeMotionSession> Sessions = new();

    private void MotionLoaded(object sender, RoutedEventArgs e)
    {
        // Reacts only when the event's original source is this view itself.
        if (!ReferenceEquals(e.OriginalSource, this)) return;
        // The subscription to this static event is removed again on Unloaded, so the static event
        // does not keep an unloaded view reachable.
        SystemParameters.StaticPropertyChanged += MotionSystemChanged;
        _entrySweepPending = true;
        UpdateHomePreference();
        ConnectMotion();
    }

    private void MotionUnloaded(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, this)) return;
        SystemParameters.StaticPropertyChanged -= MotionSystemChanged;
        DisconnectMotion();
    }

    private static void PreferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((HomeView)d).UpdateHomePreference();

    private void MotionSystemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two system settings that feed ReduceHomeMotion matter. The update is posted to
        // the dispatcher and rechecks IsLoaded, because the view may unload before it runs.
        if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast))
            Dispatcher.InvokeAsync(() => { if (IsLoaded) UpdateHomePreference(); });
    }

    private void UpdateHomePreference()
    {
        // Motion is reduced if any one of three inputs asks for it: the app resource, client-area
        // animations being off, or high contrast. When motion is allowed, running animations are
        // left alone. When it is reduced, FinishMotion snaps them and ScheduleMotion shows the
        // final values.
        ReduceHomeMotion = ScenarioReduceHomeMotion
            || !SystemParameters.ClientAreaAnimation
            || SystemParameters.HighContrast;

        if (!ReduceHomeMotion)
            return;

        FinishMotion();
        ScheduleMotion();
    }

    private HomeViewModel? _motionHome;
    private MainWindowViewModel? _motionRoot;
    private HomeMotionSession? _motionSession;
    private DispatcherOperation? _motionPending;
    private long _motionStarted;
    private long _sweepStarted;
    private double _numberDuration;
    private double _sweepDelay;
    private bool _homeAnimating;
    private bool _calendarAnimating;
    private bool _numberClockPending, _sweepClockPending;
    private bool _refreshPending;
    private bool _entrySweepPending;
    private DispatcherTimer? _homeFrameTimer;
    /// <summary>
    /// The width range the layout interpolates over. 1417 − 798 = 619 is the divisor in
    /// OnHomeLayoutSizeChanged.
    /// </summary>
    private const double MinimumDashboardWidth = 798;
    private const double MaximumDashboardWidth = 1417;
    private bool _usesWideMembershipBackground;
    /// <summary>
    /// These hold the inputs of the last measure. MeasureOverride skips recomputing row heights
    /// when the constraint, DPI scale and UTC date are all unchanged; the date matters because the
    /// calendar layout is built from today.
    /// </summary>
    private Size? _lastMeasureConstraint;
    private double _lastMeasureDpi;
    private DateTime _lastMeasureDate;
    private HomeCalendarLayout? _calendarGeometry;
    private ImageSource? _compactMembershipBackground;
    private ImageSource? _wideMembershipBackground;
    /// <summary>
    /// Non-null only during a mouse drag on the calendar. It holds the pointer position at press,
    /// and _calendarDragOffset holds the scroll offset at that same moment.
    /// </summary>
    private Point? _calendarDragStart;
    private double _calendarDragOffset;
    private void ConnectMotion()
    {
        // Does nothing when already connected. Reconnecting therefore needs DisconnectMotion
        // first, as the data-context handler does.
        if (_motionHome is not null) return;
        _motionRoot = DataContext as MainWindowViewModel;
        _motionHome = _motionRoot?.Home;
        if (_motionHome is null) return;
        _motionHome.PropertyChanged += HomeDataChanged;
        // _motionRoot cannot be null here, because _motionHome was just read from it.
        _motionRoot!.PropertyChanged += HomeRootChanged;
        _motionSession = Sessions.GetOrCreateValue(_motionHome);
        // Resetting before seeding matters. SeedNumberPresentation reads Played from this same
        // session object, and it must not see the old generation's flag.
        ResetSessionIfNeeded();
        SeedNumberPresentation();
        ScheduleMotion();
    }

    private void SeedNumberPresentation()
    {
        if (DataContext is not MainWindowViewModel root || !root.Home.HasUsageData)
        {
            ShowPlaceholders();
            return;
        }

        var session = Sessions.GetOrCreateValue(root.Home);
        // Example: session generation 3, view model generation 3 and Played true show the final
        // values at once. If the view model moves to generation 4, the counters start from zeros
        // and count up.
        bool alreadyPlayed = session.Generation == root.Home.UsageAccountGeneration && session.Played;
        bool reduced = ScenarioReduceHomeMotion || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;
        _motionTarget = HomeMotionValues.Read(root.Home);
        // Reserving widths for both the start strings and the final strings stops the blocks from
        // resizing while digits change during the count-up.
        double[] values = alreadyPlayed || reduced ? _motionTarget : new double[7];
        ReserveNumberWidths(values, _motionTarget);
        RenderNumbers(values);
    }

    private void DisconnectMotion()
    {
        FinishMotion();
        if (_motionHome is not null) _motionHome.PropertyChanged -= HomeDataChanged;
        if (_motionRoot is not null) _motionRoot.PropertyChanged -= HomeRootChanged;
        _motionHome = null; _motionRoot = null; _motionSession = null;
    }

    private void HomeDataChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new account generation discards the played state and shows placeholders. New numbers
        // then arrive through a later UsageRevision change.
        if (e.PropertyName == nameof(HomeViewModel.UsageAccountGeneration))
        {
            FinishMotion();
            ResetSessionIfNeeded();
            ShowPlaceholders();
        }
        else if (e.PropertyName == nameof(HomeViewModel.UsageRevision))
        {
            // Before the first play, and with nothing animating, the start text is reseeded so the
            // reserved widths fit the new targets. Passing refresh: true lets an already-played
            // session animate from its current values to the new ones.
            if (_motionSession?.Played == false && !_homeAnimating) SeedNumberPresentation();
            ScheduleMotion(refresh: true);
        }
        else if (e.PropertyName == nameof(HomeViewModel.IsDiscordDialogOpen))
        {
            ScheduleMotion();
        }
        else if (string.IsNullOrEmpty(e.PropertyName))
            ScheduleMotion();
    }

    private void HomeRootChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.Overlay) or nameof(MainWindowViewModel.IsTransitionVisible))
            ScheduleMotion();
    }

    private void ResetSessionIfNeeded()
    {
        // Runs only when the stored generation differs from the view model's. It clears Played and
        // zeroes the values so the next count-up starts from zero.
        if (_motionHome is null || _motionSession is null || _motionSession.Generation == _motionHome.UsageAccountGeneration)
            return;
        _motionSession.Generation = _motionHome.UsageAccountGeneration;
        _motionSession.Played = false;
        _motionSession.Values = new double[7];
    }

    /// <summary>
    /// False when the view model or root is null, because the null-conditional comparisons then
    /// evaluate to false. The last term is reached only when _motionRoot is non-null.
    /// </summary>
    private bool HomeUnobscured => IsVisible
        && _motionHome?.IsDiscordDialogOpen == false
        && _motionRoot?.Overlay == AppOverlay.None
        && !_motionRoot.IsTransitionVisible;
    private void ScheduleMotion(bool refresh = false)
    {
        if (_motionHome is null || !IsLoaded) return;
        // The refresh request is OR-ed into a field, so a refresh survives when calls are merged.
        // Aborting the earlier operation means a burst of events produces one callback.
        _refreshPending |= refresh;
        _motionPending?.Abort();
        // Loaded priority ranks below Render, so this runs after queued layout and rendering.
        // PrepareSweep then sees arranged calendar cells.
        _motionPending = Dispatcher.InvokeAsync(() =>
        {
            _motionPending = null;
            if (!IsLoaded || _motionHome is null || _motionSession is null) return;
            bool refresh = _refreshPending;
            _refreshPending = false;
            ResetSessionIfNeeded();
            // Obscured or reduced: everything jumps to final values. cancelPending is false
            // because this callback is the pending operation and has already cleared it. An
            // interrupted sweep is re-armed for when the view is unobscured, unless motion is
            // reduced.
            if (!HomeUnobscured || ReduceHomeMotion)
            {
                bool sweepRunning = _calendarAnimating;
                FinishMotion(cancelPending: false);
                if (ReduceHomeMotion)
                    _entrySweepPending = false;
                else if (sweepRunning)
                    _entrySweepPending = true;
                ProjectFinalNumbers();
                // Played is set only when the final values were actually visible. A first load
                // behind an overlay still counts up once the overlay closes.
                if (HomeUnobscured && _motionHome.HasUsageData)
                    _motionSession.Played = true;
                return;
            }
            if (_entrySweepPending)
            {
                _entrySweepPending = false;
                // The sweep waits 0.12 s when the counters are about to play their first count-up.
                // Otherwise it starts at once.
                _sweepDelay = _motionHome.HasUsageData && !_motionSession.Played ? .12 : 0;
                _sweepStarted = Stopwatch.GetTimestamp();
                PrepareSweep();
                // The sweep clock restarts on the next CompositionTarget.Rendering callback, so
                // timing counts from the first rendered frame rather than from this dispatch.
                // InvalidateVisual asks for that frame.
                if (_calendarAnimating) { _sweepClockPending = true; CompositionTarget.Rendering += StartSweepClock; InvalidateVisual(); }
            }
            else if (_calendarAnimating)
                PrepareSweep();
            if (!_motionHome.HasUsageData) { ShowPlaceholders(); UpdateFrameTimer(); return; }
            var target = HomeMotionValues.Read(_motionHome);
            bool firstPlay = !_motionSession.Played;
            bool changed = !target.SequenceEqual(_motionSession.Values);
            // The targets are the same as the running animation's, so the values already on screen
            // are drawn again and the animation keeps its clock.
            if (_homeAnimating && target.SequenceEqual(_motionTarget))
            {
                RenderNumbers(_motionSession.Values);
                UpdateFrameTimer();
                return;
            }
            // Read as (!firstPlay && !refresh) || (!firstPlay && !changed). An already-played
            // session animates only for a refresh that actually changes the values; otherwise the
            // numbers jump to their targets.
            if (!firstPlay && !refresh || (!firstPlay && !changed))
            {
                ProjectFinalNumbers();
                UpdateFrameTimer();
                return;
            }
            // A first play starts from zeros unless an animation is already running, in which case
            // it continues from the values shown. The first play lasts 0.6 s and later updates 0.4
            // s.
            _motionFrom = firstPlay && !_homeAnimating ? new double[7] : (double[])_motionSession.Values.Clone();
            StopNumberClock();
            _motionTarget = target; _numberDuration = firstPlay ? .60 : .40;
            ReserveNumberWidths(_motionFrom, target);
            _homeAnimating = true; RenderFrame(0);
            // RenderFrame(0) shows the start values immediately. HomeRendering does not advance
            // the numbers until StartNumberClock clears _numberClockPending on the next rendered
            // frame.
            _numberClockPending = true; CompositionTarget.Rendering += StartNumberClock; InvalidateVisual();
            UpdateFrameTimer();
        }, DispatcherPriority.Loaded);
    }

    private void ProjectFinalNumbers()
    {
        if (_motionHome is null || _motionSession is null) return;
        if (!_motionHome.HasUsageData) { ShowPlaceholders(); return; }
        _motionTarget = HomeMotionValues.Read(_motionHome);
        // A copy is stored so that later interpolation starts from the values actually shown,
        // without sharing the target array.
        _motionSession.Values = (double[])_motionTarget.Clone();
        ReserveNumberWidths(_motionTarget, _motionTarget);
        RenderNumbers(_motionTarget);
    }

    private void StartNumberClock(object? sender, EventArgs e)
    {
        // One-shot handler: StopNumberClock unsubscribes it and clears the pending flag before the
        // start timestamp is taken.
        StopNumberClock();
        _motionStarted = Stopwatch.GetTimestamp();
    }

    private void StartSweepClock(object? sender, EventArgs e)
    {
        CompositionTarget.Rendering -= StartSweepClock;
        _sweepClockPending = false;
        _sweepStarted = Stopwatch.GetTimestamp();
    }

    private void StopNumberClock()
    {
        CompositionTarget.Rendering -= StartNumberClock;
        _numberClockPending = false;
    }

    private void UpdateFrameTimer()
    {
        if (_homeAnimating || _calendarAnimating) _homeFrameTimer!.Start();
        else _homeFrameTimer?.Stop();
    }
    private void HomeRendering(object? sender, EventArgs e)
    {
        // A tick that arrives while the view is hidden or unloaded stops everything instead of
        // drawing.
        if (!IsVisible || !IsLoaded) { FinishMotion(); return; }
        if (_homeAnimating && !_numberClockPending)
        {
            double elapsed = Stopwatch.GetElapsedTime(_motionStarted).TotalSeconds;
            RenderFrame(elapsed);
            // Progress is clamped to 1 in RenderFrame, so the last frame shows exact targets
            // before the session is marked Played.
            if (elapsed >= _numberDuration) { _homeAnimating = false; _motionSession!.Played = true; }
        }
        if (_calendarAnimating && !_sweepClockPending)
        {
            // t is negative during the sweep delay. RenderSweep clamps each cell to 0 then, so
            // colors stay unchanged. The sweep ends 0.7 s after the delay.
            double t = Stopwatch.GetElapsedTime(_sweepStarted).TotalSeconds - _sweepDelay;
            RenderSweep(t);
            if (t >= .7) FinishSweep();
        }
        UpdateFrameTimer();
    }

    private void RenderFrame(double elapsed)
    {
        if (_motionSession is null) return;
        double progress = Math.Clamp(elapsed / _numberDuration, 0, 1);
        // Quadratic ease-out. Counting from 0 to 120 over 0.6 s, at 0.3 s progress is 0.5, eased
        // is 0.75, and the value shown is 90.
        double eased = 1 - (1 - progress) * (1 - progress);
        var values = new double[7];
        for (int i = 0; i < values.Length; i++)
            values[i] = _motionFrom[i] + (_motionTarget[i] - _motionFrom[i]) * eased;
        _motionSession.Values = values;
        RenderNumbers(values);
    }

    private void RenderSweep(double elapsed)
    {
        foreach (var (_, _, brush, original, delay) in _sweepCells)
        {
            // Each cell flashes for 0.18 s, starting at delay × 0.52 s. The rightmost cell (delay
            // 1) runs from 0.52 to 0.70 s, matching the 0.7 s end. The sine half-wave peaks at
            // local 0.5 with 0.85 of the way to white.
            double local = Math.Clamp((elapsed - delay * .52) / .18, 0, 1);
            double flash = Math.Sin(local * Math.PI) * .85;
            brush.Color = Mix(original, Colors.White, flash);
        }
    }

    private void StopFrames()
    {
        // Stops only the number animation and the timer. The calendar sweep is stopped separately
        // by FinishSweep.
        _homeFrameTimer?.Stop(); StopNumberClock();
        _homeAnimating = false;
    }

    private void FinishMotion(bool cancelPending = true)
    {
        if (cancelPending)
        {
            _motionPending?.Abort();
            _motionPending = null;
            _refreshPending = false;
        }
        // Numbers snap only if they were animating. Otherwise the current text, such as
        // placeholders, stays as it is.
        bool wasAnimating = _homeAnimating;
        StopFrames(); FinishSweep();
        if (wasAnimating && _motionSession is not null)
        {
            _motionSession.Values = (double[])_motionTarget.Clone();
            RenderNumbers(_motionTarget);
        }
    }

    /// <summary>
    /// A new array on each access, always in this order. The indexes match the strings from
    /// HomeMotionValues.Format and the special cases 1, 2 and 4 in ReserveNumberWidths.
    /// </summary>
    private TextBlock[] NumberBlocks => new[]
    { DictationLeadingValue, DictationTrailingValue, WordsValue, SavedLeadingValue,
      SavedTrailingValue, SpeedValue, ActiveValue, CurrentValue, LongestValue };

    private void ShowPlaceholders()
    {
        // Returns quietly while the named elements are not yet assigned.
        if (DictationLeadingValue is null)
            return;
        foreach (var block in NumberBlocks)
        {
            // NaN releases the width ReserveNumberWidths reserved, so the placeholders size to
            // their own text.
            block.Width = double.NaN; block.Text = "--";
        }
        DictationTrailingValue.Text = SavedTrailingValue.Text = "";
        DictationLeadingUnit.Text = SavedLeadingUnit.Text = MivatroStrings.App.Desktop.Home.MinuteUnit;
        DictationTrailingUnit.Text = SavedTrailingUnit.Text = "";
    }

    private void RenderNumbers(double[] values)
    {
        if (DictationLeadingValue is null)
            return;
        string[] text = HomeMotionValues.Format(values, _motionTarget, UiCultureState.CurrentCulture);
        var blocks = NumberBlocks;
        for (int i = 0; i < blocks.Length; i++) blocks[i].Text = text[i];
        // Units follow the target, not the animated value, so the unit does not switch mid
        // count-up. A target of 75 gives the hour unit then the minute unit; 45 gives the minute
        // unit and an empty trailing unit.
        DictationLeadingUnit.Text = _motionTarget[0] >= 60 ? MivatroStrings.App.Desktop.Home.HourUnit : MivatroStrings.App.Desktop.Home.MinuteUnit; DictationTrailingUnit.Text = _motionTarget[0] >= 60 ? MivatroStrings.App.Desktop.Home.MinuteUnit : "";
        SavedLeadingUnit.Text = _motionTarget[2] >= 60 ? MivatroStrings.App.Desktop.Home.HourUnit : MivatroStrings.App.Desktop.Home.MinuteUnit; SavedTrailingUnit.Text = _motionTarget[2] >= 60 ? MivatroStrings.App.Desktop.Home.MinuteUnit : "";
    }

    private void ReserveNumberWidths(double[] from, double[] to)
    {
        string[] fromText = HomeMotionValues.Format(from, to, UiCultureState.CurrentCulture);
        string[] toText = HomeMotionValues.Format(to, to, UiCultureState.CurrentCulture);
        var blocks = NumberBlocks;
        for (int i = 0; i < blocks.Length; i++)
        {
            var block = blocks[i];
            // The widest digit in this block's font. Replacing every digit with it gives the
            // largest width any value of the same shape can need.
            char widestDigit = "0123456789".MaxBy(digit => Width(digit.ToString()));
            double required = Math.Max(Width(Normalize(fromText[i])), Width(Normalize(toText[i])));
            // For block 2, once value 1 reaches 1000, the text is also measured as: last character
            // dropped, integer part before the culture's decimal separator, then separator, widest
            // digit and "K".
            if (i == 2 && to[1] >= 1000)
            {
                var separator = UiCultureState.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                required = Math.Max(required, Math.Max(Width(StandardizeDecimal(fromText[i], separator)), Width(StandardizeDecimal(toText[i], separator))));
            }
            // When the related value is 60 or more, the trailing blocks 1 and 4 reserve room for
            // two widest digits.
            if ((i == 1 && to[0] >= 60) || (i == 4 && to[2] >= 60))
                required = Math.Max(required, Width(new string(widestDigit, 2)));
            // The width only grows, never below what is already reserved, so blocks do not jitter
            // between updates. ShowPlaceholders resets it to NaN.
            block.Width = Math.Max(double.IsNaN(block.Width) ? 0 : block.Width, required);
            double Width(string value) => new FormattedText(value, UiCultureState.CurrentCulture, block.FlowDirection,
                new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
                block.FontSize, block.Foreground, VisualTreeHelper.GetDpi(block).PixelsPerDip).WidthIncludingTrailingWhitespace;
            string Normalize(string value) => new(value.Select(c => char.IsDigit(c) ? widestDigit : c).ToArray());
            string StandardizeDecimal(string value, string separator)
            {
                return Normalize(value[..^1].Split(separator)[0]) + separator + widestDigit + "K";
            }
        }
    }

    private void PrepareSweep()
    {
        // If the sweep clock has not started yet, its pending state, and with it the full delay,
        // is kept across the re-capture.
        bool preserveDelay = _sweepClockPending;
        // FinishSweep restores the earlier brushes before they are read again, and UpdateLayout
        // makes sure cell positions are current.
        FinishSweep(); CalendarGrid.UpdateLayout();
        double left = CalendarScrollViewer.HorizontalOffset, viewport = CalendarScrollViewer.ViewportWidth;
        if (viewport <= 0) return;
        foreach (var border in Descendants(CalendarGrid).OfType<Border>())
        {
            // Only cells overlapping the visible range from left to left + viewport are animated.
            if (border.DataContext is not HomeCalendarCell cell || cell.CanvasLeft + cell.Diameter < left || cell.CanvasLeft > left + viewport) continue;
            // In-range cells flash their fill; all other cells flash their border.
            DependencyProperty property = cell.IsInRange ? Border.BackgroundProperty : Border.BorderBrushProperty;
            if (border.GetValue(property) is not SolidColorBrush brush) continue;
            // Each cell gets its own new brush, starting at the color it had, so changing one
            // cell's color affects no other element.
            var original = brush.Color; var animated = new SolidColorBrush(original); border.SetCurrentValue(property, animated);
            // Delay is the cell's horizontal position across the viewport, from 0 to 1. With
            // viewport 700, diameter 20 and a cell 340 past the left edge, delay is 340 / 680 =
            // 0.5.
            _sweepCells.Add((border, property, animated, original, Math.Clamp((cell.CanvasLeft - left) / Math.Max(1, viewport - cell.Diameter), 0, 1)));
        }
        _calendarAnimating = _sweepCells.Count > 0;
        if (_calendarAnimating && preserveDelay) { _sweepClockPending = true; CompositionTarget.Rendering += StartSweepClock; }
        // Draws the first sweep frame at once. With the clock still pending it uses −delay, which
        // is time zero.
        RenderSweep(preserveDelay ? -_sweepDelay : Stopwatch.GetElapsedTime(_sweepStarted).TotalSeconds - _sweepDelay);
    }

    private void FinishSweep()
    {
        // With no captured cells, this only clears the flags and the Rendering subscription.
        CompositionTarget.Rendering -= StartSweepClock; _sweepClockPending = false;
        foreach (var entry in _sweepCells) entry.Border.ClearValue(entry.Property);
        _sweepCells.Clear(); _calendarAnimating = false;
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each parent before its children.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var item in Descendants(child)) yield return item;
        }
    }

    /// <summary>
    /// Blends each channel linearly and returns an opaque color. Mixing a channel of 0 toward 255
    /// at t = 0.85 gives 216.75, which rounds to 217.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
    private readonly List<(Border Border, DependencyProperty Property, SolidColorBrush Brush, Color Original, double Delay)> _sweepCells = [];
    /// <summary>
    /// Stays true while the calendar should keep showing its right end. It is cleared once the user
    /// scrolls away from that end.
    /// </summary>
    private bool _followLatestCalendar = true;
    /// <summary>
    /// Starts at −1 so that the first real size change always passes the 0.1 change filter.
    /// </summary>
    private double _lastDashboardWidth = -1;

    public HomeView()
    {
        InitializeComponent();
        // The compact image is the one the markup loaded. It is kept so switching back does not
        // create it again.
        _compactMembershipBackground = MembershipBackgroundImage.Source;
        InitializeHomeMotion();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var dpiScale = dpi.DpiScaleY;
        // Rounds down to whole device pixels at the vertical DPI scale.
        double RoundDown(double value) => Math.Floor(value * dpiScale) / dpiScale;
        var today = DateTime.UtcNow.Date;
        if (_lastMeasureConstraint == constraint && _lastMeasureDpi == dpiScale && _lastMeasureDate == today)
            return base.MeasureOverride(constraint);
        _lastMeasureConstraint = constraint;
        _lastMeasureDpi = dpiScale;
        _lastMeasureDate = today;
        // A constraint width of 1200 gives a dashboard of 1120, inside the range, and a calendar
        // width of 1018.
        double dashboardWidth = Math.Clamp(constraint.Width - 80, MinimumDashboardWidth, MaximumDashboardWidth);
        var calendarLayout = new HomeCalendarLayout(today, dashboardWidth - 102);
        HeatmapRow.Height = new(Math.Ceiling(calendarLayout.CardHeight * dpiScale) / dpiScale);
        double calendarSectionHeight = Math.Round(181 * dpiScale) / dpiScale + HeatmapRow.Height.Value;
        double requiredHeight = 264 + 32 + calendarSectionHeight;
        double availableContentHeight = RoundDown(constraint.Height) - Math.Round(HomeRootGrid.Margin.Bottom * dpiScale) / dpiScale;
        // tightness is 0 when everything fits and 1 when space is 70 or more short. At 35 short it
        // is 0.5, which gives a header of 120, a summary row of 109 and gaps of 16.
        double tightness = Math.Clamp((requiredHeight - availableContentHeight) / 70, 0, 1);
        HeaderRow.Height = new(RoundDown(Interpolate(132, 108, tightness)));
        SummaryRow.Height = new(RoundDown(Interpolate(124, 94, tightness)));
        SummaryGapRow.Height = new(RoundDown(Interpolate(20, 12, tightness)));
        CalendarGapRow.Height = SummaryGapRow.Height;
        return base.MeasureOverride(constraint);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _followLatestCalendar = true;
        if (DataContext is MainWindowViewModel root)
        {
            // The view model learns the viewport width before loading.
            root.Home.SetCalendarViewportWidth(CalendarScrollViewer.Width);
            await root.Home.LoadAsync();
        }
        // If the user scrolled away while loading, their scroll position is kept.
        if (_followLatestCalendar)
            CalendarScrollViewer.ScrollToRightEnd();
    }

    private void OnHomeLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        double dashboardWidth = HomeRootGrid.ActualWidth;
        // Changes smaller than 0.1 are ignored.
        if (dashboardWidth <= 0 || Math.Abs(dashboardWidth - _lastDashboardWidth) < .1) return;
        _lastDashboardWidth = dashboardWidth;

        // Example: a width of 1107.5 gives progress (1107.5 − 798) / 619 = 0.5, so account 443,
        // referral 373, button 159.5 and shortcut 257.5.
        double progress = (Math.Clamp(dashboardWidth, MinimumDashboardWidth, MaximumDashboardWidth) - MinimumDashboardWidth) / 619;
        double accountWidth = Interpolate(341, 545, progress);
        double referralWidth = Interpolate(239, 507, progress);
        double buttonWidth = Interpolate(129, 190, progress);
        double shortcutWidth = Interpolate(184, 331, progress);

        AccountColumn.Width = new(accountWidth, GridUnitType.Star);
        ReferralColumn.Width = new(referralWidth, GridUnitType.Star);
        ShortcutColumn.Width = new(shortcutWidth, GridUnitType.Star);
        ReferralInviteButton.Width = buttonWidth;
        UpdateReferralDecorationLayout(referralWidth, buttonWidth);
        UpdateCalendarLayout(dashboardWidth, progress);

        // The account width passes 400 at progress 59/204, about 0.289, which is a dashboard of
        // about 977. Each image is created at most once and then cached.
        bool wideBackground = accountWidth > 400;
        if (wideBackground != _usesWideMembershipBackground)
        {
            MembershipBackgroundImage.Source =
                wideBackground
                    ? _wideMembershipBackground ??= CreateMembershipBackgroundImage(wide: true)
                    : _compactMembershipBackground ??= CreateMembershipBackgroundImage(wide: false);
            _usesWideMembershipBackground = wideBackground;
        }
    }

    private static double Interpolate(double start, double end, double progress)
    {
        return start + (end - start) * progress;
    }

    private void UpdateReferralDecorationLayout(double referralWidth, double buttonWidth)
    {
        // Centres the button inside the referral width minus 42, and never lets it go past the
        // left edge.
        double buttonLeft = Math.Max((Math.Max(referralWidth - 42, 0) - buttonWidth) / 2, 0);
        double buttonTop = 106;

        Canvas.SetLeft(ReferralTopDecoration, Math.Max(buttonLeft - 7, 0));
        Canvas.SetTop(ReferralTopDecoration, Math.Max(buttonTop - 13, 0));
        Canvas.SetLeft(ReferralBottomDecoration, buttonLeft + Math.Max((buttonWidth - 127.815) / 2, 0));
        Canvas.SetTop(ReferralBottomDecoration, Math.Max(buttonTop - 9.113, 0));
    }

    private void UpdateCalendarLayout(double dashboardWidth, double progress)
    {
        // Any resize switches the calendar back to following its newest dates.
        _followLatestCalendar = true;
        CalendarCanvas.Width = dashboardWidth;

        double statisticGap = Interpolate(46, 108, progress);
        double statisticWidth = Interpolate(325, 449, progress);
        CalendarStatisticsCanvas.Width = statisticWidth;
        Canvas.SetLeft(CalendarStatisticsCanvas, dashboardWidth - 32 - statisticWidth);
        Canvas.SetLeft(CalendarCurrentStatistic, 66 + statisticGap);
        Canvas.SetLeft(CalendarLongestStatistic, 66 + statisticGap + 82 + statisticGap);
        CalendarDivider.Width = dashboardWidth - 64;
        CalendarScrollViewer.Width = dashboardWidth - 102;
        var calendarLayout = new HomeCalendarLayout(DateTime.UtcNow.Date, CalendarScrollViewer.Width);
        // Fixed heights are rebuilt only when row spacing or cell diameter changes. A width change
        // alone keeps them.
        bool calendarGeometryChanged = _calendarGeometry is null ||
            _calendarGeometry.RowSpacing != calendarLayout.RowSpacing ||
            _calendarGeometry.Diameter != calendarLayout.Diameter;
        _calendarGeometry = calendarLayout;
        if (calendarGeometryChanged)
        {
            CalendarCanvas.Height = calendarLayout.CardHeight;
            CalendarGrid.Height = calendarLayout.GridHeight;
            CalendarScrollViewer.Height = 29 + calendarLayout.GridHeight;
            ((FrameworkElement)CalendarScrollViewer.Content).Height = CalendarScrollViewer.Height;
            CalendarLeftScrollShadow.Height = CalendarRightScrollShadow.Height = calendarLayout.GridHeight;
            PositionCalendarWeekdays();
        }
        if (DataContext is MainWindowViewModel root)
            root.Home.SetCalendarViewportWidth(CalendarScrollViewer.Width);
    }

    private void OnCalendarWeekdaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        PositionCalendarWeekdays();
    }

    private void PositionCalendarWeekdays()
    {
        var layout = _calendarGeometry;
        if (layout is null) return;
        void Position(TextBlock label, int row)
            => Canvas.SetTop(label, 148 + row * layout.RowSpacing +
                (layout.Diameter - label.ActualHeight) / 2);
        Position(CalendarMondayLabel, 1);
        Position(CalendarWednesdayLabel, 3);
        Position(CalendarFridayLabel, 5);
    }

    private void OnCalendarScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateCalendarScrollShadows();
        // A data or size change keeps the right end in view while following. A scroll by the user
        // decides whether to keep following, with a tolerance of 1 pixel.
        if (e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0)
        {
            if (_followLatestCalendar)
                CalendarScrollViewer.ScrollToRightEnd();
        }
        else if (e.HorizontalChange != 0)
            _followLatestCalendar = e.HorizontalOffset >= CalendarScrollViewer.ScrollableWidth - 1;
    }

    private void UpdateCalendarScrollShadows()
    {
        double rightScrollWidth = CalendarScrollViewer.ScrollableWidth - CalendarScrollViewer.HorizontalOffset;
        // The 0.5 margin keeps the shadows hidden when an offset lies a fraction of a pixel from
        // either end.
        CalendarLeftScrollShadow.Visibility = CalendarScrollViewer.HorizontalOffset > .5 ? Visibility.Visible : Visibility.Collapsed;
        CalendarRightScrollShadow.Visibility = rightScrollWidth > .5 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCalendarMouseWheel(object sender, MouseWheelEventArgs e)
    {
        FinishSweep();
        if (CalendarScrollViewer.ScrollableWidth <= 0) return;
        // Wheel delta is applied horizontally: wheel up (positive) scrolls left. When there is
        // nothing to scroll, the event is left unhandled.
        CalendarScrollViewer.ScrollToHorizontalOffset(CalendarScrollViewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnCalendarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events raised from a stylus are ignored. Capturing the mouse lets the drag go on
        // when the pointer leaves the calendar.
        if (e.StylusDevice is not null || CalendarScrollViewer.ScrollableWidth <= 0) return;
        CalendarScrollViewer.Focus();
        _calendarDragStart = e.GetPosition(CalendarScrollViewer);
        _calendarDragOffset = CalendarScrollViewer.HorizontalOffset;
        CalendarScrollViewer.CaptureMouse();
        e.Handled = true;
    }

    private void OnCalendarMouseMove(object sender, MouseEventArgs e)
    {
        if (_calendarDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        // Moving the pointer right lowers the offset, so the content follows the pointer.
        CalendarScrollViewer.ScrollToHorizontalOffset(_calendarDragOffset + start.X - e.GetPosition(CalendarScrollViewer).X);
        e.Handled = true;
    }

    private void OnCalendarMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_calendarDragStart is null) return;
        _calendarDragStart = null;
        CalendarScrollViewer.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture in any way ends the drag.
    /// </summary>
    private void OnCalendarLostMouseCapture(object sender, MouseEventArgs e) => _calendarDragStart = null;
    private static ImageSource CreateMembershipBackgroundImage(bool wide)
    {
        var png = new BitmapImage();
        png.BeginInit();
        png.UriSource = new(
            $"pack://application:,,,/Mivatro;component/Assets/Images/home-membership-background{(wide ? "-wide" : string.Empty)}.png",
            UriKind.Absolute);
        // OnLoad reads the whole file during EndInit. Freeze makes the bitmap read-only, so it can
        // be cached and reused.
        png.CacheOption = BitmapCacheOption.OnLoad;
        png.EndInit();
        png.Freeze();
        return png;
    }
}
