/*
 * The two interaction sounds: capture started and capture stopped.
 */
namespace Mivatro.Windows.Platform;

internal enum VoiceInputInteractionSound
{
    CaptureStarted = 0,
    CaptureStopped = 1,
}
