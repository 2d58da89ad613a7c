/*
 * Reads the current session, starts browser sign-in for a provider, and signs out.
 */
namespace Mivatro.Application;

public interface IAuthenticationService
{
    /// <summary>
    /// The nullable result means a session may be absent.
    /// </summary>
    Task<AuthenticationSession?> GetCurrentSessionAsync(CancellationToken cancellationToken);

    Task<AuthenticationResult> AuthenticateInBrowserAsync(
        AuthenticationProvider provider,
        CancellationToken cancellationToken);

    Task SignOutAsync(CancellationToken cancellationToken);
}
