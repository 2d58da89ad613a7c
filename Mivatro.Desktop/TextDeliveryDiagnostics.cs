/*
 * Records each text-delivery diagnostic in up to two places. When the event carries an identity,
 * its stage, result and reason go through LocalDiagnosticTextDelivery into a LocalDiagnosticEvent
 * for the local diagnostics sink. NullLocalDiagnostics.Instance takes that event when no sink was
 * supplied. Every event, with or without identity, is then written as one structured information
 * log entry.
 */
using Microsoft.Extensions.Logging;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Bridges the pure text-delivery diagnostic model into the composition root's excluded,
/// content-free sink. Business components remain unaware of files and user settings.
/// </summary>
internal sealed class TextDeliveryDiagnostics(
    ILogger<TextDeliveryDiagnostics> logger,
    ILocalDiagnostics? localDiagnostics = null) : ITextDeliveryDiagnostics
{
    private readonly ILogger<TextDeliveryDiagnostics> _logger =
        logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly ILocalDiagnostics? _localDiagnostics = localDiagnostics;

    /// <summary>The typed sink performs its own bounded, content-free storage and export.</summary>
    public void Record(TextDeliveryDiagnosticEvent diagnostic)
    {
        // The null check runs before any property is read, so a null event throws
        // ArgumentNullException and reaches neither the local sink nor the logger.
        ArgumentNullException.ThrowIfNull(diagnostic);
        // The recorder never consults DesktopSettings and never receives text.
        if (diagnostic.Identity is { } identity)
        {
            // The raw stage string is mapped to a step first, and the stage category is derived
            // from that step, so Stage and DeliveryStep in the event always agree; the reason
            // mapping likewise receives the already-mapped result.
            var step = LocalDiagnosticTextDelivery.Step(diagnostic.Stage);
            var result = LocalDiagnosticTextDelivery.Result(diagnostic.Result);
            var stage = LocalDiagnosticTextDelivery.Stage(step);
            // The comparison is ordinal and case-sensitive, and only "accepted" and "completed"
            // select success kinds; any other stage string, such as "rejected", "Accepted" or an
            // unknown value, is recorded as OperationFailed.
            var kind = diagnostic.Stage == "accepted"
                ? DiagnosticKind.CompositionAccepted
                : diagnostic.Stage == "completed"
                    ? DiagnosticKind.TransactionCompleted
                    : DiagnosticKind.OperationFailed;
            (_localDiagnostics ?? NullLocalDiagnostics.Instance).TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.OpenMivatroDelivery,
                stage,
                kind,
                new DiagnosticContext(OperationId: identity.AttemptId!.Value,
                    OwnerGeneration: identity.OwnerGeneration,
                    Generation: identity.DeliveryGeneration),
                Reason: LocalDiagnosticTextDelivery.Reason(diagnostic.Reason, result),
                ElapsedMilliseconds: diagnostic.ElapsedMilliseconds,
                DeliveryStep: step,
                DeliveryResult: result,
                SequenceBefore: diagnostic.SequenceBefore,
                SequenceAfter: diagnostic.SequenceAfter,
                ExpectedSequence: diagnostic.ExpectedSequence,
                TemporarySequence: diagnostic.TemporarySequence));
        }
        // This runs whether or not an identity was present, so events skipped by the local sink
        // still appear in the log; a null Reason is written as "none".
        _logger.LogInformation(
            "Text delivery diagnostic. Generation: {DeliveryGeneration}; Stage: {Stage}; Result: {Result}; Reason: {Reason}; SequenceBefore: {SequenceBefore}; SequenceAfter: {SequenceAfter}; ExpectedSequence: {ExpectedSequence}; TemporarySequence: {TemporarySequence}; ElapsedMs: {ElapsedMilliseconds}",
            diagnostic.DeliveryGeneration,
            diagnostic.Stage,
            diagnostic.Result,
            diagnostic.Reason ?? "none",
            diagnostic.SequenceBefore,
            diagnostic.SequenceAfter,
            diagnostic.ExpectedSequence,
            diagnostic.TemporarySequence,
            diagnostic.ElapsedMilliseconds);
    }
}
