/*
 * Contracts for parsing and handling authentication callbacks.
 */
namespace Mivatro.Application;

public interface IAuthenticationCallbackHandler
{
    Task<bool> HandleAsync(AuthenticationCallback callback, CancellationToken cancellationToken);
}

public interface IAuthenticationDeepLinkParser
{
    /// <summary>
    /// The out value must be assigned on every path, even when returning false.
    /// </summary>
    bool TryParse(string value, out AuthenticationCallback callback);
}
