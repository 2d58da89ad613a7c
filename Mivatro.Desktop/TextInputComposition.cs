/*
 * Attached properties that let a TextBox report whether an IME composition is in progress. Setting
 * Monitor to true on a TextBox subscribes to composition start and update, committed text input,
 * key presses and focus loss; setting it back to false unsubscribes and clears IsComposing. Start
 * and update set IsComposing at once, committed input or Escape queue the clear on the dispatcher,
 * and losing keyboard focus clears it immediately. Outside code can only read IsComposing, because
 * writes go through a private key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Mivatro.Desktop;

/// <summary>
/// Routed text composition for a TextBox. Reset follows an observed end of composition only,
/// so several consecutive composition corrections cannot become separate utterances.
/// </summary>
public static class TextInputComposition
{
    /// <summary>
    /// Enables routed text composition observation. The input adapter uses
    /// this state to reject Enter from an active IME without delaying UI layout.
    /// </summary>
    public static readonly DependencyProperty MonitorProperty =
        DependencyProperty.RegisterAttached(
            "Monitor",
            typeof(bool),
            typeof(TextInputComposition),
            new PropertyMetadata(false, OnMonitorChanged));

    /// <summary>
    /// The "is true" pattern only matches a boxed true, so an unset value yields false.
    /// </summary>
    public static bool GetMonitor(DependencyObject element)
    {
        return element.GetValue(MonitorProperty) is true;
    }

    public static void SetMonitor(DependencyObject element, bool value)
    {
        element.SetValue(MonitorProperty, value);
    }

    /// <summary>
    /// The key stays private so only SetIsComposing can change the value; the public property below
    /// exposes just the read side for bindings and callers.
    /// </summary>
    private static readonly DependencyPropertyKey IsComposingPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsComposing",
            typeof(bool),
            typeof(TextInputComposition),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsComposingProperty =
        IsComposingPropertyKey.DependencyProperty;

    public static bool GetIsComposing(DependencyObject element)
    {
        return element.GetValue(IsComposingProperty) is true;
    }

    internal static void SetIsComposing(TextBox textBox, bool value)
    {
        textBox.SetValue(IsComposingPropertyKey, value);
    }

    /// <summary>
    /// WPF runs this callback only when the value actually changes, so setting true twice does not
    /// subscribe the handlers twice; on any element other than a TextBox the property is stored but
    /// has no effect.
    /// </summary>
    private static void OnMonitorChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not TextBox textBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            TextCompositionManager.AddPreviewTextInputStartHandler(
                textBox,
                OnCompositionStarted);
            // Updates go to the same handler as starts, so a correction that arrives after a reset
            // was queued marks the box as composing again.
            TextCompositionManager.AddPreviewTextInputUpdateHandler(
                textBox,
                OnCompositionStarted);
            // PreviewTextInput fires when composed text is committed, which is the observed end of
            // composition that triggers the reset.
            textBox.PreviewTextInput += OnCompositionCompleted;
            textBox.PreviewKeyDown += OnPreviewKeyDown;
            textBox.LostKeyboardFocus += OnLostKeyboardFocus;
        }
        else
        {
            TextCompositionManager.RemovePreviewTextInputStartHandler(
                textBox,
                OnCompositionStarted);
            TextCompositionManager.RemovePreviewTextInputUpdateHandler(
                textBox,
                OnCompositionStarted);
            textBox.PreviewTextInput -= OnCompositionCompleted;
            textBox.PreviewKeyDown -= OnPreviewKeyDown;
            textBox.LostKeyboardFocus -= OnLostKeyboardFocus;
            // Clearing here keeps a box that stops being monitored in the middle of a composition
            // from staying marked as composing.
            SetIsComposing(textBox, false);
        }
    }

    private static void OnCompositionStarted(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            SetIsComposing(textBox, true);
        }
    }

    private static void OnCompositionCompleted(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            ResetAfterCurrentInput(textBox);
        }
    }

    /// <summary>
    /// Escape is handled like a commit, because it can end a composition without raising
    /// PreviewTextInput.
    /// </summary>
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && sender is TextBox textBox)
        {
            ResetAfterCurrentInput(textBox);
        }
    }

    /// <summary>
    /// Focus loss clears the flag at once rather than through the dispatcher, because no further
    /// composition events are expected for this box.
    /// </summary>
    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            SetIsComposing(textBox, false);
        }
    }

    private static void ResetAfterCurrentInput(TextBox textBox)
    {
        // The current IME correction and its text-change notification run before this queued
        // reset. A new correction can therefore safely clear the active state first.
        _ = textBox.Dispatcher.InvokeAsync(
            () => SetIsComposing(textBox, false),
            DispatcherPriority.Input);
    }
}
