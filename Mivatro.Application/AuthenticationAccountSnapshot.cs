/*
 * Immutable record pairing an account epoch counter with the possibly null bound account.
 */
namespace Mivatro.Application;

public sealed record AuthenticationAccountSnapshot(
    long AccountEpoch,
    AuthenticationAccountBinding? AuthenticatedAccount);
