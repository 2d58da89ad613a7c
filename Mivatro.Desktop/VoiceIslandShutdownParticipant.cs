using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Quiesce takes the voice root and island presentation down so nothing new is shown; cleanup
/// stops the presenter and closes the island window if it was ever created.
/// </summary>
internal sealed class VoiceIslandShutdownParticipant(
    DesktopVoiceRootLifecycle voiceRoot,
    IslandPresentationCoordinator presentations,
    VoiceIslandPresenter presenter,
    Lazy<VoiceIslandWindow> window) : IHostShutdownParticipant
{
    public string Name => "stage-06-voice-island";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        voiceRoot.Quiesce();
        presentations.Quiesce();
        return Task.CompletedTask;
    }

    public async Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        await presenter.StopAsync(context.CancellationToken).ConfigureAwait(false);
        if (window.IsValueCreated)
            await window.Value.CloseForShutdownAsync().ConfigureAwait(false);
    }
}
