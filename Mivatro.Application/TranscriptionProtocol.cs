
/*
 * Defines how code opens and uses a streaming transcription connection. Opening yields a result
 * that either holds a connection or, on failure, an optional reason. An open connection takes
 * PCM16 audio chunks and a finish signal, and returns events tagged with the operation identity
 * and connection generation. The event records cover server errors, session finish, rewrite
 * completion or error, and close. Default interface members work out the protocol capability from
 * AutoRewriteSelected and report no authoritative completion or rewrite terminal unless an
 * implementation overrides them.
 */
namespace Mivatro.Application;

public sealed record TranscriptionConnectionOpenResult
{
    /// <summary>
    /// Private, so instances come only from Success or Failed.
    /// </summary>
    private TranscriptionConnectionOpenResult(
        ITranscriptionConnection? connection,
        TranscriptionConnectionFailureReason? failureReason = null)
    {
        Connection = connection;
        FailureReason = failureReason;
    }

    public ITranscriptionConnection? Connection { get; }

    public TranscriptionConnectionFailureReason? FailureReason { get; }

    /// <summary>
    /// A failed result can still have a null FailureReason when Failed is called without one.
    /// </summary>
    public bool Opened => Connection is not null;

    public static TranscriptionConnectionOpenResult Success(ITranscriptionConnection connection)
        => new(connection ?? throw new ArgumentNullException(nameof(connection)));

    public static TranscriptionConnectionOpenResult Failed(
        TranscriptionConnectionFailureReason? reason = null)
        => new(null, reason);
}

public interface ITranscriptionConnection : IAsyncDisposable
{
    VoiceOperationIdentity Identity { get; }

    long ConnectionGeneration { get; }

    bool AutoRewriteSelected { get; }

    /// <summary>
    /// Implementations that don't override this report LegacyAutoRewrite when AutoRewriteSelected
    /// is true, and None otherwise.
    /// </summary>
    TranscriptionProtocolCapability Protocol =>
        AutoRewriteSelected
            ? TranscriptionProtocolCapability.LegacyAutoRewrite
            : TranscriptionProtocolCapability.None;

    /// <summary>
    /// Defaults to false, so an implementation must override this to claim authoritative
    /// completion.
    /// </summary>
    bool HasAuthoritativeCompletion => false;

    bool HasAuthoritativeRewriteTerminal => false;

    Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken cancellationToken);

    Task SendFinishAsync(CancellationToken cancellationToken);

    Task<TranscriptionEvent> ReceiveAsync(CancellationToken cancellationToken);

    Task CloseAsync(CancellationToken cancellationToken);
}

public sealed record TranscriptionServerErrorEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string? Code,
    string Message) : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionSessionFinishedEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string SessionId) : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionRewriteCompletedEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string SessionId,
    string RewriteRequestId,
    string? ServerRequestId,
    string Text) : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionRewriteErrorEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string SessionId,
    string RewriteRequestId,
    string? ServerRequestId,
    string Code,
    string? FailureCode = null) : TranscriptionEvent(Identity, ConnectionGeneration);

/// <summary>
/// A close defaults to no status, no description and non-authoritative completion.
/// </summary>
public sealed record TranscriptionClosedEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    int? CloseStatus = null,
    string? CloseDescription = null,
    bool HasAuthoritativeCompletion = false) : TranscriptionEvent(Identity, ConnectionGeneration);

public abstract record TranscriptionRewriteResult
{
}
