/*
 * Attempts to dismiss one presentation generation and reports success as a boolean.
 */
namespace Mivatro.Application;

public interface IIslandDismissRequestSink
{
    bool TryDismiss(long presentationGeneration);
}
