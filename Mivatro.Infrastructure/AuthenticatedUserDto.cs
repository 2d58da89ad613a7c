/*
 * Converts between the application's AuthenticatedUser and a snake_case JSON shape, in both
 * directions. FromModel copies the fields and turns the provider enum into a lowercase string.
 * ToModel checks the deserialized values and turns the string back into the enum. Both switches
 * must list the same four names for a value to round-trip.
 */
using System.Text.Json.Serialization;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal sealed record AuthenticatedUserDto
{
    /// <summary>
    /// JsonRequired makes deserialization fail when the key is absent. For the nullable properties
    /// below, a key that is present with a null value still passes.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; }

    [JsonPropertyName("email")]
    [JsonRequired]
    public string Email { get; init; }

    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; }

    /// <summary>
    /// This is the only property without JsonRequired, so the key may be missing, which leaves it
    /// null.
    /// </summary>
    [JsonPropertyName("avatar_url")]
    public Uri? AvatarUrl { get; init; }

    [JsonPropertyName("locale")]
    [JsonRequired]
    public string Locale { get; init; }

    [JsonPropertyName("timezone")]
    [JsonRequired]
    public string Timezone { get; init; }

    [JsonPropertyName("onboarding_completed_at")]
    [JsonRequired]
    public DateTimeOffset? OnboardingCompletedAt { get; init; }

    [JsonPropertyName("last_login_at")]
    [JsonRequired]
    public DateTimeOffset? LastLoginAt { get; init; }

    [JsonPropertyName("auth_provider")]
    [JsonRequired]
    public string AuthProvider { get; init; }

    [JsonPropertyName("email_verified")]
    [JsonRequired]
    public bool? EmailVerified { get; init; }

    public static AuthenticatedUserDto FromModel(AuthenticatedUser user)
    {
        return new AuthenticatedUserDto
        {
            Id = user.Id,
            Email = user.Email,
            Name = user.Name,
            AvatarUrl = user.AvatarUrl,
            Locale = user.Locale,
            Timezone = user.Timezone,
            OnboardingCompletedAt = user.OnboardingCompletedAt,
            LastLoginAt = user.LastLoginAt,
            AuthProvider = user.AuthProvider switch
            {
                UserAuthenticationProvider.Email => "email",
                UserAuthenticationProvider.Google => "google",
                UserAuthenticationProvider.Apple => "apple",
                UserAuthenticationProvider.Hybrid => "hybrid",
                _ => throw new InvalidDataException("The authentication provider is invalid."),
            },
            EmailVerified = user.EmailVerified,
        };
    }

    public AuthenticatedUser ToModel()
    {
        // Only these three are checked here, so Email, Locale and Timezone pass through even if
        // null. A JSON null for email_verified gets past deserialization and is rejected at this
        // point.
        if (string.IsNullOrWhiteSpace(Id)
            || Name is null
            || EmailVerified is null)
        {
            throw new InvalidDataException("The authenticated user is incomplete.");
        }

        // Matching is exact and case-sensitive, so "Google" throws.
        var authProvider = AuthProvider switch
        {
            "email" => UserAuthenticationProvider.Email,
            "google" => UserAuthenticationProvider.Google,
            "apple" => UserAuthenticationProvider.Apple,
            "hybrid" => UserAuthenticationProvider.Hybrid,
            _ => throw new InvalidDataException("The authentication provider is invalid."),
        };

        return new AuthenticatedUser(
            Id,
            Email,
            Name,
            AvatarUrl,
            Locale,
            Timezone,
            OnboardingCompletedAt,
            LastLoginAt,
            authProvider,
            EmailVerified.Value
        );
    }
}
