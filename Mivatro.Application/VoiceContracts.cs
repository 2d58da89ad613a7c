namespace Mivatro.Application;

/// <summary>
/// Limits of the voice transcription protocol.
/// </summary>
internal static class VoiceContracts
{
    /// <summary>
    /// The most canonical PCM one rewrite session carries: ten minutes at 32,000 bytes a second.
    /// </summary>
    internal const int WsRewriteMaximumPcmBytes = VoiceAttemptOptions.CanonicalAudioBytesPerSecond * 600;
}
