namespace Mivatro.Application;

/// <summary>
/// Input audio preferences read once for each new attempt: whether the start and stop cues play,
/// and whether the default output is muted while capturing.
/// </summary>
public sealed record VoiceInputAudioPreferences(bool InteractionSoundsEnabled, bool MuteDuringVoiceInput);
