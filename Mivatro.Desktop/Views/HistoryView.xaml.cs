/*
 * Code-behind for a history screen that forwards loading, clicks, key presses and retention
 * choices to a HistoryViewModel and keeps only layout, focus, popup placement and scroll-driven
 * paging in the view. OnLoaded subscribes to the view model's property events and OnUnloaded
 * detaches them, so every later handler works against the _viewModel field, which is null between
 * those two events. Property changes on the view model drive focus moves, menu placement and
 * paging checks, and most focus and paging work is queued on the Dispatcher so it runs after
 * layout settles. Opening a dialog or menu records the element that triggered it in
 * _overlayTrigger, and focus returns there on close. A separate HomeActionButton gives a templated
 * button colour, lift and shrink feedback driven by hover, press and enabled state.
 */
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Mivatro.Desktop.Views;
/// <summary>History screen. Owns only view mechanics; state and actions stay in the ViewModel.</summary>
internal partial class HistoryView
{
/// <summary>
/// Width below which the retention card moves under the summary instead of beside it; a
/// 650-pixel-wide view is compact, a 700-pixel-wide one is not.
/// </summary>
private const double CompactLayoutBreakpoint = 700;
/// <summary>
/// Distance in pixels from the bottom of the list within which the next page is requested.
/// </summary>
private const double AutoLoadMoreThreshold = 36;
private const double EntryMoreMenuWidth = 180;
private const double EntryMoreMenuMargin = 8;
/// <summary>
/// Element that opened the current dialog or menu; RestoreOverlayFocus sends focus back to it.
/// </summary>
private IInputElement? _overlayTrigger;
/// <summary>
/// Button that anchors the entry menu; RepositionEntryMoreMenu measures from it.
/// </summary>
private FrameworkElement? _activeMoreButton;
private HistoryViewModel? _viewModel;
/// <summary>
/// Set while the combo is resynced from its binding, so the SelectionChanged it raises is ignored.
/// </summary>
private bool _restoringRetentionSelection;
public HistoryView()
{
InitializeComponent();
}

private async void OnLoaded(object sender, RoutedEventArgs e)
{
    if (DataContext is not HistoryViewModel viewModel)
    {
        return;
    }
    _viewModel = viewModel;
    _viewModel.PropertyChanging += OnViewModelPropertyChanging;
    _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    await _viewModel.InitializeAsync();
    // The await lets the view unload or get a new view model; OnUnloaded nulls _viewModel, so the
    // reference check stops work on a stale view.
    if (!IsLoaded || !ReferenceEquals(_viewModel, viewModel))
    {
        return;
    }
    if (_viewModel.IsSearchOpen)
    {
        FocusSearchInput();
    }
    QueueAutoLoadMoreIfNeeded();
}

private void OnUnloaded(object sender, RoutedEventArgs e)
{
    if (_viewModel is null)
    {
        return;
    }
    _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    _viewModel.PropertyChanging -= OnViewModelPropertyChanging;
    _viewModel.DismissHistoryToast();
    _viewModel = null;
}

private void OnSizeChanged(object sender, SizeChangedEventArgs e)
{
    // Compact mode collapses the side column to zero width and gives the retention card its own
    // row (row 2, column 0) instead of column 2 of row 0.
    var compact = e.NewSize.Width < CompactLayoutBreakpoint;
    HistoryContent.Margin = compact ? new Thickness(222, 52, 20, 0) : new Thickness(242, 52, 40, 0);
    HistorySearchRegion.Margin = compact ? new Thickness(0, -2, 0, 0) : new Thickness(0, -2, 0, 0);
    HistorySummaryGapColumn.Width = compact ? new GridLength(0) : new GridLength(16);
    HistoryRetentionColumn.Width = compact ? new GridLength(0) : new GridLength(257);
    HistorySummaryGapRow.Height = compact ? new GridLength(12) : new GridLength(0);
    HistoryRetentionRow.Height = compact ? new GridLength(136) : new GridLength(0);
    HistoryCountSpacer.Height = compact ? new GridLength(24) : new GridLength(37);
    Grid.SetColumn(RetentionCard, compact ? 0 : 2);
    Grid.SetRow(RetentionCard, compact ? 2 : 0);
}

private void OnEntryMoreClick(object sender, RoutedEventArgs e)
{
    // Stored before toggling so focus can return here and the menu can be anchored to this button.
    _overlayTrigger = sender as IInputElement;
    _activeMoreButton = sender as FrameworkElement;
    if (_viewModel is not null && sender is FrameworkElement { DataContext: HistoryItemViewModel item } && _viewModel.ToggleMoreCommand.CanExecute(item))
    {
        _viewModel.ToggleMoreCommand.Execute(item);
    }
    RepositionEntryMoreMenu();
    // Marking the click handled keeps it from bubbling to parent handlers.
    e.Handled = true;
}

private void OnRetentionDropDownOpened(object? sender, EventArgs e)
{
    _overlayTrigger = RetentionCombo;
    if (DataContext is HistoryViewModel viewModel)
    {
        viewModel.DismissEntryMenus();
    }
}

private void OnRetentionSelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // Only user changes to a different policy count; programmatic resyncs and reselecting the
    // current policy return early.
    if (!IsLoaded || _restoringRetentionSelection ||
        DataContext is not HistoryViewModel viewModel ||
        RetentionCombo.SelectedItem is not HistoryRetentionOption selectedOption ||
        selectedOption.Policy == viewModel.RetentionPolicy)
    {
        return;
    }
    // Taken before the resync so only changes made while the drop-down is open or the combo has
    // keyboard focus are committed.
    var shouldCommitPopupChange = RetentionCombo.IsDropDownOpen || RetentionCombo.IsKeyboardFocusWithin;
    _restoringRetentionSelection = true;
    try
    {
        // Puts the combo back to the bound policy; the policy only changes when the view model
        // updates it through SelectRetentionCommand.
        RetentionCombo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
    }
    finally
    {
        _restoringRetentionSelection = false;
    }
    if (shouldCommitPopupChange)
    {
        _overlayTrigger = RetentionCombo;
        if (viewModel.SelectRetentionCommand.CanExecute(selectedOption))
        {
            viewModel.SelectRetentionCommand.Execute(selectedOption);
        }
    }
}

