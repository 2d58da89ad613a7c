/*
 * Applies a recording indicator position chosen in settings; the single Apply method is the only
 * entry point and takes a RecordingIndicatorPosition value from the application layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mivatro.Application;
using SystemColors = System.Windows.SystemColors;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingBitmap = System.Drawing.Bitmap;

namespace Mivatro.Desktop;

internal interface ISettingsIslandPositionPreferenceController
{
    void Apply(RecordingIndicatorPosition position);
}
