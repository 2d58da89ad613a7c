/*
 * Worker process contract: start, send messages, terminate and await exit, while incoming messages
 * and faults arrive through events; ExitCode is nullable.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface IContextWorkerProcess : IAsyncDisposable
{
    event Action<ContextIpcMessage> MessageReceived;
    event Action<ContextWorkerStopReason> Faulted;
    int? ExitCode { get; }
    Task StartAsync(CancellationToken cancellationToken);
    Task SendAsync(ContextIpcMessage message, CancellationToken cancellationToken);
    void Terminate();
    Task WaitForExitAsync();
}
