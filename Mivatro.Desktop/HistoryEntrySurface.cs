using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Mivatro.Desktop;

/// <summary>
/// Groups one complete history item for assistive-technology navigation.
/// </summary>
internal sealed class HistoryEntrySurface : Border
{
    /// <summary>
    /// Giving the border its own peer makes the whole history item one node that assistive
    /// technology can navigate to, instead of loose child elements.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new FrameworkElementAutomationPeer(this);
    }
}
