/*
 * Disposable preview meter that exposes Level, is updated by request, and can be stopped
 * separately from disposal.
 */
namespace Mivatro.Application;

public interface IOnboardingMicrophonePreviewMeter : IDisposable
{
    double Level
    {
        get;
    }

    void Update(OnboardingMicrophonePreviewRequest request);

    void Stop();
}
