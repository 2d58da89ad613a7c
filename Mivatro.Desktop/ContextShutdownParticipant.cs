/*
 * Adapts the voice context service to host shutdown: quiescing calls its synchronous Quiesce, and
 * cleanup awaits its asynchronous disposal until the shutdown token cancels the wait.
 */
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed class ContextShutdownParticipant(WindowsVoiceContextService contextService) : IHostShutdownParticipant
{
    public string Name => "voice-context";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        contextService.Quiesce();
        return Task.CompletedTask;
    }

    public Task CleanupAsync(HostShutdownContext context)
    {
        return contextService.DisposeAsync().AsTask().WaitAsync(context.CancellationToken);
    }
}
