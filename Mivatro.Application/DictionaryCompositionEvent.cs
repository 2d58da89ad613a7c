namespace Mivatro.Application;

/// <summary>
/// An IME composition change in the observed field.
/// </summary>
public sealed record DictionaryCompositionEvent(
    DictionaryObservationIdentity Identity,
    DictionaryCompositionState State);
