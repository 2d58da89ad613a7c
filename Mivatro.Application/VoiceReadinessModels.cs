using System.Collections.ObjectModel;

namespace Mivatro.Application;

/// <summary>
/// Represents the aggregate local readiness observed by the primary workflow.
/// </summary>
public sealed record OverallReadiness
{
    /// <summary>
    /// Initializes a new overall readiness projection.
    /// </summary>
    internal OverallReadiness(
        bool isReady,
        IReadOnlyList<ReadinessBlocker> allBlockers,
        ReadinessBlocker? primaryBlocker)
    {
        // IsReady is stored as given and is not derived from the blocker list, so the caller keeps
        // the two consistent.
        IsReady = isReady;
        // The blockers are copied into a fresh array before wrapping, so later changes to the
        // caller's list cannot alter this readiness snapshot.
        AllBlockers = new ReadOnlyCollection<ReadinessBlocker>(allBlockers.ToArray());
        // The primary blocker is not checked for membership in AllBlockers; choosing it is up to
        // the caller.
        PrimaryBlocker = primaryBlocker;
    }

    /// <summary>
    /// Gets a value indicating whether the user can start recording now.
    /// </summary>
    public bool IsReady { get; }

    /// <summary>
    /// Gets every blocking cause observed together.
    /// </summary>
    public IReadOnlyList<ReadinessBlocker> AllBlockers { get; }

    /// <summary>
    /// Gets the blocker selected for the user.
    /// </summary>
    public ReadinessBlocker? PrimaryBlocker { get; }
}

/// <summary>
/// Identifies which microphone surface an exact probe must evaluate.
/// </summary>
public enum MicrophoneProbeTargetKind
{
    /// <summary>
    /// The current default-device or endpoint preference.
    /// </summary>
    CurrentPreference,

    /// <summary>
    /// The current Windows default capture endpoint for all roles.
    /// </summary>
    SystemDefault,

    /// <summary>
    /// A specific endpoint selected from the availability snapshot.
    /// </summary>
    Endpoint,
    Unavailable
}

/// <summary>
/// Identifies the exact microphone surface an on-demand probe should verify.
/// </summary>
public sealed record MicrophoneProbeTarget
{
    /// <summary>
    /// The constructor is private, so every target comes from a factory and the pairing of kind and
    /// endpoint identifier stays consistent.
    /// </summary>
    MicrophoneProbeTarget(MicrophoneProbeTargetKind kind, string? endpointId)
    {
        // Kind decides whether EndpointId is meaningful; consumers should inspect Kind before
        // reading the identifier.
        Kind = kind;
        EndpointId = endpointId;
    }

    /// <summary>
    /// Gets the target kind.
    /// </summary>
    public MicrophoneProbeTargetKind Kind { get; }

    /// <summary>
    /// Gets the endpoint identifier for an endpoint target.
    /// </summary>
    public string? EndpointId { get; }

    /// <summary>
    /// Creates a target for the current default-device/endpoint preference.
    /// </summary>
    public static MicrophoneProbeTarget CurrentPreference() =>
        new(MicrophoneProbeTargetKind.CurrentPreference, endpointId: null);

    /// <summary>
    /// Creates a target for current Windows default microphone.
    /// </summary>
    public static MicrophoneProbeTarget SystemDefault() =>
        new(MicrophoneProbeTargetKind.SystemDefault, endpointId: null);

    /// <summary>
    /// Creates a target for one specific endpoint.
    /// </summary>
    public static MicrophoneProbeTarget Endpoint(string endpointId)
    {
        // Whitespace-only identifiers are rejected as well as null and empty ones, so an Endpoint
        // target always carries a usable EndpointId.
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            throw new ArgumentException("An endpoint ID is required.", nameof(endpointId));
        }

        // Only this factory supplies a non-null EndpointId; CurrentPreference and SystemDefault
        // targets always carry null.
        return new(MicrophoneProbeTargetKind.Endpoint, endpointId);
    }
}

/// <summary>
/// Identifies the outcome of a full check.
/// </summary>
public enum RunFullCheckResultKind
{
    /// <summary>
    /// The check completed and was the latest owner of readiness publication.
    /// </summary>
    Published,

