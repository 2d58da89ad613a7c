/*
 * Builds the desktop sign-in settings from the Mivatro:Authentication section, using defaults for
 * blank values and throwing InvalidOperationException for malformed ones.
 */
using Microsoft.Extensions.Configuration;

namespace Mivatro.Desktop;

internal sealed record DesktopAuthenticationConfiguration(
    Uri ApiBaseUri,
    Uri WebBaseUri,
    string CallbackScheme)
{
    private static readonly Uri DefaultBaseUri = new("https://mivatro.io/");

    internal static DesktopAuthenticationConfiguration From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Mivatro:Authentication");
        var apiBaseUri = ReadWebUri(section["ApiBaseUrl"], DefaultBaseUri, "ApiBaseUrl");
        var webBaseUri = ReadWebUri(section["WebBaseUrl"], Origin(apiBaseUri), "WebBaseUrl");
        var callbackScheme = section["CallbackScheme"]?.Trim();
        // A missing or blank scheme, after trimming, falls back to "mivatro"; any other value must
        // still pass Uri.CheckSchemeName.
        callbackScheme = string.IsNullOrEmpty(callbackScheme) ? "mivatro" : callbackScheme;
        if (!Uri.CheckSchemeName(callbackScheme))
            throw new InvalidOperationException("Mivatro:Authentication:CallbackScheme is invalid.");
        return new DesktopAuthenticationConfiguration(apiBaseUri, webBaseUri, callbackScheme);
    }

    private static Uri ReadWebUri(string? value, Uri fallback, string settingName)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Accepts only absolute http or https addresses with no user-info part; any other
        // non-blank value throws rather than falling back to the default.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException(
                $"Mivatro:Authentication:{settingName} is invalid.");
        return uri;
    }

    private static Uri Origin(Uri uri) => new UriBuilder(uri)
    {
        Path = "/",
        Query = string.Empty,
        Fragment = string.Empty
    }.Uri;
}
