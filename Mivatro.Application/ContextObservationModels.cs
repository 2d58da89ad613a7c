using System;

namespace Mivatro.Application;

/// <summary>Owns one recording, replacement, or repair attempt.</summary>
/// <param name="Operation">The immutable baseline operation owner.</param>
/// <param name="RuntimeGeneration">The runtime generation issuing the request.</param>
public sealed record ContextOwner(
    VoiceOperationIdentity Operation,
    long RuntimeGeneration)
{
}

/// <summary>Names caller values that replacement resolution later validates.</summary>
/// <param name="ProcessId">The unresolved editable process.</param>
/// <param name="ProcessStartedUtcTicks">The caller's process-start evidence.</param>
/// <param name="WindowHandle">The unresolved editable window.</param>
/// <param name="FieldIdentity">The unresolved editable-field evidence.</param>
public sealed record ContextTargetIdentity(
    int ProcessId,
    long ProcessStartedUtcTicks,
    long WindowHandle,
    string FieldIdentity)
{
    /// <summary>Gets the native focus part of target evidence, or zero.</summary>
    public long NativeFocusHandle { get; init; }
}

/// <summary>Separates a request from owner, timing, purposes, and stale success.</summary>
/// <param name="Owner">The owning operation and runtime.</param>
/// <param name="RequestId">The worker request identity.</param>
/// <param name="RequestGeneration">The preparation or submission generation.</param>
/// <param name="WorkerGeneration">The context-worker generation.</param>
/// <param name="Purpose">The kinds of material the gateway is prepared to accept.</param>
public sealed record ContextRequestIdentity(
    ContextOwner Owner,
    Guid RequestId,
    long RequestGeneration,
    long WorkerGeneration,
    ContextRequestPurpose Purpose)
{
}

/// <summary>The gateway's bounded input and completion decision.</summary>
/// <param name="Identity">The matching, immutable request identity.</param>
/// <param name="StartedElapsedMilliseconds">The clock reading at request start.</param>
/// <param name="DeadlineElapsedMilliseconds">The worker's optional per-request deadline.</param>
public sealed record ContextObservationRequest(
    ContextRequestIdentity Identity,
    long StartedElapsedMilliseconds,
    long DeadlineElapsedMilliseconds)
{
}

/// <summary>Carries materials only when their sequence matches its request.</summary>
/// <param name="Identity">The request being answered.</param>
/// <param name="ResultSequence">The gateway's one-based result sequence.</param>
/// <param name="CapturedElapsedMilliseconds">The elapsed-clock reading inspected.</param>
/// <param name="Materials">The nonempty material or retained failure proof.</param>
public sealed record ContextObservationResult(
    ContextRequestIdentity Identity,
    int ResultSequence,
    long CapturedElapsedMilliseconds,
    ContextStageResult Materials)
{
}

/// <summary>Separates native outcomes from the app's selection proof.</summary>
public sealed record ContextCursorReadDetails(
    ContextReadIssue Setup = ContextReadIssue.NotAttempted,
    ContextReadIssue Before = ContextReadIssue.NotAttempted,
    ContextReadIssue After = ContextReadIssue.NotAttempted,
    ContextReadIssue Selected = ContextReadIssue.NotAttempted,
    ContextSlotStatus? BeforeStatus = null,
    ContextSlotStatus? AfterStatus = null,
    ContextSelectionState? SelectionState = null)
{
}