    /// <summary>
    /// A newer preference or manual check superseded the attempt.
    /// </summary>
    Superseded,
    Started = Published
}

/// <summary>
/// Represents the result of one on-demand full readiness check.
/// </summary>
public sealed record RunFullCheckResult
{
    /// <summary>
    /// Private construction limits results to the Published and Superseded factories; in both cases
    /// the revision may be null.
    /// </summary>
    RunFullCheckResult(RunFullCheckResultKind kind, long? revision)
    {
        // For a superseded result the revision is the current one rather than one this check
        // produced.
        Kind = kind;
        Revision = revision;
    }

    /// <summary>
    /// Gets the result kind.
    /// </summary>
    public RunFullCheckResultKind Kind { get; }

    /// <summary>
    /// Gets the published or current revision.
    /// </summary>
    public long? Revision { get; }

    /// <summary>
    /// Creates a published result.
    /// </summary>
    public static RunFullCheckResult Published(long? revision) =>
        new(RunFullCheckResultKind.Published, revision);

    /// <summary>
    /// Creates a superseded result.
    /// </summary>
    public static RunFullCheckResult Superseded(long? currentRevision) =>
        new(RunFullCheckResultKind.Superseded, currentRevision);
}

/// <summary>
/// Identifies the stable outcome of probed-preference commit.
/// </summary>
public enum CommitProbedPreferenceResultKind
{
    /// <summary>
    /// The new preference was durably committed.
    /// </summary>
    Committed,

    /// <summary>
    /// A newer preference or check changed the revision.
    /// </summary>
    StaleRevision,

    /// <summary>
    /// A newer blocking snapshot was already published.
    /// </summary>
    NotReady,

    /// <summary>
    /// The preference write failed.
    /// </summary>
    WriteFailed
}

/// <summary>
/// Represents the result of committing a probed microphone preference.
/// </summary>
public sealed record CommitProbedPreferenceResult
{
    /// <summary>
    /// FailureCode defaults to null, so only WriteFailed results carry a failure code.
    /// </summary>
    CommitProbedPreferenceResult(
        CommitProbedPreferenceResultKind kind,
        PreferenceWriteFailureCode? failureCode = null)
    {
        // The kind alone tells callers whether the commit succeeded; StaleRevision and NotReady
        // carry no extra data.
        Kind = kind;
        FailureCode = failureCode;
    }

    /// <summary>
    /// Gets the result kind.
    /// </summary>
    public CommitProbedPreferenceResultKind Kind { get; }

    /// <summary>
    /// Gets the write failure code.
    /// </summary>
    public PreferenceWriteFailureCode? FailureCode { get; }

    /// <summary>
    /// Creates a committed result.
    /// </summary>
    public static CommitProbedPreferenceResult Committed() =>
        new(CommitProbedPreferenceResultKind.Committed);

    /// <summary>
    /// Creates a stale-revision result.
    /// </summary>
    public static CommitProbedPreferenceResult StaleRevision() =>
        new(CommitProbedPreferenceResultKind.StaleRevision);

    /// <summary>
    /// Creates a not-ready result.
    /// </summary>
    public static CommitProbedPreferenceResult NotReady() =>
        new(CommitProbedPreferenceResultKind.NotReady);

    /// <summary>
    /// Creates a write-failed result.
    /// </summary>
    public static CommitProbedPreferenceResult WriteFailed(
        PreferenceWriteFailureCode failureCode) =>
        new(CommitProbedPreferenceResultKind.WriteFailed, failureCode);
}

/// <summary>
/// Identifies the stable outcome of opening microphone settings.
/// </summary>
public enum OpenSystemSettingsResultKind
{
    /// <summary>
    /// The platform accepted the settings request.
    /// </summary>
    Opened,

    /// <summary>
    /// The current platform has no supported settings launcher.
    /// </summary>
    Unsupported,

    /// <summary>
    /// The settings launcher returned a stable failure code.
    /// </summary>
    LaunchFailed
}

