using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// One message between the app and the learning observer process. Kind is "Ready" (observer, with
/// the launch nonce and its process id), "Open" (app, with the target), "Opened", "Read" (app, with
/// the request), "Snapshot" (observer; the field text travels in Text, not in the snapshot),
/// "Composition", "Cancel" or "Exit".
/// </summary>
public sealed record DictionaryObserverMessage(
    string Kind,
    int Version,
    Guid Nonce,
    int ProcessId,
    DictionaryObservationIdentity Identity,
    DictionaryLearningTarget? Target,
    DictionaryLearningReadRequest? Request,
    DictionaryLearningSnapshot? Snapshot,
    DictionaryCompositionEvent? Composition,
    bool RequireFocus)
{
    public string? Text { get; init; }
}
