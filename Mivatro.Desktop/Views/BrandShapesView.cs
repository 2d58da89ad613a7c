/*
 * Defines the sidebar button styles as a plain enumeration numbered 0 through 3 in declaration
 * order.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Canvas = System.Windows.Controls.Canvas;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Mivatro.Desktop.Views;

/// <summary>
/// Visual styles a sidebar button can take.
/// </summary>
internal enum SidebarButtonKind
{
    /// <summary>
    /// Navigation has value 0, so an unassigned SidebarButtonKind holds it by default.
    /// </summary>
    Navigation,
    LightPill,
    DarkPill,
    Account
}
