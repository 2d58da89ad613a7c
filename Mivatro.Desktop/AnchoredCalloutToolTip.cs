/*
 * A tooltip that places its popup with a custom placement callback, putting the visible bubble
 * above, below, left or right of its target, separated by a gap. Dependency properties hold the
 * layout and shadow settings, and validation callbacks reject values outside their allowed ranges.
 * Only CalloutPlacement, AnchorGap and ShadowPadding feed the placement calculation. The popup
 * includes a shadow margin around the bubble, so each position is corrected by ShadowPadding, and
 * the bubble edge rather than the padded popup edge meets the target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Mivatro.Desktop;

internal sealed class AnchoredCalloutToolTip : ToolTip
{
    /// <summary>
    /// Defaults to Top, and any value the switch in CalculatePlacement does not list falls through
    /// to the Top position.
    /// </summary>
    public static readonly DependencyProperty CalloutPlacementProperty =
        DependencyProperty.Register(
            nameof(CalloutPlacement),
            typeof(AnchoredCalloutPlacement),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(AnchoredCalloutPlacement.Top, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// The validator rejects NaN, infinities and negative numbers, and WPF throws ArgumentException
    /// when such a value is set.
    /// </summary>
    public static readonly DependencyProperty AnchorGapProperty =
        DependencyProperty.Register(
            nameof(AnchorGap),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure),
            IsFiniteNonNegativeDouble);

    /// <summary>
    /// NaN is the default and means "auto". The validator accepts NaN but still rejects infinities
    /// and negative numbers.
    /// </summary>
    public static readonly DependencyProperty BubbleWidthProperty =
        DependencyProperty.Register(
            nameof(BubbleWidth),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure),
            IsAutoOrFiniteNonNegativeDouble);

    public static readonly DependencyProperty BubbleHeightProperty =
        DependencyProperty.Register(
            nameof(BubbleHeight),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure),
            IsAutoOrFiniteNonNegativeDouble);

    public static readonly DependencyProperty BubbleCornerRadiusProperty =
        DependencyProperty.Register(
            nameof(BubbleCornerRadius),
            typeof(CornerRadius),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(new CornerRadius(12), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowArrowProperty =
        DependencyProperty.Register(
            nameof(ShowArrow),
            typeof(bool),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// The popup reserves this margin on every side for the shadow (48 by default). The placement
    /// math subtracts it so that the bubble itself lines up with the target.
    /// </summary>
    public static readonly DependencyProperty ShadowPaddingProperty =
        DependencyProperty.Register(
            nameof(ShadowPadding),
            typeof(Thickness),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(new Thickness(48), FrameworkPropertyMetadataOptions.AffectsMeasure),
            IsFiniteNonNegativeThickness);

    public static readonly DependencyProperty ShadowColorProperty =
        DependencyProperty.Register(
            nameof(ShadowColor),
            typeof(Color),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(Color.FromRgb(0x33, 0x33, 0x33),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Must lie between 0 and 1 inclusive. NaN and values outside that range fail validation.
    /// </summary>
    public static readonly DependencyProperty ShadowOpacityProperty =
        DependencyProperty.Register(
            nameof(ShadowOpacity),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(0.08, FrameworkPropertyMetadataOptions.AffectsRender),
            IsUnitDouble);

    public static readonly DependencyProperty ShadowBlurRadiusProperty =
        DependencyProperty.Register(
            nameof(ShadowBlurRadius),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(40d, FrameworkPropertyMetadataOptions.AffectsRender),
            IsFiniteNonNegativeDouble);

    public static readonly DependencyProperty ShadowDepthProperty =
        DependencyProperty.Register(
            nameof(ShadowDepth),
            typeof(double),
            typeof(AnchoredCalloutToolTip),
            new FrameworkPropertyMetadata(4d, FrameworkPropertyMetadataOptions.AffectsRender),
            IsFiniteNonNegativeDouble);

    public AnchoredCalloutToolTip()
    {
        // Custom placement makes WPF call CalculatePlacement every time it positions the popup.
        // Switching Placement to another mode later would bypass that callback.
        Placement = PlacementMode.Custom;
        CustomPopupPlacementCallback = CalculatePlacement;
    }

    public AnchoredCalloutPlacement CalloutPlacement
    {
        get => (AnchoredCalloutPlacement)GetValue(CalloutPlacementProperty);
        set => SetValue(CalloutPlacementProperty, value);
    }

    public double AnchorGap
    {
        get => (double)GetValue(AnchorGapProperty);
        set => SetValue(AnchorGapProperty, value);
    }

    public double BubbleWidth
    {
        get => (double)GetValue(BubbleWidthProperty);
        set => SetValue(BubbleWidthProperty, value);
    }

    public double BubbleHeight
    {
        get => (double)GetValue(BubbleHeightProperty);
        set => SetValue(BubbleHeightProperty, value);
    }

    public CornerRadius BubbleCornerRadius
    {
        get => (CornerRadius)GetValue(BubbleCornerRadiusProperty);
        set => SetValue(BubbleCornerRadiusProperty, value);
    }

    public bool ShowArrow
    {
        get => (bool)GetValue(ShowArrowProperty);
        set => SetValue(ShowArrowProperty, value);
    }

    public Thickness ShadowPadding
    {
        get => (Thickness)GetValue(ShadowPaddingProperty);
        set => SetValue(ShadowPaddingProperty, value);
    }

    public Color ShadowColor
    {
        get => (Color)GetValue(ShadowColorProperty);
        set => SetValue(ShadowColorProperty, value);
    }

    public double ShadowOpacity
    {
        get => (double)GetValue(ShadowOpacityProperty);
        set => SetValue(ShadowOpacityProperty, value);
    }

    public double ShadowBlurRadius
    {
        get => (double)GetValue(ShadowBlurRadiusProperty);
        set => SetValue(ShadowBlurRadiusProperty, value);
    }

    public double ShadowDepth
    {
        get => (double)GetValue(ShadowDepthProperty);
        set => SetValue(ShadowDepthProperty, value);
    }

    /// <summary>
    /// Coordinates are relative to the target's top-left corner, and the offset WPF passes in is
    /// added to every branch. Bottom example: with a target height of 30, a top padding of 48 and a
    /// gap of 6, y is 30 - 48 + 6 = -12, so the bubble's top sits at -12 + 48 = 36, which is 6
    /// below the target.
    /// </summary>
    internal CustomPopupPlacement[] CalculatePlacement(Size popupSize, Size targetSize, Point offset)
    {
        var padding = ShadowPadding;
        // Centers the bubble, not the whole popup, on the target. Example: target width 100, popup
        // width 196, padding 48 on both sides gives (100 - 196 + 0) / 2 = -48, so the bubble
        // starts at -48 + 48 = 0. Unequal left and right padding shift the result by half their
        // difference.
        var centeredX = (targetSize.Width - popupSize.Width + padding.Right - padding.Left) / 2;
        var centeredY = (targetSize.Height - popupSize.Height + padding.Bottom - padding.Top) / 2;
        var gap = AnchorGap;

        // Each branch returns a single candidate position. The primary axis is the screen axis
        // along which WPF shifts the popup when it would run off the screen.
        return CalloutPlacement switch
        {
            AnchoredCalloutPlacement.Bottom =>
            [
                new CustomPopupPlacement(
                    new Point(centeredX + offset.X, targetSize.Height - padding.Top + gap + offset.Y),
                    PopupPrimaryAxis.Horizontal)
            ],
            AnchoredCalloutPlacement.Left =>
            [
                new CustomPopupPlacement(
                    new Point(-popupSize.Width + padding.Right - gap + offset.X, centeredY + offset.Y),
                    PopupPrimaryAxis.Vertical)
            ],
            AnchoredCalloutPlacement.Right =>
            [
                new CustomPopupPlacement(
                    new Point(targetSize.Width - padding.Left + gap + offset.X, centeredY + offset.Y),
                    PopupPrimaryAxis.Vertical)
            ],
            _ =>
            [
                new CustomPopupPlacement(
                    new Point(centeredX + offset.X, -popupSize.Height + padding.Bottom - gap + offset.Y),
                    PopupPrimaryAxis.Horizontal)
            ]
        };
    }

    private static bool IsAutoOrFiniteNonNegativeDouble(object? value)
    {
        // The first test only checks the type. NaN passes as "auto", while infinities and negative
        // numbers fail.
        return value is double == true &&
               (double.IsNaN((double)value!) ||
                (!double.IsInfinity((double)value!) && (double)value >= 0));
    }

    private static bool IsFiniteNonNegativeDouble(object? value)
    {
        return value is double == true &&
               !double.IsNaN((double)value!) &&
               !double.IsInfinity((double)value!) &&
               (double)value >= 0;
    }

    private static bool IsUnitDouble(object? value)
    {
        // Infinities fail the 0 to 1 range pattern, so this only needs a separate check for NaN.
        return value is double == true &&
               !double.IsNaN((double)value!) &&
               (double)value is >= 0 and <= 1;
    }

    private static bool IsFiniteNonNegativeThickness(object? value)
    {
        // Every side of the thickness must pass on its own, so a single negative or non-finite
        // side rejects the whole value.
        return value is Thickness thickness &&
               IsFiniteNonNegative(thickness.Left) &&
               IsFiniteNonNegative(thickness.Top) &&
               IsFiniteNonNegative(thickness.Right) &&
               IsFiniteNonNegative(thickness.Bottom);
    }

    private static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
    }
}
