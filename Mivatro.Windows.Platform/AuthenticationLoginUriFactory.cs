/*
 * Builds the browser URL that starts a sign-in with a given provider on the web site. The
 * constructor checks the base URL and the callback scheme. Create picks the provider's path
 * segment, draws a new intent id and builds a query with the platform, return target, instance id
 * and any optional attribution fields. For Google and Apple the return target is a web success
 * page that carries the app callback in its own return_to. For Email the return target is the
 * callback itself. The intent id is returned together with the URI.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

public sealed record AuthenticationLoginContext(
    string AppInstanceId,
    string? AttributionSessionId = null,
    string? ReferralCode = null,
    string? DeviceId = null);

public sealed record AuthenticationLoginAttempt(
    AuthenticationProvider Provider,
    Uri BrowserUri,
    string AuthenticationIntentId);

public sealed class AuthenticationLoginUriFactory
{
    private readonly Uri _webBaseUri;
    private readonly string _callbackScheme;
    private readonly Func<Guid> _intentIdProvider;

    public AuthenticationLoginUriFactory(
        Uri webBaseUri,
        string callbackScheme,
        Func<Guid>? intentIdProvider = null)
    {
        ArgumentNullException.ThrowIfNull(webBaseUri);
        // Only absolute http or https URLs with no user info are accepted.
        if (!webBaseUri.IsAbsoluteUri ||
            webBaseUri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(webBaseUri.UserInfo))
        {
            throw new ArgumentException("The Web base URL is invalid.", nameof(webBaseUri));
        }

        if (!Uri.CheckSchemeName(callbackScheme))
        {
            throw new ArgumentException("The callback URL scheme is invalid.", nameof(callbackScheme));
        }

        _webBaseUri = webBaseUri;
        _callbackScheme = callbackScheme;
        // Passing a provider fixes the intent id; without one, each Create call gets a new random
        // GUID.
        _intentIdProvider = intentIdProvider ?? Guid.NewGuid;
    }

    public AuthenticationLoginAttempt Create(
        AuthenticationProvider provider,
        AuthenticationLoginContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(context.AppInstanceId);

        var providerPath = provider switch
        {
            AuthenticationProvider.Google => "google",
            AuthenticationProvider.Apple => "apple",
            AuthenticationProvider.Email => "email",
            _ => throw new ArgumentOutOfRangeException(nameof(provider))
        };
        // The "D" format is the hyphenated form without braces.
        var intentId = _intentIdProvider().ToString("D");
        var callbackUri = $"{_callbackScheme}://auth/{providerPath}/callback";
        // For non-email providers, return_to holds a full escaped web URI whose own query holds
        // the escaped callback.
        var returnUri = provider == AuthenticationProvider.Email
            ? callbackUri
            : BuildSuccessUri(callbackUri).AbsoluteUri;

        var query = new List<KeyValuePair<string, string>>
        {
            new("platform", "windows"),
            new("return_to", returnUri),
            new("app_instance_id", context.AppInstanceId),
            new("auth_intent_id", intentId)
        };

        // Null or empty values are left out instead of being sent as empty parameters.
        AddOptional(query, "attribution_session_id", context.AttributionSessionId);
        AddOptional(query, "referral_code", context.ReferralCode);
        AddOptional(query, "device_id", context.DeviceId);

        var path = $"login/{providerPath}/";
        return new AuthenticationLoginAttempt(provider, BuildWebUri(path, query), intentId);
    }

    private Uri BuildSuccessUri(string callbackUri)
    {
        return BuildWebUri(
            "login/app/success/",
            [new KeyValuePair<string, string>("return_to", callbackUri)]);
    }

    private Uri BuildWebUri(
        string relativePath,
        IReadOnlyList<KeyValuePair<string, string>> query)
    {
        // Host, scheme and port come from the base URL; any query on it is replaced and any
        // fragment is cleared.
        var builder = new UriBuilder(_webBaseUri)
        {
            Path = JoinPath(_webBaseUri.AbsolutePath, relativePath),
            Query = string.Join("&", query.Select(pair =>
                $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}")),
            Fragment = string.Empty
        };
        return builder.Uri;
    }

    private static string JoinPath(string basePath, string relativePath)
    {
        var baseSegment = basePath.Trim('/');
        var relativeSegment = relativePath.Trim('/');
        // For example, base "/app/" with "login/google/" gives "/app/login/google/"; a root base
        // "/" gives "/login/google/" because the empty segment is filtered out.
        return "/" + string.Join("/", new[] { baseSegment, relativeSegment }
            .Where(value => value.Length > 0)) + "/";
    }

    private static void AddOptional(
        ICollection<KeyValuePair<string, string>> query,
        string name,
        string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            query.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
