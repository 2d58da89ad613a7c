/*
 * Immutable records for the history retry flow: a state snapshot with its entries, a commit of a
 * finished retry, and a client request and result. The commit and client result check their inputs
 * in the constructor and throw ArgumentException, so no instance exists with an outcome and text
 * that do not match. The request takes four values by constructor, while SessionId can be set only
 * through an object initializer.
 */
namespace Mivatro.Application;

public sealed record HistoryRetrySnapshotEntry(
    Guid OperationId,
    HistoryRecordId RecordId,
    string UserId,
    HistoryRetryState State);

public sealed record HistoryRetrySnapshot(
    HistoryRetryState State,
    Guid? OperationId,
    HistoryRecordId? RecordId,
    string? UserId,
    IReadOnlyList<HistoryRetrySnapshotEntry>? Entries = null)
{
    /// <summary>
    /// Stands in an empty array when Entries is null, so callers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<HistoryRetrySnapshotEntry> ActiveEntries => Entries ?? Array.Empty<HistoryRetrySnapshotEntry>();
}

public sealed record HistoryRetryCommit
{
    private readonly HistoryAudioReadLeaseId leaseId;
    private readonly Guid operationId;
    private readonly HistoryRetryOutcome outcome;
    private readonly string? text;
    private readonly DateTimeOffset completedAtUtc;

    public HistoryRetryCommit(
        HistoryAudioReadLeaseId leaseId,
        Guid operationId,
        HistoryRetryOutcome outcome,
        string? text,
        DateTimeOffset completedAtUtc)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException(
                "A retry operation ID must not be empty.",
                nameof(operationId));
        }

        // Checked before the text rule, so this outcome throws whatever text is supplied.
        if (outcome == HistoryRetryOutcome.AudioIntegrityFailure)
        {
            throw new ArgumentException(
                "An audio integrity failure must invalidate the audio lease instead of being committed as a retry result.",
                nameof(outcome));
        }

        // Text must be non-blank exactly when the outcome is Replaced or RawFallback; Replaced
        // with "  " gives true == true and throws, and any other outcome with "ok" gives false ==
        // false and throws.
        var mayReplaceText = outcome is
            HistoryRetryOutcome.Replaced or HistoryRetryOutcome.RawFallback;
        if (mayReplaceText == string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException(
                "Only a non-empty rewritten or raw-fallback result can replace history text.",
                nameof(text));
        }

        this.leaseId = leaseId;
        this.operationId = operationId;
        this.outcome = outcome;
        this.text = text;
        // Stored at offset zero with the same instant, so 10:00+02:00 becomes 08:00+00:00.
        this.completedAtUtc = completedAtUtc.ToUniversalTime();
    }

    public HistoryAudioReadLeaseId LeaseId => this.leaseId;
    public Guid OperationId => this.operationId;
    public HistoryRetryOutcome Outcome => this.outcome;
    public string? Text => this.text;
    public DateTimeOffset CompletedAtUtc => this.completedAtUtc;
}

/// <summary>
/// The constructor sets the four required values, and the init accessors allow copies made with a
/// with-expression to change them.
/// </summary>
public sealed record HistoryRetryClientRequest
{
    private readonly Guid operationId;
    private readonly AuthenticationAccountBinding accountBinding;
    private readonly VoiceLanguagePreferenceSnapshot languagePreference;
    private readonly HistoryAudioReadDescriptor audio;
    private readonly string? sessionId;

    public HistoryRetryClientRequest(
        Guid OperationId,
        AuthenticationAccountBinding AccountBinding,
        VoiceLanguagePreferenceSnapshot LanguagePreference,
        HistoryAudioReadDescriptor Audio)
    {
        this.operationId = OperationId;
        this.accountBinding = AccountBinding;
        this.languagePreference = LanguagePreference;
        this.audio = Audio;
    }

    public Guid OperationId
    {
        get => this.operationId;
        init => this.operationId = value;
    }

    public AuthenticationAccountBinding AccountBinding
    {
        get => this.accountBinding;
        init => this.accountBinding = value;
    }

    public VoiceLanguagePreferenceSnapshot LanguagePreference
    {
        get => this.languagePreference;
        init => this.languagePreference = value;
    }

    public HistoryAudioReadDescriptor Audio
    {
        get => this.audio;
        init => this.audio = value;
    }

    /// <summary>
    /// Stays null unless set in an object initializer, because the constructor does not take it.
    /// </summary>
    public string? SessionId
    {
        get => this.sessionId;
        init => this.sessionId = value;
    }

    /// <summary>
    /// Returns only the four constructor values; SessionId is not part of positional
    /// deconstruction.
    /// </summary>
    public void Deconstruct(
        out Guid OperationId,
        out AuthenticationAccountBinding AccountBinding,
        out VoiceLanguagePreferenceSnapshot LanguagePreference,
        out HistoryAudioReadDescriptor Audio)
    {
        OperationId = this.OperationId;
        AccountBinding = this.AccountBinding;
        LanguagePreference = this.LanguagePreference;
        Audio = this.Audio;
    }
}

/// <summary>
/// Unlike the commit, this accepts any outcome, AudioIntegrityFailure included, and carries no
/// operation ID or lease.
/// </summary>
public sealed record HistoryRetryClientResult
{
    private readonly HistoryRetryOutcome outcome;
    private readonly string? text;

    public HistoryRetryClientResult(
        HistoryRetryOutcome outcome,
        string? text = null)
    {
        // Same pairing rule as the commit: RawFallback with null text throws, and a non-text
        // outcome with null text passes.
        var requiresText = outcome is
            HistoryRetryOutcome.Replaced or HistoryRetryOutcome.RawFallback;
        if (requiresText == string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException(
                "Only a non-empty rewritten or raw-fallback result can return retry text.",
                nameof(text));
        }

        this.outcome = outcome;
        this.text = text;
    }

    public HistoryRetryOutcome Outcome => this.outcome;
    public string? Text => this.text;
}
