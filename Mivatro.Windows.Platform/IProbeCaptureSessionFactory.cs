/*
 * Creates a probe session for a target, reporting data and stop exceptions through callbacks.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface IProbeCaptureSessionFactory
{
    IProbeCaptureSession Create(EffectiveCaptureTarget target, Action<AudioSampleFormat, ReadOnlyMemory<byte>, int> onData, Action<Exception> onStopped);
}
