/*
 * Begins muting the default output and returns a lease used to restore it.
 */
namespace Mivatro.Windows.Platform;

internal interface IOutputAudioMuter
{
    Task<IOutputAudioMuteLease> BeginMuteDefaultOutputAsync(CancellationToken cancellationToken = default);
}
