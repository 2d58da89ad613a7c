/*
 * A disposable capture session that is controlled through Start and Stop.
 */
namespace Mivatro.Windows.Platform;

internal interface IProbeCaptureSession : IDisposable
{
    void Start();
    void Stop();
}
