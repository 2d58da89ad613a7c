/*
 * Disposable PCM capture backend controlled by parameterless Start and Stop calls.
 */
namespace Mivatro.Application;

public interface IPcmCaptureBackend : IDisposable
{
    void Start();

    void Stop();
}
