/*
 * Plays one interaction sound asynchronously and can optionally be cancelled.
 */
namespace Mivatro.Windows.Platform;

internal interface IInteractionSoundPlayer
{
    Task PlayAsync(VoiceInputInteractionSound sound, CancellationToken cancellationToken = default);
}
