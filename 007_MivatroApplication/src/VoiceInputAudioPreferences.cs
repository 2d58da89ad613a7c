namespace Mivatro.Application;

/// <summary>
/// Input audio preferences read once for each new attempt.
/// </summary>
public sealed record VoiceInputAudioPreferences;
