using System;

namespace Mivatro.Application;

/// <summary>
/// Wire-facing completion marker emitted after the server has flushed every
/// expected PCM chunk. Control order carries the append state; the history
/// coordinator hands this to <see cref="IHistoryAudioStore.CompleteAsync"/>.
/// </summary>
public sealed record HistoryPcmEnd(
    HistoryOperationIdentity Identity,
    long LastChunkSequence,
    bool Aborted,
    bool GapObserved);

/// <summary>
/// One-shot voice attempt terminal fact. Success carries recognized effective text
/// and its durable source; failure carries the public attempt failure code.
/// </summary>
public sealed record HistoryAttemptTerminal
{
    public HistoryAttemptTerminal(
        HistoryOperationIdentity identity,
        HistoryAttemptOutcome outcome,
        DateTimeOffset terminalAtUtc,
        string? effectiveText = null,
        HistoryTextSource? textSource = null,
        HistoryAttemptFailureCode? failureCode = null)
    {
        bool success = outcome == HistoryAttemptOutcome.Success;
        bool failed = outcome == HistoryAttemptOutcome.Failed;
        // Success must carry a text source and nothing else; Failed must carry a failure code and
        // nothing else. Any other outcome must carry neither. A mismatch in either pairing throws.
        if (success != textSource.HasValue || failed != failureCode.HasValue)
        {
            throw new ArgumentException(
                "The terminal payload does not match its attempt outcome.");
        }
        // Text is checked apart from the source because effectiveText is optional even on success.
        // A successful terminal may still have null text, but a non-success one may never have
        // any.
        if (!success && effectiveText is not null)
        {
            throw new ArgumentException(
                "Only a successful attempt terminal may carry text.");
        }

        Identity = identity;
        Outcome = outcome;
        // Normalizing to UTC keeps equality and ordering consistent whatever offset the caller
        // passes. A 10:00+02:00 input is stored as 08:00+00:00.
        TerminalAtUtc = terminalAtUtc.ToUniversalTime();
        EffectiveText = effectiveText;
        TextSource = textSource;
        FailureCode = failureCode;
    }

    public HistoryOperationIdentity Identity { get; }
    public HistoryAttemptOutcome Outcome { get; }
    public DateTimeOffset TerminalAtUtc { get; }

    /// <summary>
    /// Recognized terminal text, when successful. It can still be rejected
    /// before a durable Ready history record exists.
    /// </summary>
    public string? EffectiveText { get; }
    public HistoryTextSource? TextSource { get; }
    public HistoryAttemptFailureCode? FailureCode { get; }
}

/// <summary>
/// Closure after every required cleanup effect has completed. The latest non-
/// terminal audio observation is supplied by the coordinator's later-event
/// queue, not embedded in this fact.
/// </summary>
public sealed record HistoryAttemptClosure(
    HistoryOperationIdentity Identity,
    DateTimeOffset CleanupCompletedAtUtc)
{
    /// <summary>
    /// The positional parameter is re-declared so it is normalized to UTC. A `with` expression that
    /// sets this property bypasses the initializer and keeps the offset as given.
    /// </summary>
    public DateTimeOffset CleanupCompletedAtUtc { get; init; } =
        CleanupCompletedAtUtc.ToUniversalTime();
}

/// <summary>
/// Delivery metadata attached by the history coordinator. It is intentionally
/// separate from every external recognition/client metadata family.
/// </summary>
public readonly record struct HistoryDeliveryMetadata
{
    public HistoryDeliveryMetadata(
        HistoryOperationIdentity operation,
        long deliveryGeneration,
        DateTimeOffset acceptedAtUtc,
        long absoluteDeadlineTimestamp,
        long timestampFrequency)
    {
        // Generation numbers start at 1, so zero or a negative value is rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            deliveryGeneration);
        // The deadline is a raw timestamp count, not a DateTimeOffset. Zero is allowed, but a
        // negative value is not.
        ArgumentOutOfRangeException.ThrowIfNegative(
            absoluteDeadlineTimestamp);
        // The frequency converts timestamp ticks to time, so zero would divide by zero. With a
        // frequency of 10,000,000, a gap of 5,000,000 ticks is 0.5 seconds.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            timestampFrequency);

        Operation = operation;
        DeliveryGeneration = deliveryGeneration;
        // Only AcceptedAtUtc is normalized. The deadline stays in timestamp units tied to
        // TimestampFrequency.
        AcceptedAtUtc = acceptedAtUtc.ToUniversalTime();
        AbsoluteDeadlineTimestamp = absoluteDeadlineTimestamp;
        TimestampFrequency = timestampFrequency;
    }

    public HistoryOperationIdentity Operation { get; }
    public long DeliveryGeneration { get; }
    public DateTimeOffset AcceptedAtUtc { get; }
    public long AbsoluteDeadlineTimestamp { get; }
    public long TimestampFrequency { get; }
}

/// <summary>
/// Exact transition out of the delivery action lease. Cancellation and
/// thrown-delivery records intentionally carry no filesystem resource handle:
/// the coordinator cooperatively abstains from cancelled actions, and a thrown
/// action must not have its true completion guessed from the exception path.
/// The coordinator has accepted the action invocation immediately before
/// it creates the real Task Parallel Library work item.  If scheduler
/// start itself is the thing that never returns or faults, <see cref="Metadata"/>
/// identifies the delivery that made the post-quota-credit truth unknown.
/// Later exceptional continuations may publish the concrete stage-specific
/// result event; this point fact deliberately carries no payload.
/// </summary>
public sealed record HistoryDeliveryPending(
    HistoryDeliveryMetadata Metadata);

/// <summary>
/// This pairs a delivery outcome with the metadata of the generation that produced it, so results
/// can be matched to their delivery.
/// </summary>
public sealed record HistoryDeliveryResultEnvelope(
    HistoryDeliveryMetadata Metadata,
    HistoryDeliveryOutcome Outcome);

/// <summary>
/// Observed only after the exact delivery continuation has completed, faulted,
/// or been canceled and released its resource lease.
/// </summary>
public sealed record HistoryDeliveryClosure(
    HistoryDeliveryMetadata Metadata);
