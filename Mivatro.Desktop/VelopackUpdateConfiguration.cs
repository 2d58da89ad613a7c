/*
 * Reads the update feed address from configuration and accepts only an absolute http or https URL,
 * after trimming. It also makes sure the address ends with a slash. A missing or invalid value
 * makes TryFrom return false and makes From throw InvalidOperationException.
 */
using Microsoft.Extensions.Configuration;

namespace Mivatro.Desktop;

internal sealed record VelopackUpdateConfiguration(Uri FeedUri)
{
    internal const string FeedUrlKey = "Mivatro:Updates:FeedUrl";

    internal static VelopackUpdateConfiguration From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return TryFrom(configuration, out var result)
            ? result!
            : throw new InvalidOperationException("Mivatro:Updates:FeedUrl must be an absolute HTTP or HTTPS URL.");
    }

    internal static bool TryFrom(IConfiguration configuration, out VelopackUpdateConfiguration? result)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (!Uri.TryCreate(configuration[FeedUrlKey]?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            result = null;
            return false;
        }

        // With the trailing slash, relative names resolve inside the feed folder; without it,
        // resolving against ".../releases" would replace "releases" rather than append to it.
        if (!uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
        {
            uri = new Uri($"{uri.AbsoluteUri}/",
                UriKind.Absolute);
        }

        result = new VelopackUpdateConfiguration(uri);
        return true;
    }
}
