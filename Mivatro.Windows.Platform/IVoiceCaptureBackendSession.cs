/*
 * A PCM capture backend that also exposes its NAudio WaveFormat.
 */
using NAudio.Wave;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface IVoiceCaptureBackendSession : IPcmCaptureBackend, IDisposable
{
    WaveFormat WaveFormat { get; }
}
