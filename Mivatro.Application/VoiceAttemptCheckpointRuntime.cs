/*
 * Builds per-attempt cancellation deadlines. The options hold one strictly positive timeout for
 * each deadline kind. The factory looks up the timeout for the requested kind and returns a
 * disposable deadline. That deadline's token fires when the attempt's own token is cancelled or
 * the timeout elapses on the supplied TimeProvider, whichever comes first. Callers should dispose
 * the deadline to release both token sources it owns.
 */
namespace Mivatro.Application;

public enum VoiceAttemptDeadlineKind
{
    TranscriptionFinish,
    Rewrite,
}

public sealed class VoiceAttemptDeadlineOptions
{
    public VoiceAttemptDeadlineOptions(TimeSpan transcriptionFinish, TimeSpan rewrite)
    {
        Validate(transcriptionFinish, nameof(transcriptionFinish));
        Validate(rewrite, nameof(rewrite));

        TranscriptionFinish = transcriptionFinish;
        Rewrite = rewrite;
    }

    /// <summary>
    /// The shared defaults are 20 seconds to finish transcription and 15 seconds to rewrite.
    /// </summary>
    public static VoiceAttemptDeadlineOptions Default { get; } = new(
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(15));

    public TimeSpan TranscriptionFinish { get; }

    public TimeSpan Rewrite { get; }

    /// <summary>
    /// Any value outside the two declared kinds, such as a cast integer, throws instead of picking
    /// a timeout.
    /// </summary>
    internal TimeSpan For(VoiceAttemptDeadlineKind kind) => kind switch
    {
        VoiceAttemptDeadlineKind.TranscriptionFinish => TranscriptionFinish,
        VoiceAttemptDeadlineKind.Rewrite => Rewrite,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static void Validate(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

public sealed class VoiceAttemptDeadlineFactory : IVoiceAttemptDeadlineFactory
{
    private readonly VoiceAttemptDeadlineOptions _options;
    private readonly TimeProvider _timeProvider;

    public VoiceAttemptDeadlineFactory(
        TimeProvider timeProvider,
        VoiceAttemptDeadlineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public IVoiceAttemptDeadline Create(
        VoiceOperationIdentity identity,
        VoiceAttemptDeadlineKind kind,
        CancellationToken attemptCancellation)
    {
        // The identity must be non-null, but it plays no part in choosing the timeout.
        ArgumentNullException.ThrowIfNull(identity);
        return new Deadline(_timeProvider, _options.For(kind), attemptCancellation);
    }

    private sealed class Deadline : IVoiceAttemptDeadline
    {
        private readonly CancellationTokenSource _deadline;
        private readonly CancellationTokenSource _linked;

        internal Deadline(TimeProvider timeProvider, TimeSpan timeout, CancellationToken attemptCancellation)
        {
            // The timer counts against the given TimeProvider, so a substituted provider decides
            // when the deadline fires.
            _deadline = new CancellationTokenSource(timeout, timeProvider);
            // The linked token is cancelled by either source, so one token covers both the
            // attempt's cancellation and the timeout.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(attemptCancellation, _deadline.Token);
        }

        public CancellationToken Cancellation => _linked.Token;

        public void Dispose()
        {
            // The linked source is disposed before the timeout source it listens to.
            _linked.Dispose();
            _deadline.Dispose();
        }
    }
}
