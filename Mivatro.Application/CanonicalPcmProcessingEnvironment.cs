/*
 * Runs posted actions one at a time, in the order they were written, on a single background task
 * that starts in the constructor; any thread may post.
 */
using System.Threading.Channels;

namespace Mivatro.Application;

internal sealed class CanonicalPcmProcessingEnvironment : IAsyncDisposable
{
    private readonly Channel<Action> _work = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });

    internal CanonicalPcmProcessingEnvironment()
    {
        Worker = Task.Run(RunAsync);
    }

    internal Task Worker { get; }

    internal bool TryPost(Action work) => _work.Writer.TryWrite(work);

    private async Task RunAsync()
    {
        await foreach (var action in _work.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // An exception thrown here ends the loop and faults Worker.
            action();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first lets the loop drain the queued actions and exit, so awaiting
        // Worker returns.
        _work.Writer.TryComplete();
        await Worker.ConfigureAwait(false);
    }
}
