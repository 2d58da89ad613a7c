/*
 * 16 kHz mono 16-bit PCM, so block align is 1 channel × 2 bytes = 2.
 */
namespace Mivatro.Windows.Platform;

internal static class CanonicalVoicePcmFormat
{
    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;
    public const int BlockAlign = 2;
}