private void OnSearchSubmitClick(object sender, RoutedEventArgs e)
{
    if (DataContext is not HistoryViewModel viewModel)
    {
        return;
    }
    // Three states: a closed search opens, an open empty search closes and returns focus to the
    // toggle, and an open search with text is cleared but stays open.
    if (!viewModel.IsSearchOpen)
    {
        if (viewModel.ToggleSearchCommand.CanExecute(null))
        {
            viewModel.ToggleSearchCommand.Execute(null);
        }
    }
    else if (SearchInput.Text.Length == 0)
    {
        viewModel.ToggleSearchCommand.Execute(null);
        // Queued at Input priority so focus moves after the search box has closed.
        _ = Dispatcher.InvokeAsync(() => Keyboard.Focus(SearchToggleButton), DispatcherPriority.Input);
    }
    else
    {
        SearchInput.Clear();
        SearchInput.Focus();
        Keyboard.Focus(SearchInput);
    }
    e.Handled = true;
}

private void OnDialogCloseClick(object sender, RoutedEventArgs e)
{
    RestoreOverlayFocus();
}

private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
{
    if (DataContext is not HistoryViewModel viewModel)
    {
        return;
    }
    var source = e.OriginalSource as DependencyObject;
    if (ShouldDismissEntryMenu(source))
    {
        viewModel.DismissEntryMenus();
    }
    // Clicks outside an empty open search close it; the close is queued and the state rechecked,
    // since the click may focus or fill the box first.
    if (viewModel.IsSearchOpen && string.IsNullOrWhiteSpace(SearchInput.Text) && !IsWithin(source, HistorySearchRegion))
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (viewModel.IsSearchOpen && string.IsNullOrWhiteSpace(SearchInput.Text))
            {
                viewModel.ToggleSearchCommand.Execute(null);
            }
        }, DispatcherPriority.ContextIdle);
    }
}

/// <summary>
/// Walks from the clicked element up to the root; any ancestor whose AutomationId ends in ".More"
/// or contains ".Menu" keeps the menu open, otherwise it is dismissed.
/// </summary>
internal static bool ShouldDismissEntryMenu(DependencyObject? originalSource)
{
    for (var source = originalSource; source is not null; source = GetParent(source))
    {
        var automationId = AutomationProperties.GetAutomationId(source);
        if (automationId.EndsWith(".More", StringComparison.Ordinal) ||
            automationId.Contains(".Menu", StringComparison.Ordinal))
        {
            return false;
        }
    }
    return true;
}

