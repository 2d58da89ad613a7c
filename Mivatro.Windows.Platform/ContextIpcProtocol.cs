using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Exact generation-bound key for one context IPC request or response.
/// </summary>
/// <param name="AttemptId">Operation attempt identifier.</param>
/// <param name="OwnerGeneration">Operation owner generation.</param>
/// <param name="AccountGeneration">Account epoch that admitted the request.</param>
/// <param name="RuntimeGeneration">Runtime generation that owns both endpoints.</param>
/// <param name="RequestId">Independent context request identifier.</param>
/// <param name="RequestGeneration">Context request generation.</param>
/// <param name="WorkerGeneration">Context worker generation that must answer the request.</param>
/// <param name="Purpose">Requested context purpose.</param>
internal sealed record ContextIpcIdentity(
    Guid AttemptId,
    long OwnerGeneration,
    long AccountGeneration,
    long RuntimeGeneration,
    Guid RequestId,
    long RequestGeneration,
    long WorkerGeneration,
    ContextRequestPurpose Purpose)
{
    /// <summary>
    /// Converts the Application identity without reinterpreting its semantic values.
    /// </summary>
    /// <param name="value">Trusted Application request identity.</param>
    /// <returns>The exact wire identity.</returns>
    internal static ContextIpcIdentity From(ContextRequestIdentity value)
        => new(
            value.Owner.Operation.AttemptId.Value,
            value.Owner.Operation.OwnerGeneration,
            value.Owner.Operation.AccountBinding.AccountEpoch,
            value.Owner.RuntimeGeneration,
            value.RequestId,
            value.RequestGeneration,
            value.WorkerGeneration,
            value.Purpose);
}

/// <summary>
/// Request body sent by a background runtime. The deadline travels as the remaining attempt
/// budget rather than as a cross-process clock comparison.
/// </summary>
/// <param name="Identity">Generation identity of the request.</param>
/// <param name="AttemptElapsedAtDispatch">
/// Attempt elapsed time captured while the dispatch invariant was already held.
/// </param>
/// <param name="DispatchTimestamp">Requester monotonic timestamp taken with the elapsed value.</param>
/// <param name="DeadlineTimestamp">Absolute requester stage deadline.</param>
internal sealed record ContextIpcRequest(
    ContextIpcIdentity Identity,
    long AttemptElapsedAtDispatch,
    long DispatchTimestamp,
    long DeadlineTimestamp)
{
    /// <summary>Requester process identifier declared inside the authenticated envelope.</summary>
    public int SelfProcessId { get; init; }

    /// <summary>
    /// Reports whether this requester-owned timeout window has expired.
    /// </summary>
    internal bool Expired => Stopwatch.GetTimestamp() >= DeadlineTimestamp;

    /// <summary>
    /// Returns the attempt elapsed time used to start the worker-local timeout window.
    /// </summary>
    internal long Elapsed
        => AttemptElapsedAtDispatch
            + Math.Max(0, (long)Stopwatch.GetElapsedTime(DispatchTimestamp).TotalMilliseconds);
}

/// <summary>
/// Result body sent by the context worker, including worker-local elapsed time at material capture.
/// </summary>
/// <param name="Identity">Exact generation identity carried by the matching request.</param>
/// <param name="Sequence">Response sequence number.</param>
/// <param name="CapturedElapsedMilliseconds">
/// Worker-local elapsed time assigned to newly captured materials.
/// </param>
/// <param name="Materials">Agent-owned context or a stable unretained Application outcome.</param>
internal sealed record ContextIpcResult(
    ContextIpcIdentity Identity,
    int Sequence,
    long CapturedElapsedMilliseconds,
    ContextStageResult Materials);

/// <summary>
/// Versioned, nonce-authenticated envelope for one context IPC frame.
/// </summary>
/// <param name="Kind">Authenticated-message phase.</param>
/// <param name="WorkerGeneration">Context worker generation on every message.</param>
/// <param name="Version">Context IPC protocol version.</param>
/// <param name="Role">Expected peer role, without freshness or identity information.</param>
/// <param name="Nonce">Worker-minted pipe secret.</param>
/// <param name="ProcessId">Sender process identifier.</param>
/// <param name="PackageIdentity">Distinct package identity of the sender.</param>
/// <param name="Identity">Exact per-request identity on request and result messages.</param>
/// <param name="Request">Request head on request messages.</param>
/// <param name="Result">Result head on result messages.</param>
/// <param name="Reason">Lifecycle reason on terminal messages, or <see langword="null"/> on success.</param>
internal sealed record ContextIpcMessage(
    ContextIpcKind Kind,
    long WorkerGeneration,
    int Version = 4,
    string Role = "context",
    Guid Nonce = default,
    int ProcessId = default,
    string? PackageIdentity = null,
    ContextIpcIdentity? Identity = null,
    ContextIpcRequest? Request = null,
    ContextIpcResult? Result = null,
    ContextReason? Reason = null);
