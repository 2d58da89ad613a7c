/*
 * Immutable records for a signed-in user's profile, a session's tokens and expiry, and a binding
 * that pairs a user id with an account epoch and a cancellation token.
 */
using System;

namespace Mivatro.Application;

public sealed record AuthenticatedUser(
    string Id,
    string Email,
    string Name,
    Uri? AvatarUrl,
    string Locale,
    string Timezone,
    DateTimeOffset? OnboardingCompletedAt,
    DateTimeOffset? LastLoginAt,
    UserAuthenticationProvider AuthProvider,
    bool EmailVerified);

public sealed record AuthenticationSession(
    AuthenticatedUser User,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt);

public sealed record AuthenticationAccountBinding(
    string UserId,
    long AccountEpoch,
    System.Threading.CancellationToken LifetimeCancellation);
