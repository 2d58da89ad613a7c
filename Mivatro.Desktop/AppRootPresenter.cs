/*
 * A plain content host that UI Automation sees as a Group with the class name AppRootPresenter, in
 * place of the peer that ContentControl would otherwise create.
 */
namespace Mivatro.Desktop;

using System.Windows.Automation.Peers;
using System.Windows.Controls;

internal sealed class AppRootPresenter : ContentControl
{
    protected override AutomationPeer OnCreateAutomationPeer()
        => new AppRootPresenterAutomationPeer(this);
}

internal sealed class AppRootPresenterAutomationPeer(AppRootPresenter owner)
    : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
{
    protected override string GetClassNameCore() => nameof(AppRootPresenter);

    protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
        => System.Windows.Automation.Peers.AutomationControlType.Group;
}
