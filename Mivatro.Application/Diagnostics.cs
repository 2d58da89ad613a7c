/*
 * Records context-content diagnostics. ContextDiagnosticDetails holds optional fields attached to
 * an event, and keeps any unknown JSON members in an extension dictionary.
 * ContextDiagnostics.RecordContent combines the owner's identity and a content record into a
 * LocalDiagnosticEvent. It labels the event as captured or failed from the content stage, then
 * hands the event to the diagnostics sink's TryRecord.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivatro.Application;

/// <summary>
/// Every member defaults to null, so a caller supplies only the fields that apply to a given event.
/// </summary>
public sealed record ContextDiagnosticDetails(
    ContextSessionState? State = null,
    ContextReason? Reason = null,
    long? TargetEpoch = null,
    long? PositionEpoch = null,
    long? RequestGeneration = null,
    long? WorkerGeneration = null,
    ContextRequestPurpose? Purpose = null,
    long? DeadlineElapsedMilliseconds = null,
    ContextSlotStatus? App = null,
    ContextSlotStatus? Cursor = null,
    int? MaterialBytes = null,
    ContextDiagnosticWorkerState? WorkerState = null,
    bool? ProcessOwned = null,
    bool? NativeReadActive = null,
    ContextOriginActivity? OriginActivity = null,
    ContextOriginProof? OriginProof = null,
    ContextInitialResolution? OriginResolution = null,
    ContextOriginBindingProof? OriginBinding = null,
    ContextOriginFailure? OriginFailure = null,
    ContextCaptureStage? CaptureStage = null,
    ContextSourceFailure? SourceFailure = null,
    ContextCursorReadDetails? CursorRead = null,
    ContextWorkerStopReason? WorkerStopReason = null,
    int? WorkerExitCode = null,
    ContextPageReadDetails? PageRead = null)
{
    // Existing 1.0.13/1.0.14 persisted artifacts used string values for these
    // members. Keep the decoder tolerant so such durable records remain
    // readable; new records write the enumeration above.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? HistoricalDetails { get; init; }
}

public static class ContextDiagnostics
{
    public static void RecordContent(
        ILocalDiagnostics diagnostics,
        VoiceOperationIdentity owner,
        ContextDiagnosticContent content,
        ContextDiagnosticDetails? details = null,
        DiagnosticKind kind = DiagnosticKind.Observed,
        DiagnosticFeature feature = DiagnosticFeature.Voice,
        long? connectionGeneration = null)
    {
        // Binds the event to the attempt and its owner generation; Generation stays null unless a
        // connection generation was passed.
        var context = new DiagnosticContext(
            owner.AttemptId.Value,
            OwnerGeneration: owner.OwnerGeneration,
            Generation: connectionGeneration);
        // Only the three origin stages count as captured; any other stage value is recorded as
        // ContextContentFailed.
        var code = content.Stage is
            ContextContentStage.OriginCaptured or
            ContextContentStage.OriginBound or
            ContextContentStage.OriginMaterialized
            ? DiagnosticCode.ContextContentCaptured
            : DiagnosticCode.ContextContentFailed;
        // The result of TryRecord is discarded, so an event that is not recorded is not reported
        // back to the caller.
        diagnostics.TryRecord(new LocalDiagnosticEvent(
            Feature: feature,
            Stage: DiagnosticStage.ContextContent,
            Kind: kind,
            Context: context,
            Code: code,
            ContextDetails: details,
            ContextContent: content));
    }
}
