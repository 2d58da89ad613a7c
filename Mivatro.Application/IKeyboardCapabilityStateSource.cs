/*
 * Provides keyboard capability state as a current snapshot plus a cancellable asynchronous stream
 * of snapshots.
 */
namespace Mivatro.Application;

public interface IKeyboardCapabilityStateSource
{
    KeyboardCapabilitySnapshot Current
    {
        get;
    }

    IAsyncEnumerable<KeyboardCapabilitySnapshot> WatchAsync(
        CancellationToken cancellationToken);
}
