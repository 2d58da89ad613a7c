/*
 * A bordered overlay host that clips its child to rounded corners and reports itself to UI
 * Automation as a Group with its own class name.
 */
namespace Mivatro.Desktop.Views;

using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

internal sealed class AppOverlayPresenter : Border
{
    /// <summary>
    /// A static constructor runs once, before the first instance, so the ModalMotion registration
    /// covers every AppOverlayPresenter.
    /// </summary>
    static AppOverlayPresenter()
    {
        ModalMotion.RegisterVisibilityCapture(typeof(AppOverlayPresenter), typeof(Border));
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
        System.Windows.Size size = base.ArrangeOverride(finalSize);
        // Clipping needs ClipToBounds, a child and a positive top-left radius. Only TopLeft is
        // used for both radii, so CornerRadius 8,4,4,4 clips all four corners at 8. The clip is
        // rebuilt on each arrange from the child's RenderSize, so it follows resizes.
        if (ClipToBounds && Child is not null && CornerRadius.TopLeft > 0)
        {
            Child.Clip = new RectangleGeometry(
                new Rect(Child.RenderSize),
                CornerRadius.TopLeft,
                CornerRadius.TopLeft);
        }

        return size;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new AppOverlayPresenterAutomationPeer(this);
}

internal sealed class AppOverlayPresenterAutomationPeer(AppOverlayPresenter owner)
    : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
{
    protected override string GetClassNameCore() => nameof(AppOverlayPresenter);

    protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
        => System.Windows.Automation.Peers.AutomationControlType.Group;
}
