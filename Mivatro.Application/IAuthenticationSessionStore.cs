/*
 * Contract for storing the session. By default LoadStateAsync wraps LoadAsync's result in an
 * AuthenticationState whose other arguments are all null or false. SaveStateAsync throws by
 * default, so a store that keeps richer state must override both.
 */
namespace Mivatro.Application;

public interface IAuthenticationSessionStore
{
    Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken);

    async Task<AuthenticationState> LoadStateAsync(CancellationToken cancellationToken) =>
        new(await LoadAsync(cancellationToken).ConfigureAwait(false), null, null, null, false, null, false, null, null);

    Task SaveAsync(AuthenticationSession session, CancellationToken cancellationToken);

    Task SaveStateAsync(AuthenticationState state, CancellationToken cancellationToken)
    {
        throw new NotSupportedException(
            "The authentication store does not support durable rotation.");
    }

    Task ClearAsync(CancellationToken cancellationToken);
}
