/*
 * Immutable records for a dictionary-learning observation: the target control, an identity of
 * session and generations, the baseline text read, and an admission bundling these with the
 * delivered text and account, plus read requests keyed by the same identity.
 */
namespace Mivatro.Application;

public sealed record DictionaryLearningTarget(
    int ProcessId,
    long ProcessStartIdentity,
    long WindowHandle,
    string ControlIdentity,
    string ReadMethod,
    DictionaryKnownState Available = DictionaryKnownState.Unknown,
    DictionaryKnownState Editable = DictionaryKnownState.Unknown);

/// <summary>
/// As a record struct, two identities are equal only when the session and both generations match.
/// </summary>
public readonly record struct DictionaryObservationIdentity(
    Guid SessionId,
    long Generation,
    long ObserverGeneration);

/// <summary>
/// Selection quality and sensitivity default to Unknown.
/// </summary>
public sealed record DictionaryLearningBaseline(
    string FullText,
    DictionaryTextCompleteness Completeness,
    bool IsTrustworthy,
    TimeSpan ReadStartedAt,
    TimeSpan ReadCompletedAt,
    DictionarySelectionQuality SelectionQuality = DictionarySelectionQuality.Unknown,
    DictionaryKnownState Sensitive = DictionaryKnownState.Unknown);

public sealed record DictionaryLearningObservationAdmission(
    DictionaryObservationIdentity Identity,
    TextDeliveryIdentity DeliveryIdentity,
    AuthenticationAccountBinding Account,
    DictionaryLearningSource Source,
    string DeliveredText,
    DictionaryLearningTarget Target,
    DictionaryLearningBaseline Baseline)
{
    /// <summary>
    /// Stays null unless set in an object initializer.
    /// </summary>
    public string? VoiceSessionId { get; init; }
}

/// <summary>
/// By default a request has no IME wait, is not a confirmation read, and has composition revision
/// 0.
/// </summary>
public sealed record DictionaryLearningReadRequest(
    DictionaryObservationIdentity Identity,
    long Sequence,
    Guid? ImeWaitId = null,
    bool ConfirmationRead = false,
    long CompositionRevision = 0);
