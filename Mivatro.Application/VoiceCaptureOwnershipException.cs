/*
 * Exception whose only constructor takes both a message and an inner exception to wrap.
 */
namespace Mivatro.Application;

public sealed class VoiceCaptureOwnershipException : Exception
{
    public VoiceCaptureOwnershipException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
