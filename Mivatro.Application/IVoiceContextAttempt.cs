/*
 * Disposable per-attempt context that exposes a session, with freeze, suppress, release-collection
 * and cancel controls.
 */
namespace Mivatro.Application;

public interface IVoiceContextAttempt : IContextPublicationSource, IDisposable
{
    ContextSession Session
    {
        get;
    }

    void Freeze();

    void Suppress();

    void ReleaseCollection();

    void Cancel();
}
