/*
 * Holds the island's panel control, a `Shape` that draws the island background, and a record that
 * sizes the recovery card. The background is either a floating rounded rectangle or a card
 * attached to the top edge, whose top corners flare out to full width above an inset body. Its
 * curve sizes come from the height through smoothstep interpolation. The presentation geometry is
 * cut to the revealed clip from `VoiceIslandSurfacePresentationPolicy`, but it keeps the metrics
 * of the full height, so curves do not resize during a reveal. The recovery layout measures text
 * with `FormattedText` in Inter, writes sizes back into the actions array and chooses a row or a
 * stack.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Mivatro.Application;
using Mivatro.Domain;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Button = System.Windows.Controls.Button;
using DockPanel = System.Windows.Controls.DockPanel;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using ListViewItem = System.Windows.Controls.ListViewItem;

namespace Mivatro.Desktop;

/// <summary>The island's content, hosted by VoiceIslandWindow.</summary>
internal partial class VoiceIslandPanel : UserControl
{
    public VoiceIslandPanel() => InitializeComponent();
}

/// <summary>Stable Islands voice background: one attached top card.</summary>
internal sealed class VoiceIslandBackgroundShape : Shape
{
    /// <summary>
    /// Defaults to true. A change both re-renders and re-measures, since the geometry depends on
    /// it.
    /// </summary>
    public static readonly DependencyProperty IsFloatingProperty = DependencyProperty.Register(
        nameof(IsFloating), typeof(bool), typeof(VoiceIslandBackgroundShape), new FrameworkPropertyMetadata(
            true,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public bool IsFloating
    {
        get => (bool)GetValue(IsFloatingProperty);
        set => SetValue(IsFloatingProperty, value);
    }

    /// <summary>
    /// An explicit `Width`/`Height` is preferred over `RenderSize`, so an auto-sized (NaN)
    /// dimension falls back to the laid-out size.
    /// </summary>
    protected override Geometry DefiningGeometry =>
        CreateStableGeometry(Width, Height, RenderSize.Width, RenderSize.Height, IsFloating);

    internal static Geometry CreateStableGeometry(
        double width,
        double height,
        double renderWidth,
        double renderHeight,
        bool isFloating)
    {
        var stableWidth = CurrentDimension(width, renderWidth);
        var stableHeight = CurrentDimension(height, renderHeight);
        // If either dimension is still non-finite or not positive, for example before layout,
        // nothing is drawn.
        return double.IsFinite(stableWidth) && double.IsFinite(stableHeight) &&
               stableWidth > 0 && stableHeight > 0
            ? CreateGeometry(stableWidth, stableHeight, isFloating)
            : Geometry.Empty;
    }

    private static double CurrentDimension(double dimension, double fallback) =>
        double.IsFinite(dimension) && dimension > 0 ? dimension : fallback;

    internal static Geometry CreatePresentationGeometry(
        double width,
        double height,
        double revealProgress,
        bool isFloating)
    {
        var visibleClip = VoiceIslandSurfacePresentationPolicy.VisibleClip(
            width,
            height,
            revealProgress,
            isFloating);
        // A clip with no visible area, such as at zero reveal progress, draws nothing.
        if (visibleClip.IsEmpty || visibleClip.Width <= 0 || visibleClip.Height <= 0)
        {
            return Geometry.Empty;
        }

        if (isFloating)
        {
            // The radius is capped at 20 and at half the clip height. For example, a 30-high clip
            // gets radius 15, which makes it pill-shaped.
            var floatingRadius = Math.Min(20.0, visibleClip.Height / 2.0);
            return new RectangleGeometry(visibleClip, floatingRadius, floatingRadius);
        }

        // The full height, not the clip height, drives the metrics, so the corner and inset sizes
        // stay fixed while the clip grows.
        return CreateAttachedTopGeometry(visibleClip.Width, visibleClip.Height, height);
    }

    private static Geometry CreateGeometry(double width, double height, bool isFloating)
    {
        return isFloating ? CreateFloatingGeometry(width, height) : CreateAttachedTopGeometry(width, height, height);
    }

    private static Geometry CreateFloatingGeometry(double width, double height)
    {
        var visibleRect = VoiceIslandSurfacePresentationPolicy.VisibleSurfaceRect(width, height, isFloating: true);
        var radius = Math.Min(20.0, visibleRect.Height / 2.0);
        return new RectangleGeometry(visibleRect, radius, radius);
    }

    /// <summary>
    /// The path starts top-left and runs the full width along the top. It curves inward by
    /// `sideInset` into the right side, goes down, rounds the bottom-right corner, crosses the
    /// bottom, rounds bottom-left and curves back out to the origin. Control points at 0.28 and
    /// 0.45 of each radius set how tight the curves are.
    /// </summary>
    private static Geometry CreateAttachedTopGeometry(double width, double height, double metricsHeight)
    {
        var metrics = VoiceIslandBackgroundMetrics.ForHeight(metricsHeight);
        // These caps keep the curves inside small shapes: the inset is at most a third of the
        // width, and each radius at most half the height.
        var sideInset = Math.Min(metrics.SideInset, width / 3);
        var topRadius = Math.Min(metrics.TopJoinRadius, height / 2);
        var bottomRadius = Math.Min(metrics.BottomRadius, height / 2);
        var bottomY = height;
        var sideTop = Math.Max(0, bottomY - bottomRadius);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width, 0), isStroked: true, isSmoothJoin: false);
            context.BezierTo(
                new Point(width - topRadius * 0.28, 0),
                new Point(width - sideInset, topRadius * 0.28),
                new Point(width - sideInset, topRadius),
                isStroked: true,
                isSmoothJoin: true);
            context.LineTo(new Point(width - sideInset, sideTop), isStroked: true, isSmoothJoin: false);
            context.BezierTo(
                new Point(width - sideInset, bottomY - bottomRadius * 0.45),
                new Point(width - sideInset - bottomRadius * 0.45, bottomY),
                new Point(width - sideInset - bottomRadius, bottomY),
                isStroked: true,
                isSmoothJoin: true);
            context.LineTo(new Point(sideInset + bottomRadius, bottomY), isStroked: true, isSmoothJoin: false);
            context.BezierTo(
                new Point(sideInset + bottomRadius * 0.45, bottomY),
                new Point(sideInset, bottomY - bottomRadius * 0.45),
                new Point(sideInset, sideTop),
                isStroked: true,
                isSmoothJoin: true);
            context.LineTo(new Point(sideInset, topRadius), isStroked: true, isSmoothJoin: false);
            context.BezierTo(
                new Point(sideInset, topRadius * 0.28),
                new Point(topRadius * 0.28, 0),
                new Point(0, 0),
                isStroked: true,
                isSmoothJoin: true);
        }

        // Freezing makes the geometry immutable, so it can be shared and needs no change tracking.
        geometry.Freeze();
        return geometry;
    }

    private readonly record struct VoiceIslandBackgroundMetrics(
        double SideInset,
        double TopJoinRadius,
        double BottomRadius)
    {
        internal static VoiceIslandBackgroundMetrics ForHeight(double height)
        {
            // At height 32 or less, progress is 0, giving (7, 7, 10). At 82 or more, it is 1,
            // giving (16, 16, 24). At height 57, progress is (57-32)/50 = 0.5, which smoothstep
            // keeps at 0.5, giving inset 11.5, top radius 11.5 and bottom radius 17.
            var progress = SmoothProgress(Math.Clamp((height - 32) / (82 - 32), 0, 1));
            return new VoiceIslandBackgroundMetrics(
                Interpolate(7, 16, progress),
                Interpolate(7, 16, progress),
                Interpolate(10, 24, progress));
        }

        private static double Interpolate(double start, double end, double progress) =>
            start + ((end - start) * progress);

        /// <summary>
        /// Smoothstep, 3p²−2p³, flattens the change near both ends of the range.
        /// </summary>
        private static double SmoothProgress(double progress) => progress * progress * (3 - (2 * progress));
    }
}

/// <summary>Recovery card layout, measured from its text and actions.</summary>
internal sealed record VoiceIslandRecoveryLayout(double TitleHeight, double DetailHeight,
    Orientation Orientation, double Height)
{
    internal const double MaximumHeight = 537;
    private const double ContentWidth = 304;
    private const double TitleTextWidth = 193;
    private static readonly FontFamily Inter =
        new("pack://application:,,,/Mivatro;component/Assets/Fonts/#Inter");

    /// <summary>
    /// Rewrites the caller's actions array in place, setting `IsPrimary`, `Width`, `Height` and
    /// `Margin` for each entry, as well as returning the card measurements.
    /// </summary>
    internal static VoiceIslandRecoveryLayout Fit(
        IslandVoiceRecoveryContent content,
        string title,
        string? detail,
        bool expanded,
        VoiceIslandActionView[] actions,
        CultureInfo culture)
    {
        // Measures text in the given culture, and right-to-left cultures flow right to left. The
        // brush does not affect the measured size.
        FormattedText Label(string text, double size, FontWeight weight, double lineHeight) => new(
            text, culture,
            culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(Inter, System.Windows.FontStyles.Normal, weight, System.Windows.FontStretches.Normal),
            size, System.Windows.Media.Brushes.White, 1.0
        )
        { LineHeight = lineHeight };
        var measuredTitle = Label(title, 13, System.Windows.FontWeights.Medium, 18);
        measuredTitle.MaxTextWidth = TitleTextWidth;
        // The title wraps at 193 and takes at least 28.
        var titleHeight = Math.Max(Math.Ceiling(measuredTitle.Height), 28);
        var detailHeight = 0.0;
        if (detail is not null)
        {
            var measured = Label(detail, 12, System.Windows.FontWeights.Normal, 16);
            measured.MaxTextWidth = ContentWidth;
            detailHeight = Math.Ceiling(measured.Height);
        }
        // The height is 40 above the title, a 3 gap plus the detail if any, and 14 below. A
        // one-line title with no detail gives 40 + 28 + 14 = 82. Expanding adds 168.
        var height = 40 + titleHeight + (detail is null ? 0 : 3 + detailHeight) + 14;
        if (expanded) height += 168;
        var wideRequired = 0.0;
        var narrowRequired = 0.0;
        for (var index = 0; index < actions.Length; index++)
        {
            var primary = index == 0;
            // The first action is primary, with 10 padding per side. The others get 4.
            var horizontalIndent = primary ? 10 * 2 : 4 * 2;
            var measured = Label(actions[index].Text, 12,
                primary ? System.Windows.FontWeights.Medium : System.Windows.FontWeights.Normal, 16);
            // The width is the text width plus padding, capped at 304. The text is then wrapped to
            // that width minus the padding, so a long label grows taller instead of wider.
            var width = Math.Min(ContentWidth,
                Math.Ceiling(measured.WidthIncludingTrailingWhitespace) + horizontalIndent);
            measured.MaxTextWidth = Math.Max(1, width - horizontalIndent);
            // Each action is its text height plus 10 of vertical padding, and at least 28.
            var actionHeight = Math.Max(Math.Ceiling(measured.Height) + 5 * 2, 28);
            actions[index] = actions[index] with
            {
                IsPrimary = primary,
                Width = width,
                Height = actionHeight
            };
            // The row width adds a 12 gap before each non-primary action. The stack height adds a
            // 6 gap.
            wideRequired += width + (primary ? 0 : 12);
            narrowRequired += actionHeight + (primary ? 0 : 6);
        }
        // Actions stack when the row exceeds 304. For example, widths 120, 100 and 90 need 120 +
        // 112 + 102 = 334, so they stack vertically.
        var stacked = wideRequired > ContentWidth;
        for (var index = 1; index < actions.Length; index++)
        {
            actions[index] = actions[index] with
            {
                Margin = stacked
                    ? new Thickness(0, 6, 0, 0)
                    : new Thickness(12, 0, 0, 0)
            };
        }
        // After an 8 gap, a row adds its tallest action, while a stack adds the summed heights.
        if (actions.Length > 0) height += 8 + (stacked ? narrowRequired : actions.Max(action => action.Height));
        // The smaller 82 floor applies only to brief-result or processing cards with no actions.
        // All other cards are at least 127 tall.
        var minimumHeight = (content.IsBriefResult || content.IsProcessing)
            && actions.Length == 0 ? 82.0 : 127.0;
        return new VoiceIslandRecoveryLayout(titleHeight, detailHeight,
            stacked ? Orientation.Vertical : Orientation.Horizontal, Math.Max(height, minimumHeight));
    }
}
