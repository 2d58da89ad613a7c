/*
 * Lists the stages of browser sign-in, ending in success or failure.
 */
namespace Mivatro.Desktop;

internal enum BrowserAuthenticationPhase
{
    Idle,
    OpeningBrowser,
    WaitingForCallback,
    Authenticated,
    FailedUnableToOpenSignIn,
    FailedGeneric
}
