/*
 * Code-behind for a settings user control that turns WPF events into commands on a settings view
 * model. While loaded it listens to the view model's property changes and to the containing
 * window, and the microphone preview stays on only while that window is active, visible and not
 * minimized. Combo box changes become commands only when they come from an open drop-down. Two
 * modal dialogs keep Tab focus inside themselves and close on Escape or a scrim click. Focus then
 * returns to the button that opens each dialog, and a click outside the voice shortcut button
 * cancels a running capture.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Mivatro.Desktop.Views;

internal partial class SettingsView : UserControl
{
    /// <summary>
    /// Combos whose drop-down is open, added on DropDownOpened and removed on DropDownClosed; a
    /// selection change counts as the user's only while its combo is here or reports
    /// IsDropDownOpen.
    /// </summary>
    private readonly HashSet<ComboBox> _openSelectionCombos = [];
    /// <summary>
    /// Combos that have already forwarded one selection during the current drop-down; reset per
    /// combo on open and close, so each opening forwards at most one change.
    /// </summary>
    private readonly HashSet<ComboBox> _handledSelectionCombos = [];
    /// <summary>
    /// Kept apart from DataContext so the handler is removed from the same instance it was added
    /// to, even after the context has changed.
    /// </summary>
    private SettingsViewModel? _subscribedViewModel;
    /// <summary>
    /// Button that gets focus back once the settings modal closes; set whenever a dialog opens and
    /// cleared after use.
    /// </summary>
    private Button? _settingsOverlayTrigger;
    /// <summary>
    /// Window whose events are subscribed, kept so the handlers can be removed from that same
    /// window.
    /// </summary>
    private Window? _containingWindow;

    internal SettingsView()
    {
        InitializeComponent();

        // The development voice shortcut row is taken out of the panel entirely when that feature
        // is unavailable, so it never shows.
        if (!DevelopmentVoiceShortcutListeningSettings.IsAvailable)
            KeyboardShortcutsRows.Children.Remove(DevelopmentVoiceShortcutListeningRow);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
            return;

        // The subscription is swapped only for a different instance; loading again with the same
        // view model keeps its single handler instead of adding a second.
        if (!ReferenceEquals(_subscribedViewModel, viewModel))
        {
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                // The replaced view model's preview is turned off so it doesn't keep running
                // unseen.
                _subscribedViewModel.SetMicrophonePreviewVisible(false);
            }

            _subscribedViewModel = viewModel;
            _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Must run before the visibility update, which reads _containingWindow to decide whether
        // the preview is on.
        AttachContainingWindow();
        UpdateMicrophonePreviewVisibility();

        await viewModel.InitializeAsync();

        // A dialog already open after initialization gets focus on its close button; if both flags
        // are set, the language variant dialog is the one focused.
        if (viewModel.IsLanguageVariantDialogOpen)
            FocusLanguageVariantDialog();
        else if (viewModel.IsMicrophoneDialogOpen)
            FocusMicrophoneDialog();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clears the drop-down state, removes window handlers and fully releases the view model,
        // so the next Loaded subscribes afresh.
        _openSelectionCombos.Clear();
        _handledSelectionCombos.Clear();
        DetachContainingWindow();
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedViewModel.SetMicrophonePreviewVisible(false);
            _subscribedViewModel.DeactivateKeyboardContext();
            _subscribedViewModel = null;
        }
    }

    private void OnInterfaceLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes raised before the control is loaded, or not from an open drop-down, are dropped,
        // so only a user's pick runs the command.
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        if (sender is ComboBox { SelectedItem: SettingsOption option } &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectInterfaceLanguageCommand.Execute(option);
        }
    }

    private void OnSpokenLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        if (sender is ComboBox { SelectedItem: SettingsOption option } &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectSpokenLanguageCommand.Execute(option);
        }
    }

    private void OnVoiceInputModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        if (sender is ComboBox { SelectedItem: SettingsOption option } &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectVoiceInputModeCommand.Execute(option);
        }
    }

    private void OnMicrophoneSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the other selection handlers, this one skips TryAcceptUserSelection and accepts
        // any Selector, so every change after load runs the command with the wrapped Option value.
        if (!IsLoaded)
            return;

        if (sender is Selector { SelectedItem: MicrophonePickerOption option } &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectMicrophoneCommand.Execute(option.Option);
        }
    }

    private void OnRecordingIndicatorPositionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        if (sender is ComboBox { SelectedItem: SettingsOption option } &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectRecordingIndicatorPositionCommand.Execute(option);
        }
    }

    private void OnDiagnosticWindowSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        if (sender is ComboBox { SelectedItem: DiagnosticWindowOption option } combo &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectDiagnosticWindowCommand.Execute(option);
            // The choice is an action, not a setting: clearing it lets the same window be chosen
            // again. The change this raises is dropped by TryAcceptUserSelection.
            combo.SelectedIndex = -1;
        }
    }

    private void OnLanguageVariantSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !TryAcceptUserSelection(sender))
            return;

        // The language comes from the combo's own DataContext, a group view model, and is paired
        // with the variant picked in it.
        if (sender is ComboBox { DataContext: LanguageVariantGroupViewModel group } combo &&
            combo.SelectedItem is SettingsOption variant &&
            DataContext is SettingsViewModel viewModel)
        {
            viewModel.SelectLanguageVariantCommand.Execute(
                new SettingsVariantSelection(group.LanguageId, variant));
        }
    }

    private void OnSelectionComboDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            _openSelectionCombos.Add(comboBox);
            _handledSelectionCombos.Remove(comboBox);
        }
    }

    private void OnSelectionComboDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            _openSelectionCombos.Remove(comboBox);
            _handledSelectionCombos.Remove(comboBox);
        }
    }

    /// <summary>
    /// Example: opening combo A gives open {A}, handled {}; the first pick finds A open and Add
    /// returns true, so it is accepted. Resetting SelectedIndex to -1 then raises a second change,
    /// but Add returns false and it is dropped. After closing, both sets lose A, so a change made
    /// while closed fails the open check. Add runs only when the first two checks pass.
    /// </summary>
    private bool TryAcceptUserSelection(object sender)
    {
        return sender is ComboBox comboBox &&
               (_openSelectionCombos.Contains(comboBox) || comboBox.IsDropDownOpen) &&
               _handledSelectionCombos.Add(comboBox);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
            return;

        // Tab and Shift+Tab cycle within the open dialog instead of leaving it; the microphone
        // dialog takes precedence if both flags are set.
        if (e.Key == Key.Tab && (viewModel.IsLanguageVariantDialogOpen || viewModel.IsMicrophoneDialogOpen))
        {
            DependencyObject dialog = viewModel.IsMicrophoneDialogOpen
                ? MicrophoneDialog
                : LanguageVariantOverlay;
            CycleDialogFocus(dialog, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Escape)
            return;

        // Escape closes the open dialog, microphone first, and queues focus back to its opening
        // button; Escape with no dialog open is left unhandled.
        if (viewModel.IsLanguageVariantDialogOpen || viewModel.IsMicrophoneDialogOpen)
        {
            if (viewModel.IsMicrophoneDialogOpen)
            {
                viewModel.CloseMicrophoneCommand.Execute(null);
                RestoreSettingsFocus(MicrophoneButton);
            }
            else
            {
                viewModel.CloseLanguageVariantCommand.Execute(null);
                RestoreSettingsFocus(LanguageVariantButton);
            }

            e.Handled = true;
        }
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
            return;

        // A tunnelling preview event, so the view sees every press before its descendants do; a
        // press whose source isn't inside VoiceShortcutButton cancels capture.
        Button? captureButton = viewModel.IsVoiceShortcutCapturing ? VoiceShortcutButton : null;
        if (captureButton is not null && IsKeyboardCaptureOutside(e.OriginalSource as DependencyObject, captureButton))
            viewModel.CancelKeyboardCaptureCommand.Execute(null);
    }

    private void OnOverlayScrimMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
            return;

        // Clicking the scrim closes the microphone dialog if open, otherwise the language variant
        // dialog, and refocuses the matching button.
        bool microphoneOpen = viewModel.IsMicrophoneDialogOpen;
        Button? trigger = microphoneOpen ? MicrophoneButton : LanguageVariantButton;
        if (microphoneOpen)
            viewModel.CloseMicrophoneCommand.Execute(null);
        else
            viewModel.CloseLanguageVariantCommand.Execute(null);
        RestoreSettingsFocus(trigger);
        e.Handled = true;
    }

    private void OnDialogMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marks presses on the dialog handled, so they stop bubbling to elements further up the
        // tree.
        e.Handled = true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three open-state properties matter here.
        if (e.PropertyName is not nameof(SettingsViewModel.IsLanguageVariantDialogOpen)
            and not nameof(SettingsViewModel.IsMicrophoneDialogOpen)
            and not nameof(SettingsViewModel.IsSettingsModalOpen))
            return;

        if (sender is not SettingsViewModel viewModel)
            return;

        // Opening either dialog records its button and focuses its close button. When neither is
        // open, only the IsSettingsModalOpen notification restores focus to the recorded button,
        // at ContextIdle priority, and then forgets it.
        if (viewModel.IsMicrophoneDialogOpen)
        {
            _settingsOverlayTrigger = MicrophoneButton;
            FocusMicrophoneDialog();
        }
        else if (viewModel.IsLanguageVariantDialogOpen)
        {
            _settingsOverlayTrigger = LanguageVariantButton;
            FocusLanguageVariantDialog();
        }
        else if (e.PropertyName == nameof(SettingsViewModel.IsSettingsModalOpen))
        {
            Button? trigger = _settingsOverlayTrigger;
            if (trigger is not null)
            {
                Dispatcher.InvokeAsync(() =>
                {
                trigger.Focus();
                    Keyboard.Focus(trigger);
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                _settingsOverlayTrigger = null;
            }
        }
    }

    private void FocusLanguageVariantDialog()
    {
        // Deferred at Input priority, below data binding and rendering, so the button is focused
        // after pending binding and layout work has been processed.
        Dispatcher.InvokeAsync(() =>
        {
            LanguageVariantCloseButton.Focus();
            Keyboard.Focus(LanguageVariantCloseButton);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusMicrophoneDialog()
    {
        Dispatcher.InvokeAsync(() =>
        {
            MicrophoneCloseButton.Focus();
            Keyboard.Focus(MicrophoneCloseButton);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void RestoreSettingsFocus(Button trigger)
    {
        // ApplicationIdle runs only once the dispatcher has no higher-priority work queued, so the
        // close and its layout are processed before focus moves.
        Dispatcher.InvokeAsync(() =>
        {
            trigger.Focus();
            Keyboard.Focus(trigger);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Example with three elements: focus at index 0 and Shift held gives index 2; focus at 2 going
    /// forward gives (2+1)%3 = 0. If focus lies outside the dialog, index is -1, so forward lands
    /// on 0 and reverse on the last element. An empty dialog leaves focus alone.
    /// </summary>
    private static void CycleDialogFocus(DependencyObject dialog, bool reverse)
    {
        UIElement[] elements = EnumerateFocusable(dialog).ToArray();
        if (elements.Length == 0)
            return;

        int index = Array.FindIndex(elements, element => ReferenceEquals(element, Keyboard.FocusedElement));
        int next = reverse
            ? index <= 0 ? elements.Length - 1 : index - 1
            : (index + 1) % elements.Length;
        elements[next].Focus();
        Keyboard.Focus(elements[next]);
    }

    /// <summary>
    /// Depth-first in child order: a matching element is returned without searching its children,
    /// while a disabled, hidden or non-tab-stop element is searched for matching descendants.
    /// </summary>
    private static IEnumerable<UIElement> EnumerateFocusable(DependencyObject root)
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is UIElement element &&
                element.Focusable &&
                element.IsEnabled &&
                element.IsVisible &&
                KeyboardNavigation.GetIsTabStop(element))
            {
                yield return element;
                continue;
            }

            foreach (UIElement descendant in EnumerateFocusable(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Walks from source up through its parents; returns false when captureControl is source or one
    /// of its ancestors, and true for a null source.
    /// </summary>
    internal static bool IsKeyboardCaptureOutside(DependencyObject? source, DependencyObject captureControl)
    {
        ArgumentNullException.ThrowIfNull(captureControl);

        for (DependencyObject? current = source; current is not null; current = ParentOf(current))
        {
            if (ReferenceEquals(current, captureControl))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Same window means nothing to do; otherwise the old window's handlers are removed first, so
    /// at most one window is subscribed. A null window leaves none.
    /// </summary>
    private void AttachContainingWindow()
    {
        Window? window = Window.GetWindow(this);
        if (ReferenceEquals(window, _containingWindow))
            return;

        DetachContainingWindow();
        _containingWindow = window;
        if (_containingWindow is not null)
        {
            _containingWindow.Deactivated += OnContainingWindowDeactivated;
            _containingWindow.Activated += OnContainingWindowActivated;
            _containingWindow.StateChanged += OnContainingWindowStateChanged;
            _containingWindow.IsVisibleChanged += OnContainingWindowVisibilityChanged;
            _containingWindow.Closed += OnContainingWindowClosed;
        }
    }

    private void DetachContainingWindow()
    {
        if (_containingWindow is null)
            return;

        _containingWindow.Deactivated -= OnContainingWindowDeactivated;
        _containingWindow.Activated -= OnContainingWindowActivated;
        _containingWindow.StateChanged -= OnContainingWindowStateChanged;
        _containingWindow.IsVisibleChanged -= OnContainingWindowVisibilityChanged;
        _containingWindow.Closed -= OnContainingWindowClosed;
        _containingWindow = null;
    }

    /// <summary>
    /// Deactivation and closing stop the keyboard context and the preview; activation only
    /// recomputes the preview and does not restart the keyboard context.
    /// </summary>
    private void OnContainingWindowDeactivated(object? sender, EventArgs e)
    {
        _subscribedViewModel?.DeactivateKeyboardContext();
        _subscribedViewModel?.SetMicrophonePreviewVisible(false);
    }
    private void OnContainingWindowActivated(object? sender, EventArgs e) => UpdateMicrophonePreviewVisibility();
    private void OnContainingWindowStateChanged(object? sender, EventArgs e) => UpdateMicrophonePreviewVisibility();
    private void OnContainingWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateMicrophonePreviewVisibility();

    /// <summary>
    /// Example: a window that is active and visible but minimized yields false, as does any state
    /// before load.
    /// </summary>
    private void UpdateMicrophonePreviewVisibility()
    {
        SettingsViewModel? viewModel = _subscribedViewModel;
        if (viewModel is null)
            return;

        bool active = IsLoaded
                      && _containingWindow is { IsActive: true, IsVisible: true } window
                      && window.WindowState != WindowState.Minimized;
        viewModel.SetMicrophonePreviewVisible(active);
    }

    private void OnContainingWindowClosed(object? sender, EventArgs e)
    {
        _subscribedViewModel?.DeactivateKeyboardContext();
        _subscribedViewModel?.SetMicrophonePreviewVisible(false);
    }

    /// <summary>
    /// Visuals use the visual parent; other objects, such as a Run inside a TextBlock, aren't
    /// visuals, so the logical parent keeps the walk going.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject current)
    {
        return current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);
    }
}
