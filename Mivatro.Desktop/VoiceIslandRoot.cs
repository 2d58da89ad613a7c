using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Mivatro.Desktop;

/// <summary>
/// Root of the island's content. It is a polite live region, so a changed island state is read
/// out by screen readers.
/// </summary>
internal sealed class VoiceIslandRoot : Grid
{
    public VoiceIslandRoot()
    {
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    internal void RaiseSemanticStateChanged()
    {
        var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