/// <summary>
/// Represents the result of a microphone settings request.
/// </summary>
public sealed record OpenSystemSettingsResult
{
    /// <summary>
    /// FailureCode is set only by LaunchFailed; Opened and Unsupported results leave it null.
    /// </summary>
    OpenSystemSettingsResult(
        OpenSystemSettingsResultKind kind,
        SettingsLaunchFailureCode? failureCode = null)
    {
        // Unsupported is kept apart from LaunchFailed so callers can tell an absent launcher from
        // a failed launch.
        Kind = kind;
        FailureCode = failureCode;
    }

    /// <summary>
    /// Gets the result kind.
    /// </summary>
    public OpenSystemSettingsResultKind Kind { get; }

    /// <summary>
    /// Gets the launch failure code.
    /// </summary>
    public SettingsLaunchFailureCode? FailureCode { get; }

    /// <summary>
    /// Creates an opened result.
    /// </summary>
    public static OpenSystemSettingsResult Opened() =>
        new(OpenSystemSettingsResultKind.Opened);

    /// <summary>
    /// Creates an unsupported result.
    /// </summary>
    public static OpenSystemSettingsResult Unsupported() =>
        new(OpenSystemSettingsResultKind.Unsupported);

    /// <summary>
    /// Creates a launch-failed result.
    /// </summary>
    public static OpenSystemSettingsResult LaunchFailed(
        SettingsLaunchFailureCode failureCode) =>
        new(OpenSystemSettingsResultKind.LaunchFailed, failureCode);
}

/// <summary>
/// Represents a validated lease for one complete ready command snapshot.
/// </summary>
public sealed class VoiceReadinessLease : IDisposable
{
    /// <summary>
    /// The release callback is supplied by the lease's creator and is invoked at most once.
    /// </summary>
    readonly Action<Guid> _release;
    /// <summary>
    /// This is an int rather than a bool so Interlocked.Exchange can flip it atomically; 0 means
    /// live and 1 means disposed.
    /// </summary>
    int _disposed;

    internal VoiceReadinessLease(
        Guid leaseId,
        long readinessRevision,
        EffectiveCaptureTarget effectiveCaptureTarget,
        CancellationToken invalidatedToken,
        Action<Guid> release)
    {
        // The lease identifier is the key passed back to the release callback on disposal.
        LeaseId = leaseId;
        // The revision recorded here is the one the lease validated; Granted results report it as
        // their Revision.
        ReadinessRevision = readinessRevision;
        EffectiveCaptureTarget = effectiveCaptureTarget;
        // This token belongs to the lease's owner; the lease only exposes it and never cancels it.
        InvalidatedToken = invalidatedToken;
        _release = release;
    }

    /// <summary>
    /// Gets the lease identifier.
    /// </summary>
    public Guid LeaseId { get; }

    /// <summary>
    /// Gets the readiness revision validated by the lease.
    /// </summary>
    public long ReadinessRevision { get; }

    /// <summary>
    /// Gets the exact capture target validated for the session.
    /// </summary>
    public EffectiveCaptureTarget EffectiveCaptureTarget { get; }

    /// <summary>
    /// Gets a source token canceled when readiness or capture becomes invalid.
    /// </summary>
    public CancellationToken InvalidatedToken { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        // Interlocked.Exchange makes disposal idempotent and thread-safe: only the first caller
        // sees 0 and releases the lease, so repeated or concurrent Dispose calls never invoke the
        // release callback twice for the same LeaseId.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // The release callback receives only the lease identifier, so the owner must track
            // outstanding leases by LeaseId rather than by reference.
            _release(LeaseId);
        }
    }
}

/// <summary>
/// Identifies the stable outcome of voice readiness lease acquisition.
/// </summary>
public enum AcquireVoiceReadinessResultKind
{
    /// <summary>
    /// A ready probe-free lease was granted.
    /// </summary>
    Granted,

    /// <summary>
    /// Readiness blocks use.
    /// </summary>
    Blocked,

    /// <summary>
    /// State could not be proven quickly enough.
    /// </summary>
    TemporarilyUnavailable
}

