namespace Mivatro.Application;

/// <summary>Represents the authoritative onboarding snapshot for the device and service associated with the selected root.</summary>
public sealed record DeviceOnboardingCompletionSnapshot
{
    /// <param name="isCompleted">Indicates whether the authoritative document marks this service's device onboarding complete.</param>
    /// <param name="documentRevision">A non-negative document counter associated with the snapshot.</param>
    /// <param name="kind">The kind of onboarding snapshot.</param>
    /// <param name="repairFailure">The typed failure, when durable repair evidence was not confirmed.</param>
    /// <param name="entryKind">The routing interpretation of Completed for this device, independent of repair metadata.</param>
    public DeviceOnboardingCompletionSnapshot(
        bool isCompleted,
        long documentRevision,
        DeviceOnboardingCompletionSnapshotKind kind = DeviceOnboardingCompletionSnapshotKind.Loaded,
        SettingsWriteFailureCode? repairFailure = null,
        DeviceOnboardingEntryKind entryKind = DeviceOnboardingEntryKind.Resume)
    {
        // Zero is accepted as a revision; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(documentRevision);
        // Enum.IsDefined rejects out-of-range casts such as (DeviceOnboardingEntryKind)99, which
        // would otherwise pass the FirstRun check below as a non-first-run value.
        if (!Enum.IsDefined(entryKind))
        {
            throw new ArgumentOutOfRangeException(nameof(entryKind));
        }
        // A first run is only valid for a Loaded snapshot that is not complete; a completed or
        // recovered snapshot always routes as a resume.
        if (entryKind == DeviceOnboardingEntryKind.FirstRun && (isCompleted || kind != DeviceOnboardingCompletionSnapshotKind.Loaded))
        {
            throw new ArgumentException("Only authoritative incomplete loaded snapshots may represent a first run.", nameof(entryKind));
        }
        // Kind and RepairFailure move together: RepairPending always carries a failure code, and
        // every other kind never does.
        if (kind == DeviceOnboardingCompletionSnapshotKind.RepairPending && !repairFailure.HasValue)
        {
            throw new ArgumentException("Repair-pending snapshots require a failure code.", nameof(repairFailure));
        }
        if (kind != DeviceOnboardingCompletionSnapshotKind.RepairPending && repairFailure.HasValue)
        {
            throw new ArgumentException("Only repair-pending snapshots may carry a failure code.", nameof(repairFailure));
        }
        // Only Loaded may report completion, so a recovered or repair-pending snapshot always
        // reads as incomplete.
        if (kind != DeviceOnboardingCompletionSnapshotKind.Loaded && isCompleted)
        {
            throw new ArgumentException("Recovered or repair-pending onboarding state must use the safe incomplete value.", nameof(isCompleted));
        }
        IsCompleted = isCompleted;
        DocumentRevision = documentRevision;
        Kind = kind;
        RepairFailure = repairFailure;
        EntryKind = entryKind;
    }

    public bool IsCompleted { get; }
    public long DocumentRevision { get; }
    public DeviceOnboardingCompletionSnapshotKind Kind { get; }
    public SettingsWriteFailureCode? RepairFailure { get; }
    public DeviceOnboardingEntryKind EntryKind { get; }
}
/// <summary>Describes the distinct, non-secret onboarding snapshot states.</summary>
public enum DeviceOnboardingCompletionSnapshotKind
{
    /// <summary>Authoritative state with durable backup evidence, when service-referenced.</summary>
    Loaded,
    /// <summary>Quarantined recovery evidence supports Resume pending repair.</summary>
    RecoveredPendingRepair,
    /// <summary>Intent is durable, but backup evidence still needs repair or re-confirmation.</summary>
    RepairPending
}

/// <summary>The completion state for the active authoritative settings document.</summary>
public abstract record DeviceOnboardingCompletionState
{
    /// <summary>
    /// The private constructor keeps the nested records below as the only derived types, so a
    /// switch over them covers every state.
    /// </summary>
    private DeviceOnboardingCompletionState() { }

    /// <summary>Creates a non-complete state before the current root has a successful authoritative load.</summary>
    public static DeviceOnboardingCompletionState NotLoaded() => new NotLoadedState();
    /// <summary>Creates a state from the authoritative document snapshot.</summary>
    public static DeviceOnboardingCompletionState Available(DeviceOnboardingCompletionSnapshot snapshot) =>
        new AvailableState(snapshot ?? throw new ArgumentNullException(nameof(snapshot)));
    /// <summary>Creates a non-complete state after an authoritative load fails.</summary>
    public static DeviceOnboardingCompletionState LoadFailed(SettingsWriteFailureCode failure) => new LoadFailedState(failure);
    /// <summary>Creates a non-complete state for an incompatible authoritative document schema.</summary>
    public static DeviceOnboardingCompletionState UnsupportedDocumentSchema() => new UnsupportedDocumentSchemaState();

    public sealed record NotLoadedState : DeviceOnboardingCompletionState;
    public sealed record AvailableState(DeviceOnboardingCompletionSnapshot Snapshot) : DeviceOnboardingCompletionState;
    public sealed record LoadFailedState(SettingsWriteFailureCode Failure) : DeviceOnboardingCompletionState;
    public sealed record UnsupportedDocumentSchemaState : DeviceOnboardingCompletionState;
}

/// <summary>
/// Kind, DocumentRevision, Changed and Failure are set only through the factories below, which keep
/// their combinations consistent.
/// </summary>
public sealed record DeviceOnboardingCompletionCommitResult
{
    private DeviceOnboardingCompletionCommitResult(
        DeviceOnboardingCompletionCommitKind kind,
        long? documentRevision = null,
        bool changed = false,
        SettingsWriteFailureCode? failure = null)
    {
        // A null revision passes this check; only a present negative value throws.
        if (documentRevision is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(documentRevision));
        }
        Kind = kind;
        DocumentRevision = documentRevision;
        Changed = changed;
        Failure = failure;
    }

    public DeviceOnboardingCompletionCommitKind Kind { get; }
    public long? DocumentRevision { get; }
    public bool Changed { get; }
    public SettingsWriteFailureCode? Failure { get; }

    /// <summary>
    /// Changed reports whether the commit altered the document; a commit that changed nothing still
    /// counts as Committed with its revision.
    /// </summary>
    public static DeviceOnboardingCompletionCommitResult Committed(long documentRevision, bool changed) =>
        new(DeviceOnboardingCompletionCommitKind.Committed, documentRevision, changed);
    /// <summary>
    /// A failed result never has a revision and always reports Changed as false.
    /// </summary>
    public static DeviceOnboardingCompletionCommitResult Failed(SettingsWriteFailureCode failure) => new(DeviceOnboardingCompletionCommitKind.Failed, failure: failure);
    /// <summary>
    /// An unsupported schema has no revision, no failure code and Changed false, so callers tell it
    /// apart by Kind alone.
    /// </summary>
    public static DeviceOnboardingCompletionCommitResult UnsupportedDocumentSchema() =>
        new(DeviceOnboardingCompletionCommitKind.UnsupportedDocumentSchema);
}

public abstract record AppRootState(long RootGeneration, AuthenticatedUser AuthenticatedUser);
