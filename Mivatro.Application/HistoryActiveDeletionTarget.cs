namespace Mivatro.Application;

/// <summary>
/// A dictation still being written when saving was turned off; the store deletes it once it lands.
/// </summary>
public sealed record HistoryActiveDeletionTarget(
    HistoryOperationIdentity Identity,
    DateTimeOffset CreatedAtUtc,
    long AdmissionSequence);
