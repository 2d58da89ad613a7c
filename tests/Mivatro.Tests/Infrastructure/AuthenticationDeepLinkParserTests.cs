using System.Text;
using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Infrastructure;

public sealed class AuthenticationDeepLinkParserTests
{
    private const string User = """{"id":"u-1","email":"ada@example.com","name":"Ada","avatar_url":null,"locale":"en-US","timezone":"UTC","onboarding_completed_at":null,"last_login_at":null,"auth_provider":"google","email_verified":true}""";

    /// <summary>
    /// Encodes base64url without padding: '=' is trimmed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Session(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Envelope(string loginState = "authenticated") =>
        $$"""{"login_state":"{{loginState}}","access_token":"a-1","refresh_token":"r-1","expires_in":3600,"user":{{User}}}""";

    [Fact]
    public void ValidCallbackYieldsTheSignedInSession()
    {
        // Only the scheme given to the constructor is accepted.
        Assert.True(new AuthenticationDeepLinkParser("mivatro").TryParse($"mivatro://auth/google/callback?session={Session(Envelope())}", out var callback));
        Assert.Equal((AuthenticationProvider.Google, "u-1", "a-1", "r-1"),
            (callback!.Provider, callback.Session.User.Id, callback.Session.AccessToken, callback.Session.RefreshToken));
    }

    [Theory]
    [InlineData("evil://auth/google/callback?session={0}")]
    [InlineData("mivatro://auth/github/callback?session={0}")]
    [InlineData("mivatro://auth/google/callback?session={0}&session={0}")]
    [InlineData("mivatro://auth/google/callback?session={1}")]
    public void ForgedCallbackIsRefused(string link)
    {
        // The cases are a wrong scheme, an unsupported provider, a repeated session parameter, and
        // a session whose login_state is "pending".
        var forged = string.Format(link, Session(Envelope()), Session(Envelope("pending")));
        Assert.False(new AuthenticationDeepLinkParser("mivatro").TryParse(forged, out var callback));
        Assert.Null(callback);
    }
}
