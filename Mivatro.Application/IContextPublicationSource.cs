/*
 * PublicationChanged carries no argument, so handlers read Publication for the current value.
 */
namespace Mivatro.Application;

public interface IContextPublicationSource
{
    ContextPublication Publication { get; }

    event Action? PublicationChanged;

    void AtPublicationBoundary(Action<ContextPublication> start);
}