/// <summary>
/// Represents the result of hot-path lease acquisition.
/// </summary>
public sealed record AcquireVoiceReadinessResult
{
    /// <summary>
    /// Construction goes through the factories, which fix the shape of each kind: Granted has a
    /// lease and no blockers, Blocked has a primary blocker and its list, and
    /// TemporarilyUnavailable has a reason and no lease.
    /// </summary>
    AcquireVoiceReadinessResult(
        AcquireVoiceReadinessResultKind kind,
        VoiceReadinessLease? lease,
        ReadinessBlocker? primaryBlocker,
        IReadOnlyList<ReadinessBlocker>? allBlockers,
        long? revision,
        VoiceReadinessUnavailableReason? unavailableReason = null)
    {
        // Kind is the discriminator; callers should switch on it before reading Lease,
        // PrimaryBlocker or UnavailableReason.
        Kind = kind;
        Lease = lease;
        PrimaryBlocker = primaryBlocker;
        // A null blocker list becomes an empty read-only collection, so AllBlockers is never null;
        // Granted and TemporarilyUnavailable results always expose zero blockers.
        AllBlockers = new ReadOnlyCollection<ReadinessBlocker>(
            (allBlockers ?? []).ToArray());
        // Revision may be null for Blocked and TemporarilyUnavailable results, but Granted always
        // copies the lease's revision.
        Revision = revision;
        UnavailableReason = unavailableReason;
    }

    /// <summary>
    /// Gets the result kind.
    /// </summary>
    public AcquireVoiceReadinessResultKind Kind { get; }

    /// <summary>
    /// Gets the granted lease.
    /// </summary>
    public VoiceReadinessLease? Lease { get; }

    /// <summary>
    /// Gets the selected blocker.
    /// </summary>
    public ReadinessBlocker? PrimaryBlocker { get; }

    /// <summary>
    /// Gets all observed blockers.
    /// </summary>
    public IReadOnlyList<ReadinessBlocker> AllBlockers { get; }

    /// <summary>
    /// Gets the current or captured readiness revision when one exists.
    /// </summary>
    public long? Revision { get; }

    /// <summary>
    /// Gets the temporary unavailability reason.
    /// </summary>
    public VoiceReadinessUnavailableReason? UnavailableReason { get; }

    /// <summary>
    /// Creates a granted result.
    /// </summary>
    public static AcquireVoiceReadinessResult Granted(VoiceReadinessLease lease) =>
        new(
            AcquireVoiceReadinessResultKind.Granted,
            lease,
            primaryBlocker: null,
            allBlockers: null,
            revision: lease.ReadinessRevision);

    /// <summary>
    /// Creates a blocked result.
    /// </summary>
    public static AcquireVoiceReadinessResult Blocked(
        ReadinessBlocker primaryBlocker,
        IReadOnlyList<ReadinessBlocker> allBlockers,
        long? revision) =>
        new(
            AcquireVoiceReadinessResultKind.Blocked,
            lease: null,
            primaryBlocker,
            allBlockers,
            revision);

    /// <summary>
    /// Creates a temporarily unavailable result.
    /// </summary>
    public static AcquireVoiceReadinessResult TemporarilyUnavailable(
        VoiceReadinessUnavailableReason reason,
        long? revision) =>
        new(
            AcquireVoiceReadinessResultKind.TemporarilyUnavailable,
            lease: null,
            primaryBlocker: null,
            allBlockers: null,
            revision,
            reason);
}

/// <summary>
/// Coordinates speculative readiness acquisition across voice turns.
/// </summary>
public interface IVoiceSpeculativeReadinessGate
{
    /// <summary>
    /// Begins speculative readiness acquisition.
    /// </summary>
    SpeculativeReadinessAcquisition BeginSpeculativeAcquisition(
        CancellationToken cancellationToken) =>
        new(AcquireSpeculativeAsync(cancellationToken), UsesPermissionCheckDeadline: false);

    /// <summary>
    /// Acquires speculative readiness for a hotkey-down interaction.
    /// </summary>
    Task<AcquireVoiceReadinessResult> AcquireSpeculativeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Identifies which speculative readiness flow a pressed hotkey owns.
/// </summary>
public readonly record struct SpeculativeReadinessAcquisition(
    Task<AcquireVoiceReadinessResult> Completion,
    bool UsesPermissionCheckDeadline);
