/*
 * Lists the actions a diagnostic record can name. Unspecified is pinned to 0, so an unset value
 * reads as Unspecified, and the trailing names reuse earlier values, so SignOut equals Logout and
 * Test equals Check.
 */
namespace Mivatro.Application;

public enum DiagnosticAction
{
    Unspecified = 0,
    Load,
    LoadMore,
    Search,
    Create,
    Update,
    Delete,
    Retry,
    Copy,
    Export,
    RetentionChange,
    AutoCapture,
    Import,
    Login,
    Logout,
    Restore,
    Refresh,
    Upgrade,
    Redeem,
    Invite,
    Check,
    Apply,
    Continue,
    Cancel,
    Reset,
    DismissOverlay,
    Open,
    DiagnosticCleanup,
    StateChange,
    SignOut = Logout,
    Read = Load,
    Query = Load,
    CreateInvite = Invite,
    OverlayDismiss = DismissOverlay,
    HistoryRetry = Retry,
    Test = Check
}
