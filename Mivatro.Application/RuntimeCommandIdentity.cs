namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator
{
    /// <summary>
    /// Keyboard identity last published by the runtime; a HelperInstanceGeneration of 0 accepts any
    /// helper generation.
    /// </summary>
    internal sealed record RuntimeCommandIdentity(
        long EngineEpoch,
        long KeyboardRevision,
        long ControlRevision,
        long HelperInstanceGeneration)
    {
        /// <summary>
        /// A stored HelperInstanceGeneration of 0 accepts any helper: with 0, an envelope for
        /// helper 7 matches; with 3, it does not.
        /// </summary>
        internal bool Matches(long engineEpoch, long keyboardRevision, long controlRevision, long helperInstanceGeneration) =>
            EngineEpoch == engineEpoch && KeyboardRevision == keyboardRevision && ControlRevision == controlRevision &&
            (HelperInstanceGeneration == 0 || HelperInstanceGeneration == helperInstanceGeneration);

        internal bool Matches(RuntimeKeyboardCommandEnvelope envelope) =>
            Matches(envelope.EngineEpoch, envelope.KeyboardRevision, envelope.ControlRevision, envelope.HelperInstanceGeneration);
    }
}
