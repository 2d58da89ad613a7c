namespace Mivatro.Windows.KeyboardHelper;

internal static class Program
{
    internal const int ExitCompleted = 0;
    internal const int ExitFailed = 1;
    internal const int ExitBadArguments = 2;

    /// <summary>
    /// 0: the app closed the pipe or sent Stop; 1: the run failed (pipe not reached, protocol
    /// fault, listener failure); 2: the argument list is not the one HelperArguments describes.
    /// </summary>
    internal static async Task<int> Main(string[] args)
    {
        if (!HelperArguments.TryParse(args, out var arguments))
        {
            Console.Error.WriteLine("Usage: Mivatro.Windows.KeyboardHelper <pipe> <parentPid> <nonce> <generation> <selfInjectionNonce>");
            return ExitBadArguments;
        }

        try
        {
            await new KeyboardHelperHost(arguments).RunAsync().ConfigureAwait(false);
            return ExitCompleted;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Keyboard helper failed: {exception.GetType().FullName}: {exception.Message}");
            return ExitFailed;
        }
    }
}
