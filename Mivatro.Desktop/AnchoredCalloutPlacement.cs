/*
 * Names the four sides of an anchor where a callout can be placed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;

namespace Mivatro.Desktop;

internal enum AnchoredCalloutPlacement
{
    Top,
    Bottom,
    Left,
    Right
}
