/*
 * A TextBlock that spreads its characters apart by LetterSpacing units per character step, using
 * one TranslateTransform TextEffect per character instead of changing the text. The effect
 * collection is rebuilt whenever LetterSpacing, Text or TextAlignment changes. Text and alignment
 * changes are observed through property descriptors that are hooked in the constructor and on
 * Loaded, and unhooked on Unloaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mivatro.Desktop.Views;

/// <summary>
/// TextBlock whose inter-character advance can be enlarged by a bounded factor. Per-glyph
/// transforms keep the text binding, language tag, and native shaping intact.
/// </summary>
internal sealed class TrackedTextBlock : TextBlock
{
    /// <summary>
    /// The descriptors are shared by all instances, while each instance registers and removes its
    /// own handler against itself.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextProperty, typeof(TrackedTextBlock));
    private static readonly DependencyPropertyDescriptor TextAlignmentDescriptor =
        DependencyPropertyDescriptor.FromProperty(
            TextAlignmentProperty,
            typeof(TrackedTextBlock));

    /// <summary>
    /// This flag makes StartObserving safe to call from both the constructor and Loaded,
    /// registering the handlers only once per observing period.
    /// </summary>
    private bool _isObserving;

    /// <summary>
    /// The validate callback rejects NaN and infinities with an exception on set; negative finite
    /// values pass and pull characters closer together.
    /// </summary>
    public static readonly DependencyProperty LetterSpacingProperty =
        DependencyProperty.Register(
            nameof(LetterSpacing),
            typeof(double),
            typeof(TrackedTextBlock),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnLetterSpacingChanged),
            value => IsFiniteDouble(value));

    public double LetterSpacing
    {
        get => (double)GetValue(LetterSpacingProperty);
        set => SetValue(LetterSpacingProperty, value);
    }

    public TrackedTextBlock()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Observation starts in the constructor so that Text set before the control loads still
        // updates the effects; OnLoaded starts it again after an Unloaded.
        StartObserving();
    }

    private static void OnLetterSpacingChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        ((TrackedTextBlock)dependencyObject).ApplyLetterSpacing();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartObserving();
        // Reapplying on load picks up Text or alignment changes made while the handlers were
        // detached.
        ApplyLetterSpacing();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopObserving();
    }

    private void StartObserving()
    {
        if (_isObserving)
        {
            return;
        }

        TextDescriptor.AddValueChanged(this, OnTrackedPropertyChanged);
        TextAlignmentDescriptor.AddValueChanged(this, OnTrackedPropertyChanged);
        _isObserving = true;
    }

    private void StopObserving()
    {
        if (!_isObserving)
        {
            return;
        }

        TextDescriptor.RemoveValueChanged(this, OnTrackedPropertyChanged);
        TextAlignmentDescriptor.RemoveValueChanged(this, OnTrackedPropertyChanged);
        _isObserving = false;
    }

    private void OnTrackedPropertyChanged(object? sender, EventArgs e)
    {
        ApplyLetterSpacing();
    }

    private void ApplyLetterSpacing()
    {
        var text = Text ?? string.Empty;
        var spacing = LetterSpacing;
        var effects = new TextEffectCollection();
        // With fewer than two characters or zero spacing, an empty collection replaces any earlier
        // effects, so the text returns to its normal layout.
        if (text.Length < 2 || spacing == 0)
        {
            TextEffects = effects;
            return;
        }

        // Keep the block's visual extent anchored according to its resolved alignment.
        var anchor =
            TextAlignment == TextAlignment.Right
                ? text.Length - 1
                : TextAlignment == TextAlignment.Center ? (text.Length - 1) / 2d : 0;
        // Each character moves by (index - anchor) * spacing. For "abcd" with spacing 2, left
        // alignment gives offsets 0, 2, 4, 6; right alignment (anchor 3) gives -6, -4, -2, 0;
        // centre alignment (anchor 1.5) gives -3, -1, 1, 3. Justify and other alignments use
        // anchor 0.
        for (var index = 0; index < text.Length; index++)
        {
            effects.Add(new TextEffect
            {
                PositionStart = index,
                PositionCount = 1,
                Transform = new TranslateTransform((index - anchor) * spacing, 0)
            });
        }

        TextEffects = effects;
    }

    private static bool IsFiniteDouble(object value)
    {
        // Any boxed value that is not a double fails the check, as does NaN or either infinity.
        return value is double number && !double.IsNaN(number) && !double.IsInfinity(number);
    }
}
