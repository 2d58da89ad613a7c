
namespace Mivatro.Application;

/// <summary>Stable identity of one retained voice-history record.</summary>
public readonly record struct HistoryRecordId
{
    /// <summary>Creates an identifier from an exact GUID value.</summary>
    public HistoryRecordId(Guid value)
    {
        // Guid.Empty is rejected, so default(HistoryRecordId) is the only way to get an all-zero
        // value and never passes through this check.
        if (value == Guid.Empty)
            throw new ArgumentException("A history record ID must not be empty.", nameof(value));

        Value = value;
    }

    /// <summary>Exact GUID value.</summary>
    public Guid Value { get; }

    /// <summary>Creates a history identifier from its exact dictation attempt owner.</summary>
    public static HistoryRecordId From(VoiceAttemptId attemptId) => new(attemptId.Value);

    /// <inheritdoc/>
    public override string ToString() => Value.ToString("D").ToLowerInvariant();
}

/// <summary>
/// Identity of one history write operation for a record and owner generation.
/// </summary>
public readonly record struct HistoryOperationIdentity
{
    /// <summary>Creates an immutable operation identity.</summary>
    public HistoryOperationIdentity(
        HistoryRecordId recordId,
        long ownerGeneration,
        string userId)
    {
        // Zero and negative generations are rejected; a default instance of this struct still
        // holds zero, so checks made only here do not cover default values.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ownerGeneration);
        // Null, empty and whitespace-only user IDs all throw, and the stored string is not
        // trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        RecordId = recordId;
        OwnerGeneration = ownerGeneration;
        UserId = userId;
    }

    /// <summary>Stable history record ID.</summary>
    public HistoryRecordId RecordId { get; }

    /// <summary>Positive generation of this operation.</summary>
    public long OwnerGeneration { get; }

    /// <summary>Non-blank user scope.</summary>
    public string UserId { get; }
}

/// <summary>
/// Identity of one attempt for a history record and owner generation.
/// </summary>
public readonly record struct HistoryAttemptKey
{
    /// <summary>Creates an attempt key.</summary>
    public HistoryAttemptKey(HistoryRecordId recordId, long ownerGeneration)
    {
        // Same positive-generation rule as HistoryOperationIdentity, so an attempt key built from
        // an operation identity's record ID and generation always passes.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ownerGeneration);

        RecordId = recordId;
        OwnerGeneration = ownerGeneration;
    }

    /// <summary>Stable history record ID.</summary>
    public HistoryRecordId RecordId { get; }
    /// <summary>Positive owner generation.</summary>
    public long OwnerGeneration { get; }
}

/// <summary>Account scope under which one dictation attempt was admitted.</summary>
public readonly record struct HistoryAccountScope
{
    /// <summary>Creates a non-blank account scope.</summary>
    public HistoryAccountScope(string userId, long generation)
    {
        // The user ID is checked before the generation, so when both are invalid the caller sees
        // the ArgumentException for the user ID.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(generation);

        UserId = userId;
        Generation = generation;
    }

    /// <summary>Stable user identity.</summary>
    public string UserId { get; }
    /// <summary>Storage account generation.</summary>
    public long Generation { get; }
}

/// <summary>Storage capability snapshot at a given revision.</summary>
public sealed record HistoryStorageCapabilitySnapshot(
    HistoryStorageCapability Capability,
    bool CanSaveNewHistory,
    long Revision);

/// <summary>Operation metadata supplied when a dictation attempt enters transcription.</summary>
public sealed record HistoryAdmission
{
    /// <summary>Creates immutable history admission data.</summary>
    public HistoryAdmission(
        HistoryOperationIdentity Identity,
        DateTimeOffset CreatedAtUtc,
        VoiceLanguagePreferenceSnapshot LanguagePreference)
    {
        this.Identity = Identity;
        // ToUniversalTime keeps the instant but sets the offset to zero, so 14:00+02:00 is stored
        // as 12:00+00:00; the init setter can later assign a value that skips this step.
        this.CreatedAtUtc = CreatedAtUtc.ToUniversalTime();
        // The language snapshot is required even though the record is nullable-annotated
        // elsewhere, so a null argument fails here instead of at first use.
        this.LanguagePreference = LanguagePreference
            ?? throw new ArgumentNullException(nameof(LanguagePreference));
    }

    /// <summary>Operation identity.</summary>
    public HistoryOperationIdentity Identity { get; init; }
    /// <summary>Optional session identifier.</summary>
    public string? SessionId { get; init; }
    /// <summary>Creation time normalized to UTC.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>Language preference captured before transcription.</summary>
    public VoiceLanguagePreferenceSnapshot LanguagePreference { get; init; }

    /// <summary>Deconstructs the admission into its constructor values.</summary>
    public void Deconstruct(
        out HistoryOperationIdentity Identity,
        out DateTimeOffset CreatedAtUtc,
        out VoiceLanguagePreferenceSnapshot LanguagePreference)
    {
        // SessionId is not part of the deconstruction, so pattern matching against the three
        // constructor values ignores it.
        Identity = this.Identity;
        CreatedAtUtc = this.CreatedAtUtc;
        LanguagePreference = this.LanguagePreference;
    }
}

/// <summary>Admission result for a dictation attempt.</summary>
public sealed record HistoryAdmissionDecision(
    HistoryAdmissionDecisionKind Kind,
    long? AdmissionSequence = null,
    long? PolicyGeneration = null)
{
    /// <summary>Whether the caller may open/write the admitted attempt.</summary>
    public bool Accepted => Kind == HistoryAdmissionDecisionKind.Accepted;
}

/// <summary>One ordered PCM16 audio chunk for an operation.</summary>
public sealed record HistoryPcmChunk(
    HistoryOperationIdentity Identity,
    long ChunkSequence,
    ReadOnlyMemory<byte> Pcm16,
    bool GapBefore);
