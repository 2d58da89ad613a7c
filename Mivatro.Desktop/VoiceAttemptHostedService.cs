using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Starts the voice-attempt runtime with the host, after the keyboard subsystem, and stops it
/// through the shared shutdown participant.
/// </summary>
internal sealed class VoiceAttemptHostedService(
    IVoiceAttemptLifecycle lifecycle,
    VoiceAttemptShutdownParticipant shutdownParticipant,
    ILogger<VoiceAttemptHostedService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var registration = await lifecycle.StartAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Voice attempt runtime started. Keyboard consumer registration: {Registration}", registration);
    }

    public Task StopAsync(CancellationToken cancellationToken) =>
        shutdownParticipant.StopFromGenericHostAsync(cancellationToken);
}
