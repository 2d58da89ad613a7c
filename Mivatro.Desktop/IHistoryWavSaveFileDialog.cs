/*
 * Asks for a save path for a history WAV file; the result is nullable, so callers must handle no
 * path.
 */
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal interface IHistoryWavSaveFileDialog
{
    ValueTask<string?> SelectDestinationAsync(string suggestedFileName, CancellationToken cancellationToken);
}
