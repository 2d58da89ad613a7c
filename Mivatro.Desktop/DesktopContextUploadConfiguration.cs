/*
 * Reads the confirmed API base URLs for context upload, returning ContextUploadPolicy.Unconfirmed
 * unless Mivatro:ContextUpload:Enabled parses as true. The list must be array-shaped, with keys 0,
 * 1, 2 and so on and plain string values. Any other shape yields a one-entry list holding
 * "invalid-configuration". A missing list gives an empty policy.
 */
using Microsoft.Extensions.Configuration;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

internal static class DesktopContextUploadConfiguration
{
    private const string Path = "Mivatro:ContextUpload:ConfirmedApiBaseUrls";

    internal static ContextUploadPolicy Read(IConfiguration configuration)
    {
        if (!bool.TryParse(configuration["Mivatro:ContextUpload:Enabled"], out var enabled) || !enabled)
            return ContextUploadPolicy.Unconfirmed;
        if (configuration is IConfigurationRoot root)
            foreach (var provider in root.Providers.Reverse())
            {
                var hasValue = provider.TryGet(Path, out var scalar);
                var keys = provider.GetChildKeys([], Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (hasValue || keys.Length != 0)
                    return Policy(Values(scalar, keys, key =>
                    {
                        var itemPath = ConfigurationPath.Combine(Path, key);
                        provider.TryGet(itemPath, out var value);
                        return (value, provider.GetChildKeys([], itemPath).Any());
                    }));
            }
        else
        {
            var section = configuration.GetSection(Path);
            return Policy(Values(section.Value, [.. section.GetChildren().Select(c => c.Key)],
                key => (section.GetSection(key).Value, section.GetSection(key).GetChildren().Any())));
        }
        return Policy([]);
    }

    private static string[] Values(string? parent, string[] keys, Func<string, (string? Value, bool HasChildren)> read)
    {
        // A non-empty scalar with no children is rejected, and any scalar alongside children is
        // rejected too.
        if (keys.Length == 0) return string.IsNullOrEmpty(parent) ? [] : ["invalid-configuration"];
        if (parent is not null) return ["invalid-configuration"];
        var values = new string[keys.Length];
        for (var index = 0; index < keys.Length; index++)
        {
            var (value, hasChildren) = read(keys[index]);
            // Each key must equal its position: keys 0 and 1 pass, while keys 0 and 2 fail at the
            // second; null values and nested sections fail as well.
            if (!int.TryParse(keys[index], out var indexed) || indexed != index || value is null || hasChildren)
                return ["invalid-configuration"];
            values[index] = value;
        }

        return values;
    }
    private static ContextUploadPolicy Policy(IEnumerable<string> values) => new(values, false);
}
