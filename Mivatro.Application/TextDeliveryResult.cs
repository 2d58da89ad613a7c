/*
 * Holds a delivery's outcome, keyed by its identity with optional telemetry, along with a
 * diagnostic event shape and a sink that drops every event.
 */
namespace Mivatro.Application;

public sealed record TextDeliveryResult(
    TextDeliveryIdentity Identity,
    TextDeliveryOutcomeKind Outcome,
    TextDeliveryFailureReason Failure = TextDeliveryFailureReason.None)
{
    /// <summary>
    /// Init-only and null unless the creator attaches telemetry.
    /// </summary>
    public TextDeliveryTelemetry? Telemetry { get; init; }
}

public sealed record TextDeliveryTelemetry(
    bool AutomaticInsertionAttempted,
    bool AutomaticInsertionSucceeded,
    string EvidenceSource,
    TextDeliveryFailureReason Failure,
    int? InsertedLength)
{
    /// <summary>
    /// Nullable, so "not reported" stays distinct from false.
    /// </summary>
    public bool? ObservationAccepted { get; init; }

    public string? VerificationSource { get; init; }

    public TextDeliveryTargetStrength? TargetStrength { get; init; }
}

/// <summary>
/// Only DeliveryGeneration, Stage and Result are required; the sequence, timing and identity fields
/// default to null when a stage has nothing to report.
/// </summary>
public sealed record TextDeliveryDiagnosticEvent(
    long DeliveryGeneration,
    string Stage,
    string Result,
    string? Reason = null,
    uint? SequenceBefore = null,
    uint? SequenceAfter = null,
    uint? ExpectedSequence = null,
    uint? TemporarySequence = null,
    long? ElapsedMilliseconds = null,
    TextDeliveryIdentity? Identity = null);

/// <summary>
/// Accepts and discards every event, for places that need an ITextDeliveryDiagnostics but should
/// record nothing.
/// </summary>
public sealed class NullTextDeliveryDiagnostics : ITextDeliveryDiagnostics
{
    public void Record(TextDeliveryDiagnosticEvent diagnostic)
    {
    }
}
