using System.Runtime.CompilerServices;

namespace Mivatro.Application;

/// <summary>
/// Application-facing history service; every call runs inside a lease from the operation gate, so
/// once shutdown begins calls return a shutdown or unavailable result instead of throwing.
/// </summary>
public sealed class HistoryUserService : IHistoryUserService
{
    private readonly IHistoryRepository _repository;
    private readonly IHistoryCopyCoordinator _copy;
    private readonly IHistoryRetryCoordinator _retry;
    private readonly IHistoryWavExportCoordinator _wavExport;
    private readonly IHistoryIngressControl _ingressControl;
    private readonly HistoryUserOperationGate _operations;

    public HistoryUserService(
        IHistoryRepository repository,
        IHistoryCopyCoordinator copy,
        IHistoryRetryCoordinator retry,
        IHistoryWavExportCoordinator wavExport,
        IHistoryIngressControl ingressControl,
        HistoryUserOperationGate operations)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _copy = copy ?? throw new ArgumentNullException(nameof(copy));
        _retry = retry ?? throw new ArgumentNullException(nameof(retry));
        _wavExport = wavExport ?? throw new ArgumentNullException(nameof(wavExport));
        _ingressControl = ingressControl ?? throw new ArgumentNullException(nameof(ingressControl));
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
    }

    public HistoryStorageCapabilitySnapshot StorageCapability => _repository.StorageCapability;

    public HistoryRetrySnapshot RetrySnapshot => _retry.Snapshot;

    public Task<HistoryCommandResult> ReprobeStorageAsync(CancellationToken cancellationToken)
        => RunCommandAsync(_repository.ReprobeStorageAsync, cancellationToken);

    /// <summary>
    /// Reads fall back to Unavailable with no payload when the service is shutting down.
    /// </summary>
    public Task<HistoryPageResult> GetPageAsync(
        HistoryPageRequest request,
        CancellationToken cancellationToken)
        => RunAsync(
            token => _repository.GetPageAsync(request, token),
            new HistoryPageResult(HistoryReadResultKind.Unavailable, null),
            cancellationToken);

    public Task<HistoryDetailResult> GetDetailAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
        => RunAsync(
            token => _repository.GetDetailAsync(account, target, token),
            new HistoryDetailResult(HistoryReadResultKind.Unavailable, null),
            cancellationToken);

    public Task<HistoryRetentionResult> GetRetentionPolicyAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken)
        => RunAsync(
            token => _repository.GetRetentionPolicyAsync(account, token),
            new HistoryRetentionResult(
                HistoryReadResultKind.Unavailable,
                default,
                default),
            cancellationToken);

    public Task<HistoryDetailResult> GetDetailByIdAsync(
        HistoryAccountScope account,
        HistoryRecordId recordId,
        CancellationToken cancellationToken)
        => RunAsync(
            token => _repository.GetDetailByIdAsync(account, recordId, token),
            new HistoryDetailResult(HistoryReadResultKind.Unavailable, null),
            cancellationToken);

    public Task<HistoryCommandResult> CopyAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
        => RunCommandAsync(token => _copy.CopyAsync(account, target, token), cancellationToken);

    public Task<HistoryCommandResult> RetryAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        bool confirmTextReplacement,
        CancellationToken cancellationToken)
        => RunCommandAsync(
            token => _retry.RetryAsync(account, target, confirmTextReplacement, token),
            cancellationToken);

    public Task<HistoryCommandResult> CancelRetryAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken)
        => RunCommandAsync(
            token => _retry.CancelAsync(account, token),
            cancellationToken);

    public Task<HistoryCommandResult> ExportWavAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
        => RunCommandAsync(
            token => _wavExport.ExportAsync(account, target, token),
            cancellationToken);

    public Task<HistoryCommandResult> DeleteAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
        => RunCommandAsync(token => _repository.DeleteAsync(account, target, token), cancellationToken);

    public async Task<HistoryCommandResult> SetRetentionPolicyAsync(
        HistoryRetentionChange change,
        CancellationToken cancellationToken)
        => await RunCommandAsync(token => SetRetentionPolicyCoreAsync(change, token), cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Streams changes for as long as the lease is held. The stream ends quietly if the gate
    /// refuses entry or shuts down, or if the repository stream completes.
    /// </summary>
    public async IAsyncEnumerable<HistoryChange> WatchChangesAsync(
        HistoryAccountScope account,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var lease = _operations.TryEnter(cancellationToken);
        if (lease is null)
        {
            yield break;
        }

        // Both the stream and its enumerator are bound to the lease token, so a shutdown stops the
        // stream.
        await using var enumerator = _repository.WatchChangesAsync(
            account,
            lease.Cancellation)
            .GetAsyncEnumerator(lease.Cancellation);
        while (true)
        {
            HistoryChange change;
            // A yield cannot sit inside a try that has a catch, so MoveNext is wrapped in the try
            // and the yield comes after it.
            try
            {
                var moved = await enumerator
                    .MoveNextAsync()
                    .ConfigureAwait(false);
                if (!moved)
                {
                    yield break;
                }

                change = enumerator.Current;
            }
            catch (OperationCanceledException)
                when (lease.ShutdownRequested &&
                    !cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            yield return change;
        }
    }

    /// <summary>
    /// When saving is turned off with confirmation, intake is suppressed first, so new records
    /// cannot arrive while the repository applies the change. The targets that were still active
    /// are passed along with it.
    /// </summary>
    private async Task<HistoryCommandResult> SetRetentionPolicyCoreAsync(
        HistoryRetentionChange change,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (change.Policy == HistoryRetentionPolicy.DoNotSave &&
            change.ConfirmDestructiveChange)
        {
            var suppression = _ingressControl.SuppressForDoNotSave(change.Account.UserId);
            HistoryCommandResult doNotSaveResult;
            try
            {
                var admitted = change with
                {
                    ActiveTargets = suppression.ActiveTargets,
                };
                doNotSaveResult = await _repository.SetRetentionPolicyAsync(
                    admitted,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _ingressControl.ResolveDoNotSave(suppression, HistoryCommandStatus.Rejected);
                throw;
            }

            _ingressControl.ResolveDoNotSave(suppression, doNotSaveResult.Status);
            // Only a Pending result carries the suppression's deferred completion, so callers can
            // wait for in-flight work to finish.
            return doNotSaveResult.Status == HistoryCommandStatus.Pending
                ? doNotSaveResult with
                {
                    DeferredCompletion = suppression.DeferredCompletion,
                }
                : doNotSaveResult;
        }

        // The generation is captured before the write, so applying the writable policy afterwards
        // can tell whether a do-not-save suppression happened in between.
        var generation = _ingressControl.GetSuppressionGeneration(change.Account.UserId);
        var result = await _repository.SetRetentionPolicyAsync(change, cancellationToken)
            .ConfigureAwait(false);
        // An unconfirmed DoNotSave change is still forwarded to the repository, but it never
        // reaches the writable-policy step.
        if (change.Policy != HistoryRetentionPolicy.DoNotSave)
        {
            _ingressControl.ApplyWritableRetentionPolicy(
                change.Account,
                generation,
                result.Status);
        }

        return result;
    }

    private Task<HistoryCommandResult> RunCommandAsync(
        Func<CancellationToken, Task<HistoryCommandResult>> action,
        CancellationToken cancellationToken)
        => RunAsync(
            action,
            new HistoryCommandResult(HistoryCommandStatus.Shutdown, null),
            cancellationToken);

    /// <summary>
    /// Runs one call under a gate lease. If the gate refuses entry, the supplied shutdown result is
    /// returned and the action never runs.
    /// </summary>
    private async Task<TResult> RunAsync<TResult>(
        Func<CancellationToken, Task<TResult>> action,
        TResult shutdownResult,
        CancellationToken cancellationToken)
    {
        using var operation = _operations.TryEnter(cancellationToken);
        if (operation is null)
        {
            return shutdownResult;
        }

        try
        {
            // The action gets the lease token rather than the caller's, so a shutdown can cancel
            // work that is already in flight.
            return await action(operation.Cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (operation.ShutdownRequested && !cancellationToken.IsCancellationRequested)
        {
            return shutdownResult;
        }
    }
}
