/*
 * Turns an authentication callback URL into a provider and a new session. The URL must use the
 * expected scheme and host "auth", with no user info and the default port. Its path must name a
 * known provider, and the query must hold exactly one session parameter. That parameter's
 * base64url JSON envelope must report an authenticated login with usable tokens. Any failed check
 * returns false with a null callback instead of throwing. Expiry is counted from the clock at
 * parse time.
 */
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed class AuthenticationDeepLinkParser : IAuthenticationDeepLinkParser
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _expectedScheme;
    private readonly TimeProvider _timeProvider;

    public AuthenticationDeepLinkParser(string expectedScheme, TimeProvider? timeProvider = null)
    {
        // Rejects empty or malformed scheme names, such as ones starting with a digit.
        if (!Uri.CheckSchemeName(expectedScheme))
            throw new ArgumentException("The authentication URL scheme is invalid.", nameof(expectedScheme));
        _expectedScheme = expectedScheme;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public bool TryParse(string value, out AuthenticationCallback? callback)
    {
        callback = null;
        // Checks short-circuit in order; the session value is decoded only after the URL shape and
        // provider pass.
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, _expectedScheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "auth", StringComparison.Ordinal)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || !TryGetProvider(uri.AbsolutePath, out var provider)
            || !TryGetSingleSessionValue(uri.Query, out var encodedSession)
            || !TryDecodeBase64Url(encodedSession, out var sessionBytes))
            return false;

        try
        {
            var envelope = JsonSerializer.Deserialize<AuthenticationCallbackEnvelopeDto>(sessionBytes, JsonOptions);
            // The login state must equal "authenticated" exactly, case included.
            if (envelope is null
                || !string.Equals(envelope.LoginState, "authenticated", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(envelope.AccessToken)
                || string.IsNullOrWhiteSpace(envelope.RefreshToken)
                || !double.IsFinite(envelope.ExpiresIn)
                || envelope.ExpiresIn <= 0
                || envelope.User is null)
                return false;
            var user = envelope.User.ToModel();
            var session = new AuthenticationSession(
                user,
                envelope.AccessToken,
                envelope.RefreshToken,
                _timeProvider.GetUtcNow().AddSeconds(envelope.ExpiresIn));
            callback = new AuthenticationCallback(provider, session);
            return true;
        }
        catch (Exception exception)
            when (exception is JsonException or InvalidDataException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match, so "/Google/callback" or a trailing slash fails.
    /// </summary>
    private static bool TryGetProvider(string path, out AuthenticationProvider provider)
    {
        switch (path)
        {
            case "/google/callback":
                provider = AuthenticationProvider.Google;
                return true;
            case "/apple/callback":
                provider = AuthenticationProvider.Apple;
                return true;
            case "/email/callback":
                provider = AuthenticationProvider.Email;
                return true;
            default:
                provider = default;
                return false;
        }
    }

    /// <summary>
    /// "?session=abc&amp;x=1" yields "abc". A repeated session, or a bare "session" without "=",
    /// fails. Names are percent-decoded before comparison, so an encoded name still counts.
    /// </summary>
    private static bool TryGetSingleSessionValue(string query, out string value)
    {
        value = string.Empty;
        var count = 0;
        foreach (var parameter in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = parameter.IndexOf('=');
            var rawName = separator >= 0 ? parameter[..separator] : parameter;
            string name;
            try { name = Uri.UnescapeDataString(rawName); }
            catch (UriFormatException) { return false; }
            if (!string.Equals(name, "session", StringComparison.Ordinal))
                continue;
            count++;
            if (count != 1 || separator < 0)
                return false;
            // Only percent escapes are decoded; a "+" stays a "+".
            try { value = Uri.UnescapeDataString(parameter[(separator + 1)..]); }
            catch (UriFormatException) { return false; }
        }
        return count == 1;
    }

    private static bool TryDecodeBase64Url(string value, out byte[] payload)
    {
        payload = [];
        // Allows only base64url characters and "=" padding.
        if (value.Length == 0
            || value.Any(static character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_' and not '='))
            return false;
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 cannot come from valid base64. A 6-character value has remainder 2 and
        // gains "==".
        var remainder = base64.Length % 4;
        if (remainder == 1)
            return false;
        if (remainder > 0)
            base64 += new string('=', 4 - remainder);
        try
        {
            payload = Convert.FromBase64String(base64);
            // A value that decodes to zero bytes is rejected.
            return payload.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
