using Microsoft.Extensions.Configuration;

namespace Mivatro.Desktop;

internal sealed class DesktopApplicationName
{
    private const string ConfigurationKey = "Mivatro:ApplicationName";
    private readonly string? configuredName;

    public DesktopApplicationName(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        configuredName = configuration[ConfigurationKey];
    }

    private DesktopApplicationName()
    {
    }

    /// <summary>
    /// A missing, empty or whitespace-only setting falls back to "Mivatro".
    /// </summary>
    internal string Value => string.IsNullOrWhiteSpace(configuredName) ? "Mivatro" : configuredName;

    /// <summary>
    /// Built without configuration, so Value always returns "Mivatro".
    /// </summary>
    internal static DesktopApplicationName Default { get; } = new();
}
