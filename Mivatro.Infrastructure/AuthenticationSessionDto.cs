/*
 * Holds a user, its token pair and an absolute expiry as a JSON record. It converts to and from
 * AuthenticationSession through the nested user DTO's own mappings.
 */
using System.Text.Json.Serialization;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal sealed record AuthenticationSessionDto
{
    [JsonPropertyName("user")]
    public AuthenticatedUserDto User { get; init; } = null!;

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = null!;

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; } = null!;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    public static AuthenticationSessionDto FromModel(AuthenticationSession session)
    {
        return new AuthenticationSessionDto
        {
            User = AuthenticatedUserDto.FromModel(session.User),
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ExpiresAt = session.ExpiresAt,
        };
    }

    public AuthenticationSession ToModel()
    {
        if (User is null
            || string.IsNullOrWhiteSpace(AccessToken)
            || string.IsNullOrWhiteSpace(RefreshToken)
            || ExpiresAt == default)
        {
            throw new InvalidDataException("The authentication session is incomplete.");
        }

        // User.ToModel applies its own checks, so an incomplete user also throws
        // InvalidDataException here.
        return new AuthenticationSession(User.ToModel(), AccessToken, RefreshToken, ExpiresAt);
    }
}
