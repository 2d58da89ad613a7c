using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed partial class VoiceIslandWindow
{
    /// <summary>
    /// A borderless, transparent, non-activating top-most window that hosts VoiceIslandPanel and
    /// takes its named parts; the surface moves by the anchor and presentation offsets.
    /// </summary>
    public VoiceIslandWindow(
        IWindowsIslandDisplayService displayService,
        IIslandPositionPreferenceSource positionPreference,
        VoiceIslandViewModel viewModel)
    {
        _displayService = displayService ?? throw new ArgumentNullException(nameof(displayService));
        _positionPreference = positionPreference ?? throw new ArgumentNullException(nameof(positionPreference));
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // WPF accepts AllowsTransparency only with WindowStyle.None, and both must be set before
        // the window is first shown.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the window does not activate it, so keyboard focus stays where it was.
        ShowActivated = false;
        Topmost = true;
        // A culture applied before the window was built sets its language before any binding reads it.
        if (UiCultureState.Selected is { } selected) Language = XmlLanguage.GetLanguage(selected.UICulture.IetfLanguageTag);
        DataContext = viewModel;

        // The panel's named parts are copied out before the panel becomes Content, so the fields
        // are set before any handler below can run.
        var panel = new VoiceIslandPanel();
        IslandRoot = panel.IslandRoot;
        SurfaceCanvas = panel.SurfaceCanvas;
        IslandSurface = panel.IslandSurface;
        SurfaceContentHost = panel.SurfaceContentHost;
        ContentTransitionLayers = panel.ContentTransitionLayers;
        SurfaceContent = panel.SurfaceContent;
        CompactContent = panel.CompactContent;
        ExpandedContent = panel.ExpandedContent;
        ListeningMascot = panel.ListeningMascot;
        ListeningRecordingActions = panel.ListeningRecordingActions;
        ListeningWaveform = panel.ListeningWaveform;
        RecordingTranscriptMascot = panel.RecordingTranscriptMascot;
        RecordingTranscript = panel.RecordingTranscript;
        RecordingTranscriptActions = panel.RecordingTranscriptActions;
        ShortcutReminderMascot = panel.ShortcutReminderMascot;
        ShortcutReminderText = panel.ShortcutReminderText;
        ShortcutReminderActions = panel.ShortcutReminderActions;
        RecoveryTextBox = panel.RecoveryTextBox;
        ContentTransitionSnapshot = panel.ContentTransitionSnapshot;
        Content = panel;

        _surfaceAnchorTransform = new TranslateTransform();
        _presentationTransform = new TranslateTransform();
        // Both transforms are translations, so their offsets add: an anchor of (100, 0) and a
        // presentation offset of (0, -8) put the canvas at (100, -8).
        SurfaceCanvas.RenderTransform = new TransformGroup { Children = { _surfaceAnchorTransform, _presentationTransform } };
        _windowRegion = new WpfIslandWindowRegionMask(this, IslandRoot, [IslandSurface]);
        // Background priority puts ticks behind input and rendering; 250 ms is about four checks a
        // second. The timer is only created here, not started.
        _monitorTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _monitorTimer.Tick += OnMonitorTimer;
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
        SurfaceCanvas.SizeChanged += OnSurfaceCanvasSizeChanged;
    }
}
