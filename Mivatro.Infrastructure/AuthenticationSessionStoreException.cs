namespace Mivatro.Infrastructure;

/// <summary>The session file could not be read or written; IsInvalidSnapshot marks a file that is unreadable as a session.</summary>
public sealed class AuthenticationSessionStoreException(string message, bool isInvalidSnapshot, Exception? innerException = null)
    : Exception(message, innerException)
{
    public bool IsInvalidSnapshot { get; } = isInvalidSnapshot;
}
