/*
 * A factory creates disposable deadlines for an operation identity and kind, given the attempt's
 * cancellation token. Each deadline exposes its own Cancellation token.
 */
namespace Mivatro.Application;

public interface IVoiceAttemptDeadline : IDisposable
{
    CancellationToken Cancellation
    {
        get;
    }
}

public interface IVoiceAttemptDeadlineFactory
{
    IVoiceAttemptDeadline Create(
        VoiceOperationIdentity identity,
        VoiceAttemptDeadlineKind kind,
        CancellationToken attemptCancellation);
}
