/*
 * Hooks modal visibility into ModalMotion. The layer registers itself and turns motion on, and the
 * content calls a capture step just before it stops being visible.
 */
using System.Windows;
using System.Windows.Controls;
using Mivatro.Desktop;

namespace Mivatro.Desktop.Views;

internal sealed class ModalLayer : Grid
{
    static ModalLayer()
    {
        ModalMotion.RegisterVisibilityCapture(typeof(ModalLayer), typeof(Grid));
    }

    public ModalLayer()
    {
        ModalMotion.SetEnabled(this, true);
    }
}

internal sealed class ModalContent : Border
{
    static ModalContent()
    {
        VisibilityProperty.OverrideMetadata(
            typeof(ModalContent),
            new FrameworkPropertyMetadata(
                Visibility.Visible,
                null,
                coerceValueCallback: (d, value) =>
                {
                    // Coercion runs before the new value takes effect, so the content is still
                    // visible when the capture runs. The value is returned unchanged.
                    if (value is Visibility visibility
                        && visibility != Visibility.Visible
                        && ((ModalContent)d).IsVisible)
                    {
                        ModalMotion.CaptureBeforeContentHide(d);
                    }

                    return value;
                }));
    }
}
