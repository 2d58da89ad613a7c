using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Reads an authentication callback only from an actual OS protocol activation.
/// This component does not retain browser or callback state and therefore has
/// nothing to clear on shutdown.
/// </summary>
public static class AuthenticationProtocolActivation
{
    public static bool TryParse(
        IReadOnlyList<string> commandLineArguments,
        IAuthenticationDeepLinkParser parser,
        out AuthenticationCallback? callback)
    {
        ArgumentNullException.ThrowIfNull(commandLineArguments);
        ArgumentNullException.ThrowIfNull(parser);

        callback = null;
        // Only the second entry is parsed, and only when there are exactly two. Any extra argument
        // rejects the activation.
        return commandLineArguments.Count == 2 &&
               parser.TryParse(commandLineArguments[1], out callback);
    }
}
