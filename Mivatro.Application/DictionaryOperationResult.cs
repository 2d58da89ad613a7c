/*
 * A dictionary operation's outcome: a success flag plus an error code.
 */
namespace Mivatro.Application;

public sealed record DictionaryOperationResult(bool Succeeded, string? ErrorCode)
{
    public static DictionaryOperationResult Success()
    {
        return new DictionaryOperationResult(true, null);
    }

    public static DictionaryOperationResult Failure(string errorCode)
    {
        // A null code throws, so every failure carries a code, while success always has null.
        return new DictionaryOperationResult(false, errorCode ?? throw new ArgumentNullException(nameof(errorCode)));
    }
}
