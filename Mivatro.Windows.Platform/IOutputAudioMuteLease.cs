/*
 * A lease returned by the muter, with RestoreAsync as its only operation.
 */
namespace Mivatro.Windows.Platform;

internal interface IOutputAudioMuteLease
{
    Task RestoreAsync();
}
