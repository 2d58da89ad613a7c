using Mivatro.Application;
using Velopack;

namespace Mivatro.Desktop;

/// <summary>
/// IVelopackUpdateClient over Velopack's UpdateManager reading the configured feed.
/// </summary>
internal sealed class VelopackUpdateClient(Uri feedUri) : IVelopackUpdateClient
{
    /// <summary>
    /// UpdateManager receives the feed as a string.
    /// </summary>
    private readonly UpdateManager _manager = new((feedUri ?? throw new ArgumentNullException(nameof(feedUri))).ToString());
    /// <summary>
    /// Result of the last check; null before any check or when none found an update. DownloadAsync
    /// downloads exactly this release.
    /// </summary>
    private UpdateInfo? _available;

    public bool IsInstalled => _manager.IsInstalled;

    public string? PendingVersion => _manager.UpdatePendingRestart?.Version.ToString();

    public async Task<string?> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is honoured only before the check starts, because the check call itself
        // takes no token.
        _available = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        return _available?.TargetFullRelease.Version.ToString();
    }

    public async Task<UpdateOperationResult> DownloadAsync(CancellationToken cancellationToken)
    {
        // A download without an earlier check that found an update fails with "update_not_found".
        if (_available is not { } update)
        {
            return UpdateOperationResult.Failure("update_not_found");
        }

        await _manager.DownloadUpdatesAsync(update, null, cancellationToken).ConfigureAwait(false);
        return UpdateOperationResult.Success();
    }

    public Task<UpdateOperationResult> ApplyPendingAndRestartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Applying requires an update that has already been downloaded and is pending restart.
        if (_manager.UpdatePendingRestart is not { } pending)
        {
            return Task.FromResult(UpdateOperationResult.Failure("update_not_ready"));
        }

        // The updater waits for this process to exit, so the app's own shutdown runs first.
        _manager.WaitExitThenApplyUpdates(pending, silent: false, restart: true);
        return Task.FromResult(UpdateOperationResult.Success());
    }
}
