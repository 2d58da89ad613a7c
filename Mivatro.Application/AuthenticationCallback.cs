/*
 * Immutable record pairing an authentication provider with an authentication session.
 */
namespace Mivatro.Application;

public sealed record AuthenticationCallback(
    AuthenticationProvider Provider,
    AuthenticationSession Session);
