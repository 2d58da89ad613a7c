namespace Mivatro.Windows.Platform;

/// <summary>
/// Test-only activation metadata. Normal activation still receives only the complete
/// redacted callback URI; the scheme flag exists solely for isolated integration tests.
/// </summary>
public static class DevelopmentProtocolActivation
{
    public const string CallbackSchemeArgument = "--mivatro-auth-protocol-scheme";

    public static bool TryExtract(
        IReadOnlyList<string> commandLineArguments,
        out string callbackScheme,
        out string activationValue)
    {
        ArgumentNullException.ThrowIfNull(commandLineArguments);
        // Both outputs stay empty whenever false is returned.
        callbackScheme = string.Empty;
        activationValue = string.Empty;

        // The arguments must be exactly the flag, a scheme and an absolute URI, in that order. The
        // scheme "mivatro" is refused in any case, and the URI's scheme must match the given
        // scheme, ignoring case.
        if (commandLineArguments.Count != 3 ||
            !string.Equals(commandLineArguments[0], CallbackSchemeArgument, StringComparison.Ordinal) ||
            !Uri.CheckSchemeName(commandLineArguments[1]) ||
            string.Equals(commandLineArguments[1], "mivatro", StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(commandLineArguments[2], UriKind.Absolute, out var activationUri) ||
            !string.Equals(
                activationUri.Scheme,
                commandLineArguments[1],
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        callbackScheme = commandLineArguments[1];
        activationValue = commandLineArguments[2];
        return true;
    }
}
