/*
 * Request and response bodies for token refresh, logout and the sign-in callback, all using
 * snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Mivatro.Infrastructure;

internal sealed record RefreshTokenRequestDto
{
    /// <summary>
    /// The required modifier forces callers to set the token when building the request.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}

internal sealed record AuthenticationCallbackEnvelopeDto
{
    /// <summary>
    /// No property in this record is required, so a missing key deserializes as null, or as zero
    /// for ExpiresIn.
    /// </summary>
    [JsonPropertyName("login_state")]
    public string LoginState { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("expires_in")]
    public double ExpiresIn { get; init; }

    [JsonPropertyName("user")]
    public AuthenticatedUserDto User { get; init; }
}

internal sealed record RefreshTokenResponseDto
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("expires_in")]
    public double ExpiresIn { get; init; }
}

internal sealed record LogoutRequestDto
{
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}
