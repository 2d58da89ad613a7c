/*
 * Async store for a version that is ready to install, with load, save and clear, all cancellable;
 * loading may yield null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Windows.Platform;
using Serilog;

namespace Mivatro.Desktop;

internal interface IUpdateRecoveryStore
{
    Task<string?> LoadReadyVersionAsync(CancellationToken cancellationToken);

    Task SaveReadyVersionAsync(string version, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
