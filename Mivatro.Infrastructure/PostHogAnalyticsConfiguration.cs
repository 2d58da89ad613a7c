namespace Mivatro.Infrastructure;

/// <summary>Where analytics go; sending is enabled only with an absolute http(s) host and a project token.</summary>
public sealed record PostHogAnalyticsConfiguration(Uri? Host, string? ProjectToken)
{
    public bool IsEnabled => Host is not null && !string.IsNullOrWhiteSpace(ProjectToken);

    public static PostHogAnalyticsConfiguration From(string? host, string? projectToken)
    {
        var uri = Uri.TryCreate(host?.Trim(), UriKind.Absolute, out var parsed)
            && parsed.Scheme is "https" or "http" ? parsed : null;
        return new PostHogAnalyticsConfiguration(uri, string.IsNullOrWhiteSpace(projectToken) ? null : projectToken.Trim());
    }
}