/// <summary>
/// Prefers the visual parent and falls back to the logical parent, which also lets the walk climb
/// through non-Visual elements such as text content.
/// </summary>
private static DependencyObject? GetParent(DependencyObject source)
{
    return source is Visual visual
        ? VisualTreeHelper.GetParent(visual) ?? LogicalTreeHelper.GetParent(source)
        : LogicalTreeHelper.GetParent(source);
}

private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
{
    for (var candidate = source; candidate is not null; candidate = GetParent(candidate))
    {
        if (ReferenceEquals(candidate, ancestor))
        {
            return true;
        }
    }
    return false;
}

private void OnPreviewKeyDown(object sender, KeyEventArgs e)
{
    if (e.Key != Key.Escape || DataContext is not HistoryViewModel viewModel)
    {
        return;
    }
    // With a dialog open, Escape cancels it and returns focus to its trigger; otherwise it
    // dismisses transient UI.
    if (viewModel.IsDeleteDialogOpen || viewModel.IsRetentionDialogOpen || viewModel.IsRetryConfirmDialogOpen)
    {
        viewModel.CancelOverlayCommand.Execute(null);
        RestoreOverlayFocus();
    }
    else
    {
        // Read before DismissTransientUi, which can change it.
        var searchWasOpen = viewModel.IsSearchOpen;
        viewModel.DismissTransientUi();
        if (searchWasOpen)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                SearchToggleButton.UpdateLayout();
                // Setting both logical and keyboard focus on the toggle keeps focus on screen
                // after the search input goes away.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(SearchToggleButton), SearchToggleButton);
                Keyboard.Focus(SearchToggleButton);
            }, DispatcherPriority.ContextIdle);
        }
    }
    e.Handled = true;
}

private void OnViewModelPropertyChanging(object? sender, PropertyChangingEventArgs e)
{
    if (e.PropertyName == nameof(HistoryViewModel.OpenMoreMenuEntry))
    {
        // Raised before OpenMoreMenuEntry changes, so the overlay acts while the old entry is
        // still bound.
        EntryMoreMenuOverlay.CaptureClose();
    }
}

private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
{
    if (_viewModel is null)
    {
        return;
    }
    // Any dialog flag changing while at least one dialog is open moves focus to the dialog's close
    // button once layout has settled.
    if (e.PropertyName is nameof(HistoryViewModel.IsDeleteDialogOpen) or nameof(HistoryViewModel.IsRetentionDialogOpen) or nameof(HistoryViewModel.IsRetryConfirmDialogOpen) &&
        (_viewModel.IsDeleteDialogOpen || _viewModel.IsRetentionDialogOpen || _viewModel.IsRetryConfirmDialogOpen))
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            DialogCloseButton.UpdateLayout();
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(DialogCloseButton), DialogCloseButton);
            DialogCloseButton.Focus();
            Keyboard.Focus(DialogCloseButton);
        }, DispatcherPriority.ContextIdle);
    }
    else if (e.PropertyName == nameof(HistoryViewModel.IsSearchOpen) && _viewModel.IsSearchOpen)
    {
        FocusSearchInput();
    }
    else if (e.PropertyName is nameof(HistoryViewModel.IsDeleteDialogOpen) or nameof(HistoryViewModel.IsRetentionDialogOpen) or nameof(HistoryViewModel.IsRetryConfirmDialogOpen) &&
        !_viewModel.IsDeleteDialogOpen &&
        !_viewModel.IsRetentionDialogOpen &&
        !_viewModel.IsRetryConfirmDialogOpen)
    {
        RestoreOverlayFocus();
    }
    else if (e.PropertyName is nameof(HistoryViewModel.OpenMoreMenuEntry) or nameof(HistoryViewModel.IsEntryMoreMenuOpen))
    {
        if (_viewModel.IsEntryMoreMenuOpen && EntryMoreMenuOverlay.IsVisible)
        {
            EntryMoreMenuOverlay.ClearPicture();
        }
        RepositionEntryMoreMenu();
    }
    // A separate if, not an else branch, so paging is rechecked even when an earlier branch ran.
    if (e.PropertyName is nameof(HistoryViewModel.HasMore) or nameof(HistoryViewModel.IsLoadingMore) or nameof(HistoryViewModel.IsHistoryVisible) or nameof(HistoryViewModel.IsInitialLoading))
    {
        QueueAutoLoadMoreIfNeeded();
    }
}
private void RestoreOverlayFocus()
{
    // Falls back to the retention combo when no trigger was recorded.
    var target = _overlayTrigger ?? RetentionCombo;
    _ = Dispatcher.InvokeAsync(() => Keyboard.Focus(target), DispatcherPriority.Input);
}

