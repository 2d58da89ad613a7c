/*
 * Disposable level meter that is started on a capture endpoint id and exposes its Level and
 * whether it is running.
 */
namespace Mivatro.Application;

public interface IMicrophoneLevelMeter : IDisposable
{
    double Level
    {
        get;
    }

    bool IsRunning
    {
        get;
    }

    bool TryStart(string endpointId);
}
