/*
 * Read side of voice attempts, with current and last attempt snapshots, the current runtime
 * keyboard gate snapshot, and a cancellable stream of attempt snapshots.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public interface IVoiceAttemptStateSource
{
    VoiceAttemptSnapshot CurrentAttempt
    {
        get;
    }

    VoiceAttemptSnapshot LastAttempt
    {
        get;
    }

    RuntimeKeyboardGateSnapshot CurrentRuntimeGate
    {
        get;
    }

    IAsyncEnumerable<VoiceAttemptSnapshot> WatchAsync(
        CancellationToken cancellationToken);
}
