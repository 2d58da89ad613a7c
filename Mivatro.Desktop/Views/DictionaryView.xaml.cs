/*
 * Connects WPF input events to the DictionaryViewModel found in DataContext. On load it subscribes
 * to the view model's PropertyChanged and NavigationEntryPrepared events and initializes it. On
 * unload it unsubscribes and cancels pending work. Typed text waits in _pendingSearchText and
 * reaches SearchText only after a 250 ms pause in typing. Scrolling and loading-state changes
 * queue one background check that requests more entries near the bottom of the list. Focus moves
 * into an overlay when it opens and returns to the control that opened it when it closes, while
 * Escape and outside clicks close the overlay, the more menu or search.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Mivatro.Desktop.Views;

internal partial class DictionaryView : UserControl
{
    /// <summary>
    /// Widths below this select the compact content margin. For example, a width of 650 gives a
    /// left margin of 222 and a right margin of 20, while 800 gives 242 and 40.
    /// </summary>
    private const double CompactLayoutBreakpoint = 700;

    /// <summary>
    /// The timer is restarted on every keystroke, so it ticks only after 250 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;
    /// <summary>
    /// Holds text typed into SearchInput that has not yet been copied to the view model. It is
    /// cleared when search closes, when the box is cleared and on unload.
    /// </summary>
    private string _pendingSearchText = string.Empty;
    /// <summary>
    /// The control to refocus when the overlay closes. When it is null, RestoreOverlayFocus falls
    /// back to AddButton.
    /// </summary>
    private IInputElement? _overlayReturnFocus;
    /// <summary>
    /// Tracked so that a new DataContext unsubscribes the old view model, and so that a repeated
    /// Loaded event does not subscribe twice.
    /// </summary>
    private DictionaryViewModel? _subscribedViewModel;
    private Window? _menuWindow;
    /// <summary>
    /// While this operation is pending, ScheduleAutomaticLoadMore does nothing, so a burst of
    /// scroll events collapses into one check.
    /// </summary>
    private DispatcherOperation? _automaticLoadMoreOperation;

    internal DictionaryView()
    {
        // The timer is created before InitializeComponent so it already exists if TextChanged
        // fires during initialization, because OnSearchInputTextChanged calls Stop on it.
        _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _searchDebounceTimer.Tick += OnSearchDebounceTick;

        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachMenuWindow();

        if (DataContext is not DictionaryViewModel viewModel)
        {
            return;
        }

        // Loaded can be raised again after the control is reattached, so handlers are swapped only
        // when the view model has changed.
        if (!ReferenceEquals(_subscribedViewModel, viewModel))
        {
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _subscribedViewModel.NavigationEntryPrepared -= OnNavigationEntryPrepared;
            }

            _subscribedViewModel = viewModel;
            _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _subscribedViewModel.NavigationEntryPrepared += OnNavigationEntryPrepared;
        }

        // Pulls the bound text into the box before initializing, so that no stale debounced value
        // overwrites SearchText.
        SynchronizeSearchInput();
        await viewModel.InitializeAsync();
        // If the first page does not fill the viewport, this check loads more entries without
        // waiting for a scroll.
        ScheduleAutomaticLoadMore();

        // ContextIdle lets layout and bindings settle, so the dialog or search box is present
        // before it takes focus.
        await Dispatcher.InvokeAsync(() =>
        {
            if (viewModel.IsOverlayOpen)
            {
                FocusDialog(viewModel);
                return;
            }

            if (viewModel.IsSearchOpen)
            {
                SearchInput.Focus();
                Keyboard.Focus(SearchInput);
            }
        }, DispatcherPriority.ContextIdle);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Aborting the queued check keeps it from running against a view that is no longer loaded.
        _automaticLoadMoreOperation?.Abort();
        _automaticLoadMoreOperation = null;
        DetachMenuWindow();
        DismissMoreMenu();
        _searchDebounceTimer.Stop();
        _pendingSearchText = string.Empty;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedViewModel.NavigationEntryPrepared -= OnNavigationEntryPrepared;
            _subscribedViewModel = null;
        }
    }

    private void OnNavigationEntryPrepared(object? sender, EventArgs e)
    {
        SynchronizeSearchInput();
        SearchReveal.RefreshMotion();
    }

    /// <summary>
    /// UpdateTarget copies the view model's SearchText into the box. Resetting the timer and the
    /// pending text stops an older typed value from being written back on the next tick.
    /// </summary>
    private void SynchronizeSearchInput()
    {
        SearchInput.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        _searchDebounceTimer.Stop();
        _pendingSearchText = SearchInput.Text;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < CompactLayoutBreakpoint;
        DictionaryContent.Margin = compact
            ? new Thickness(222, 52, 20, 0)
            : new Thickness(242, 52, 40, 0);
        DictionarySearchRegion.Margin = compact
            ? new Thickness(0, -2, 0, 0)
            : new Thickness(0, -2, 0, 0);
    }

    /// <summary>
    /// Text is always recorded, but the timer is armed only while loaded and while search is open.
    /// </summary>
    private void OnSearchInputTextChanged(object sender, TextChangedEventArgs e)
    {
        _pendingSearchText = SearchInput.Text;
        _searchDebounceTimer.Stop();

        if (!IsLoaded || DataContext is not DictionaryViewModel viewModel || !viewModel.IsSearchOpen)
        {
            return;
        }

        _searchDebounceTimer.Start();
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        _searchDebounceTimer.Stop();

        // The assignment is skipped when the text is ordinally equal to SearchText, which avoids a
        // redundant change notification.
        if (!IsLoaded ||
            DataContext is not DictionaryViewModel viewModel ||
            !viewModel.IsSearchOpen ||
            string.Equals(viewModel.SearchText, _pendingSearchText, StringComparison.Ordinal))
        {
            return;
        }

        viewModel.SearchText = _pendingSearchText;
    }

    private void OnSearchInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape ||
            DataContext is not DictionaryViewModel viewModel)
        {
            return;
        }

        viewModel.ToggleSearchCommand.Execute(null);
        _ = RestoreSearchToggleFocusAsync();
        // Marking the key handled stops other Escape handlers from also acting on this key press.
        e.Handled = true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DictionaryViewModel.IsSearchOpen) &&
            sender is DictionaryViewModel viewModel &&
            !viewModel.IsSearchOpen)
        {
            _searchDebounceTimer.Stop();
            _pendingSearchText = string.Empty;
        }
        if (e.PropertyName == nameof(DictionaryViewModel.IsOverlayOpen) &&
            sender is DictionaryViewModel { IsOverlayOpen: false } &&
            _overlayReturnFocus is not null)
        {
            RestoreOverlayFocus();
        }
        // Each of these flags feeds the guard in TryLoadMoreFromScrollPosition, so any change may
        // allow or block loading.
        if (e.PropertyName is nameof(DictionaryViewModel.CanLoadMore) or
            nameof(DictionaryViewModel.IsInitialLoading) or
            nameof(DictionaryViewModel.IsLoadingMore) or
            nameof(DictionaryViewModel.IsError))
        {
            ScheduleAutomaticLoadMore();
        }
    }

    private void OnEntriesScrollChanged(object sender, ScrollChangedEventArgs e) =>
        ScheduleAutomaticLoadMore();

    private void ScheduleAutomaticLoadMore()
    {
        if (!IsLoaded || _automaticLoadMoreOperation?.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }

        _automaticLoadMoreOperation = Dispatcher.InvokeAsync(() =>
        {
            // The field is cleared before the check runs, so a property change raised by LoadMore
            // can queue a new check.
            _automaticLoadMoreOperation = null;
            TryLoadMoreFromScrollPosition();
        }, DispatcherPriority.Background);
    }

    private void TryLoadMoreFromScrollPosition()
    {
        if (!IsLoaded ||
            DictionaryEntriesScrollViewer.ViewportHeight <= 0 ||
            DataContext is not DictionaryViewModel viewModel ||
            !viewModel.CanLoadMore ||
            viewModel.IsInitialLoading ||
            viewModel.IsLoadingMore ||
            viewModel.IsError ||
            !DictionaryEntriesScrollViewer.IsVisible)
        {
            return;
        }

        // Loading waits until the offset is within 48 units of the bottom. For example, with
        // ScrollableHeight 1000, an offset of 940 returns (940 < 952) and an offset of 960 loads.
        // When ScrollableHeight is 0 because the content fits, it loads at once, which keeps
        // filling a short list.
        if (DictionaryEntriesScrollViewer.ScrollableHeight > 0 &&
            DictionaryEntriesScrollViewer.VerticalOffset <
            DictionaryEntriesScrollViewer.ScrollableHeight - 48)
        {
            return;
        }

        if (viewModel.LoadMoreCommand.CanExecute(null))
        {
            viewModel.LoadMoreCommand.Execute(null);
        }
    }

    private void OnEntryActionClick(object sender, RoutedEventArgs e)
    {
        // Button Click handlers run before the button's command executes, so focusing is deferred
        // until the dialog state has changed.
        _overlayReturnFocus = sender as IInputElement;
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (DataContext is DictionaryViewModel viewModel)
            {
                FocusDialog(viewModel);
            }
        }, DispatcherPriority.Input);
    }

    private void OnOpenOverlayClick(object sender, RoutedEventArgs e)
    {
        // The typeless import button's focus target is DictionaryMoreButton rather than the button
        // itself.
        _overlayReturnFocus = ReferenceEquals(sender, ImportFromTypelessButton)
            ? DictionaryMoreButton
            : sender as IInputElement;
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (DataContext is DictionaryViewModel viewModel)
            {
                FocusDialog(viewModel);
            }
        }, DispatcherPriority.Input);
    }

    private void OnCloseOverlayClick(object sender, RoutedEventArgs e) =>
        RestoreOverlayFocus();

    private void OnSearchToggleClick(object sender, RoutedEventArgs e)
    {
        // Deferred so that IsSearchOpen already reflects the toggle command run for this click.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (DataContext is DictionaryViewModel { IsSearchOpen: true })
            {
                SearchInput.Focus();
                Keyboard.Focus(SearchInput);
                SearchInput.SelectAll();
                return;
            }

            _ = RestoreSearchToggleFocusAsync();
        }, DispatcherPriority.Input);
    }

    private void OnSearchSubmitClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DictionaryViewModel viewModel)
        {
            return;
        }

        // There are three cases. If search is closed, it opens and the box is focused. If it is
        // open and empty, it closes. If it is open with text, the text is cleared and the box
        // stays open.
        if (!viewModel.IsSearchOpen)
        {
            viewModel.ToggleSearchCommand.Execute(null);
            OnSearchToggleClick(sender, e);
        }
        else if (SearchInput.Text.Length == 0)
        {
            viewModel.ToggleSearchCommand.Execute(null);
            _ = RestoreSearchToggleFocusAsync();
        }
        else
        {
            _searchDebounceTimer.Stop();
            _pendingSearchText = string.Empty;
            viewModel.SearchText = string.Empty;
            // SetCurrentValue keeps the binding intact, but it raises TextChanged, which restarts
            // the timer. The timer is therefore stopped again afterwards.
            SearchInput.SetCurrentValue(TextBox.TextProperty, string.Empty);
            _searchDebounceTimer.Stop();
            SearchInput.Focus();
            Keyboard.Focus(SearchInput);
        }

        e.Handled = true;
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not DictionaryViewModel viewModel ||
            !viewModel.IsSearchOpen)
        {
            return;
        }

        // Search is closed only by clicks outside DictionarySearchRegion while the box is blank.
        // The deferred recheck lets the click's own handlers run first.
        if (!string.IsNullOrWhiteSpace(SearchInput.Text) ||
            IsWithin(e.OriginalSource as DependencyObject, DictionarySearchRegion))
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            if (viewModel.IsSearchOpen && string.IsNullOrWhiteSpace(SearchInput.Text))
            {
                viewModel.ToggleSearchCommand.Execute(null);
            }
        }, DispatcherPriority.ContextIdle);
    }

    private void AttachMenuWindow()
    {
        // Detaching first means a repeated Loaded never leaves duplicate window handlers. If the
        // control is not in a window, none are attached.
        DetachMenuWindow();
        _menuWindow = Window.GetWindow(this);
        if (_menuWindow is null)
        {
            return;
        }

        _menuWindow.PreviewMouseDown += OnMenuWindowMouseDown;
        _menuWindow.Deactivated += OnMenuWindowDeactivated;
    }

    private void DetachMenuWindow()
    {
        if (_menuWindow is null)
        {
            return;
        }

        _menuWindow.PreviewMouseDown -= OnMenuWindowMouseDown;
        _menuWindow.Deactivated -= OnMenuWindowDeactivated;
        _menuWindow = null;
    }

    /// <summary>
    /// Returns true when the source lies outside both the more button and its menu, and also when
    /// the source is null.
    /// </summary>
    internal bool ShouldDismissMoreMenu(DependencyObject? source)
    {
        return !IsWithin(source, DictionaryMoreButton) &&
            !IsWithin(source, DictionaryMoreMenu);
    }

    private void OnMenuWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsVisible && ShouldDismissMoreMenu(e.OriginalSource as DependencyObject))
        {
            DismissMoreMenu();
        }
    }

    private void OnMenuWindowDeactivated(object? sender, EventArgs e) =>
        DismissMoreMenu();

    private void DismissMoreMenu()
    {
        if (DataContext is DictionaryViewModel viewModel)
        {
            viewModel.IsMoreMenuOpen = false;
        }
    }

    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        while (source is not null)
        {
            if (ReferenceEquals(source, ancestor))
            {
                return true;
            }

            // Falls back to the logical parent for non-Visual elements and for elements whose
            // visual parent is null, such as the root of a popup's content.
            source = source is Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(source) ?? System.Windows.LogicalTreeHelper.GetParent(source)
                : System.Windows.LogicalTreeHelper.GetParent(source);
        }

        return false;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not DictionaryViewModel viewModel)
        {
            return;
        }

        // Each Escape closes at most one layer, in this order: the overlay, then the more menu,
        // then search.
        if (viewModel.IsOverlayOpen)
        {
            viewModel.CancelOverlayCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsMoreMenuOpen)
        {
            viewModel.IsMoreMenuOpen = false;
            DictionaryMoreButton.Focus();
            Keyboard.Focus(DictionaryMoreButton);
            e.Handled = true;
        }
        else if (viewModel.IsSearchOpen)
        {
            viewModel.ToggleSearchCommand.Execute(null);
            _ = RestoreSearchToggleFocusAsync();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The toggle button may not be visible right after search closes. The method makes up to five
    /// attempts, each waiting for ContextIdle and then 25 ms, and gives up silently if none
    /// succeeds.
    /// </summary>
    private async Task RestoreSearchToggleFocusAsync()
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.ContextIdle);
            if (SearchToggleButton.IsVisible && SearchToggleButton.Focus())
            {
                Keyboard.Focus(SearchToggleButton);
                return;
            }
            await Task.Delay(25);
        }
    }

    private void FocusDialog(DictionaryViewModel viewModel)
    {
        // If the typeless import dialog is open, focus goes to the retry button when the import
        // failed, or otherwise to the dialog. If the delete dialog is open, focus goes to its
        // cancel button. Otherwise it goes to DialogInput, with its text selected.
        IInputElement target = viewModel.IsTypelessImportDialogOpen
            ? viewModel.IsTypelessImportFailed ? TypelessImportRetryButton : TypelessImportDialog
            : viewModel.IsDeleteDialogOpen ? DeleteDialogCancelButton : DialogInput;
        Keyboard.Focus(target);
        if (ReferenceEquals(target, DialogInput))
        {
            DialogInput.SelectAll();
        }
    }

    private void RestoreOverlayFocus()
    {
        IInputElement target = _overlayReturnFocus ?? AddButton;
        // The field is cleared before the deferred focus runs, so a later close does not reuse a
        // stale target.
        _overlayReturnFocus = null;
        _ = Dispatcher.InvokeAsync(() =>
        {
            target.Focus();
            Keyboard.Focus(target);
        }, DispatcherPriority.Input);
    }
}
