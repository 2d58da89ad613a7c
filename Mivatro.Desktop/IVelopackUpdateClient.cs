/*
 * Wraps Velopack update operations: a check returns a version string or null, a download yields a
 * result, and apply installs the pending version and restarts. IsInstalled and PendingVersion
 * expose the current state.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatro.Application;
using Velopack;
using Velopack.Locators;

namespace Mivatro.Desktop;

internal interface IVelopackUpdateClient
{
    bool IsInstalled { get; }

    string? PendingVersion { get; }

    Task<string?> CheckForUpdatesAsync(CancellationToken cancellationToken);

    Task<UpdateOperationResult> DownloadAsync(CancellationToken cancellationToken);

    Task<UpdateOperationResult> ApplyPendingAndRestartAsync(CancellationToken cancellationToken);
}