private void FocusSearchInput()
{
    // ApplicationIdle runs after pending layout and rendering, so the input exists; state is
    // rechecked because the search may have closed or the view unloaded in the meantime.
    _ = Dispatcher.InvokeAsync(() =>
    {
        if (!IsLoaded || _viewModel?.IsSearchOpen != true)
        {
            return;
        }
        SearchInput.UpdateLayout();
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(SearchInput), SearchInput);
        Keyboard.Focus(SearchInput);
    }, DispatcherPriority.ApplicationIdle);
}

private void OnHistoryListScrollChanged(object sender, ScrollChangedEventArgs e)
{
    // Vertical scroll moves the anchor button, so an open menu is dismissed; changes of 0.01
    // pixels or less leave it open.
    if (Math.Abs(e.VerticalChange) > 0.01)
    {
        _viewModel?.DismissEntryMenus();
    }
    QueueAutoLoadMoreIfNeeded();
}

private void RepositionEntryMoreMenu()
{
    if (_viewModel?.IsEntryMoreMenuOpen != true || _activeMoreButton is null)
    {
        return;
    }
    // Refreshing bindings and layout first lets ActualHeight reflect the current entry; 140 is
    // used while the menu is still unmeasured.
    EntryMoreMenuOverlay.GetBindingExpression(FrameworkElement.DataContextProperty)?.UpdateTarget();
    EntryMoreMenuOverlay.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
    EntryMoreMenuOverlay.UpdateLayout();
    // Despite its name this is the button's bottom-right corner; the menu's right edge lines up
    // with it and sits 8 pixels below.
    var buttonTopRight = _activeMoreButton.TranslatePoint(new Point(_activeMoreButton.ActualWidth, _activeMoreButton.ActualHeight), HistoryRouteSurface);
    var buttonTopLeft = _activeMoreButton.TranslatePoint(new Point(0, 0), HistoryRouteSurface);
    var menuHeight = EntryMoreMenuOverlay.ActualHeight > 0 ? EntryMoreMenuOverlay.ActualHeight : 140;
    var left = buttonTopRight.X - EntryMoreMenuWidth;
    var top = buttonTopRight.Y + EntryMoreMenuMargin;
    // Flips above the button when it would run off the bottom, e.g. button spanning 270–300 on a
    // 400-high surface with a 140-high menu: 308+140 exceeds 400, so top becomes 270−140−8 = 122.
    if (top + menuHeight > HistoryRouteSurface.ActualHeight)
    {
        top = buttonTopLeft.Y - menuHeight - EntryMoreMenuMargin;
    }
    // Keeps an 8-pixel margin on every side; Math.Max keeps the upper bound at least 8 when the
    // surface is smaller than the menu.
    left = Math.Clamp(left, EntryMoreMenuMargin, Math.Max(EntryMoreMenuMargin, HistoryRouteSurface.ActualWidth - EntryMoreMenuWidth - EntryMoreMenuMargin));
    top = Math.Clamp(top, EntryMoreMenuMargin, Math.Max(EntryMoreMenuMargin, HistoryRouteSurface.ActualHeight - menuHeight - EntryMoreMenuMargin));
    Canvas.SetLeft(EntryMoreMenuOverlay, left);
    Canvas.SetTop(EntryMoreMenuOverlay, top);
}
private void QueueAutoLoadMoreIfNeeded()
{
    // Background priority lets scrolling and layout finish; each call queues its own check, and
    // TryAutoLoadMore rechecks state when it runs.
    _ = Dispatcher.InvokeAsync(TryAutoLoadMore, DispatcherPriority.Background);
}

private void TryAutoLoadMore()
{
    // Loads when within 36 pixels of the end, e.g. ScrollableHeight 1000 and offset 970 leave 30;
    // a list that fits the viewport gives 0 and also loads, so short pages keep filling the view.
    if (_viewModel is null ||
        !_viewModel.HasMore ||
        _viewModel.IsLoadingMore ||
        _viewModel.IsInitialLoading ||
        !HistoryListScrollViewer.IsVisible ||
        HistoryListScrollViewer.ScrollableHeight - HistoryListScrollViewer.VerticalOffset > AutoLoadMoreThreshold)
    {
        return;
    }
    if (_viewModel.LoadMoreCommand.CanExecute(null))
    {
        _viewModel.LoadMoreCommand.Execute(null);
    }
}
}

