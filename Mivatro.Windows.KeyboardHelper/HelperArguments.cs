using System.Globalization;

namespace Mivatro.Windows.KeyboardHelper;

/// <summary>
/// The command line the app starts the helper with, five values in this order:
/// pipe name, parent (app) process id, nonce, helper instance generation, self-injection nonce.
/// The last marks input the app itself injects (dwExtraInfo), so the hook passes it untouched.
/// </summary>
internal sealed record HelperArguments(
    string PipeName,
    int ParentProcessId,
    string Nonce,
    long HelperInstanceGeneration,
    nuint SelfInjectionNonce)
{
    public static bool TryParse(string[] args, out HelperArguments arguments)
    {
        arguments = null!;
        if (args.Length != 5 ||
            string.IsNullOrWhiteSpace(args[0]) ||
            !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parent) || parent <= 0 ||
            string.IsNullOrWhiteSpace(args[2]) ||
            !long.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var generation) || generation <= 0 ||
            !ulong.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out var selfInjection))
            return false;
        arguments = new HelperArguments(args[0], parent, args[2], generation, (nuint)selfInjection);
        return true;
    }
}