// Button with a tinted surface that lifts on hover and shrinks on press; actions and state stay with the owning view.
internal sealed class HomeActionButton : Button
{
    /// <summary>
    /// Changing ReduceMotion reapplies feedback through Changed.
    /// </summary>
    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.Register(nameof(ReduceMotion), typeof(bool), typeof(HomeActionButton), new PropertyMetadata(false, Changed));
    public bool ReduceMotion { get => (bool)GetValue(ReduceMotionProperty); set => SetValue(ReduceMotionProperty, value); }
    private SolidColorBrush? _brush;
    private Color _rest;
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly TranslateTransform _offset = new();

    public HomeActionButton()
    {
        Loaded += (_, _) => UpdateFeedback();
        Unloaded += (_, _) => UpdateFeedback(snap: true);
        // Hiding or unloading snaps straight to the resting look instead of animating.
        IsVisibleChanged += (_, _) => UpdateFeedback(snap: !IsVisible);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Without a Border named "Surface" _brush stays null and UpdateFeedback does nothing.
        if (GetTemplateChild("Surface") is not Border surface)
        {
            return;
        }
        surface.IsHitTestVisible = false;
        // The resting colour is read once from a solid Background, defaulting to white; a private
        // brush is animated instead of the Background brush.
        _rest = (Background as SolidColorBrush)?.Color ?? Colors.White;
        _brush = new SolidColorBrush(_rest);
        surface.Background = _brush;
        var transform = new TransformGroup();
        transform.Children.Add(_scale);
        transform.Children.Add(_offset);
        // Scale then offset, both around the centre, so pressing shrinks in place.
        surface.RenderTransformOrigin = new Point(0.5, 0.5);
        surface.RenderTransform = transform;
        UpdateFeedback(snap: true);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty)
        {
            UpdateFeedback();
        }
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((HomeActionButton)d).UpdateFeedback();

    private void UpdateFeedback(bool snap = false)
    {
        if (_brush is null)
        {
            return;
        }
        // Inactive buttons (unloaded, hidden or disabled) show the resting look and skip
        // animation.
        var active = IsLoaded && IsVisible && IsEnabled;
        var hover = active && (bool)GetValue(IsMouseOverProperty);
        var down = active && IsPressed;
        var immediate = snap || ReduceMotion || !active;
        var duration = down ? 80 : 140;
        // Pressed shifts each channel by 18 and hover by 10; Shift reads adjustment when called,
        // so the sign flip below still applies.
        var adjustment = down ? 18 : hover ? 10 : 0;
        byte Shift(byte value) => (byte)Math.Clamp(value + adjustment, 0, 255);
        // Light colours darken and dark ones lighten: rest (240,240,240) sums to 720, so hover
        // gives 230; (40,40,40) gives 50.
        if (_rest.R + _rest.G + _rest.B > 384)
        {
            adjustment = -adjustment;
        }
        var target = Color.FromArgb(_rest.A, Shift(_rest.R), Shift(_rest.G), Shift(_rest.B));
        // Read before the running animation is cleared, so a new tween starts from the colour
        // currently shown.
        var from = _brush.Color;
        _brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        // The base value is set to the target; FillBehavior.Stop lets the tween end on that value
        // instead of holding its own.
        _brush.Color = target;
        if (!immediate && target != from)
        {
            HomeMotionTween.Start(_brush, SolidColorBrush.ColorProperty, new ColorAnimation(from, target, TimeSpan.FromMilliseconds(duration))
            {
                FillBehavior = FillBehavior.Stop
            });
        }
        // Hover without press lifts the surface 2 pixels; press scales it to 0.98; ReduceMotion
        // disables both.
        HomeMotionTween.To(_offset, TranslateTransform.YProperty, hover && !down && !ReduceMotion ? -2 : 0, duration, immediate);
        HomeMotionTween.To(_scale, ScaleTransform.ScaleXProperty, down && !ReduceMotion ? 0.98 : 1, duration, immediate);
        HomeMotionTween.To(_scale, ScaleTransform.ScaleYProperty, down && !ReduceMotion ? 0.98 : 1, duration, immediate);
    }
}
