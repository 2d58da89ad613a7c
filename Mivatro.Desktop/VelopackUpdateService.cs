/*
 * Tracks and drives desktop app updates through an injected Velopack update client. It also
 * forwards voice-attempt analytics to an analytics client. The update service exposes three public
 * operations: GetAsync reconciles state, CheckAndDownloadAsync runs a background check and
 * download, and PerformPrimaryActionAsync applies a staged update and exits. One semaphore
 * serializes these operations, and each first loads the persisted ready-version marker once. State
 * is published as an UpdateSnapshot through SetCurrent, which raises StateChanged, and every step
 * is reported to local diagnostics and optional analytics. The adapter at the end sends voice
 * facts to analytics, or records a local diagnostic code when a fact has no event.
 */
using Mivatro.Application;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace Mivatro.Desktop;

/// <summary>
/// The client, logger, recovery store and window controller are required and null-checked. The
/// analytics collaborators may be null and are then skipped. Missing local diagnostics are replaced
/// by a no-op instance so calls need no null checks.
/// </summary>
internal sealed class VelopackUpdateService(
    IVelopackUpdateClient client,
    ILogger<VelopackUpdateService> logger,
    IUpdateRecoveryStore recoveryStore,
    IDesktopWindowController windowController,
    IAnalyticsClient? analytics = null,
    IAnalyticsUpdateTracking? analyticsUpdates = null,
    DesktopAnalyticsLifecycle? analyticsLifecycle = null,
    ILocalDiagnostics? localDiagnostics = null) : IUpdateService, IUpdateBackgroundCoordinator
{
    /// <summary>
    /// A single-slot gate, so only one of the three public operations runs at a time. Each one
    /// waits before its try block, so a wait cancelled before acquiring never releases a slot it
    /// does not hold.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly IVelopackUpdateClient _client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly ILogger<VelopackUpdateService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly IUpdateRecoveryStore _recoveryStore = recoveryStore ?? throw new ArgumentNullException(nameof(recoveryStore));
    private readonly IDesktopWindowController _windowController = windowController ?? throw new ArgumentNullException(nameof(windowController));
    private readonly IAnalyticsClient? _analytics = analytics;
    private readonly IAnalyticsUpdateTracking? _analyticsUpdates = analyticsUpdates;
    private readonly DesktopAnalyticsLifecycle? _analyticsLifecycle = analyticsLifecycle;
    private readonly ILocalDiagnostics _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
    /// <summary>
    /// Starts as None and changes only through SetCurrent. The shown code only ever builds None or
    /// Ready snapshots.
    /// </summary>
    private UpdateSnapshot _current = None();
    /// <summary>
    /// Holds the version the last check reported. MarkReadyAsync resets it to null once that
    /// version is staged.
    /// </summary>
    private string? _availableVersion;
    /// <summary>
    /// Becomes true only after EnsureRecoveryLoadedAsync finishes. If the load throws, it stays
    /// false and the next operation tries again.
    /// </summary>
    private bool _recoveryLoaded;

    public event EventHandler? StateChanged;

    /// <summary>
    /// Returns the last published snapshot without waiting on the gate.
    /// </summary>
    public UpdateSnapshot Current => _current;

    public async Task<UpdateSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var local = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.Update, DiagnosticStage.UpdateCompatibility);
        try
        {
            await EnsureRecoveryLoadedAsync(local, cancellationToken).ConfigureAwait(false);
            // When the client reports it is not installed, the state is forced to None and the run
            // is logged as skipped rather than failed.
            if (!_client.IsInstalled)
            {
                SetCurrent(None());
                local.Finish(DiagnosticKind.Skipped, DiagnosticReason.Unavailable, DiagnosticExceptionKind.None);
                return _current;
            }

            var pending = _client.PendingVersion;
            if (pending is not null)
            {
                // The store is rewritten only when the state is not already Ready for this exact
                // version, using an ordinal comparison. Example: Ready "1.2.0" with pending
                // "1.2.0" does nothing, while pending "1.3.0" saves the marker and publishes a new
                // snapshot.
                if (_current.Availability != UpdateAvailability.Ready || !string.Equals(_current.Version, pending, StringComparison.Ordinal))
                {
                    await MarkReadyAsync(local, pending, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (_current.Availability == UpdateAvailability.Ready)
            {
                // The state says Ready but the client has nothing pending. The marker is cleared
                // before the reset, so a later restart cannot restore a Ready state that no longer
                // exists.
                await _recoveryStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                SetCurrent(None());
            }

            local.Finish(DiagnosticKind.Success, DiagnosticReason.None, DiagnosticExceptionKind.None);
            return _current;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded and rethrown. Any other failure below is swallowed instead.
            local.Finish(DiagnosticKind.Cancelled, DiagnosticReason.OperationCancelled, DiagnosticExceptionKind.None);
            throw;
        }
        catch (Exception exception)
        {
            // Errors are logged, the state is reset to None, and that snapshot is returned, so
            // callers see "no update" instead of an exception.
            _logger.LogWarning(exception, "Velopack update recovery failed.");
            local.Fail(exception);
            SetCurrent(None());
            return _current;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Runs in order: load recovery, reconcile an already staged update, check for a new version,
    /// download it, then confirm via the client's pending version before marking Ready. Each early
    /// return leaves a diagnostic record explaining why the later stages did not run.
    /// </summary>
    public async Task CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var local = new LocalDiagnosticOperation(
            _localDiagnostics,
            DiagnosticFeature.Update,
            DiagnosticStage.UpdateOperation,
            action: DiagnosticAction.Check);
        // These stay null until their phase begins. The catch blocks can then finish only the
        // telemetry for phases that actually started.
        AnalyticsOperationContext? check = null;
        AnalyticsOperationContext? download = null;
        try
        {
            await EnsureRecoveryLoadedAsync(local, cancellationToken).ConfigureAwait(false);
            if (!_client.IsInstalled)
            {
                local.Finish(DiagnosticKind.Skipped, DiagnosticReason.Unavailable, DiagnosticExceptionKind.None);
                return;
            }

            var pending = _client.PendingVersion;
            // An update is already staged, so no network check is made. The method only makes sure
            // the snapshot and store say Ready for it.
            if (pending is not null)
            {
                if (_current.Availability != UpdateAvailability.Ready || _current.Version != pending)
                {
                    local.Record(
                        DiagnosticStage.UpdateResultValidation,
                        DiagnosticKind.Observed,
                        code: DiagnosticCode.PendingReady);
                    await MarkReadyAsync(local, pending, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    local.Record(
                        DiagnosticStage.UpdateResultValidation,
                        DiagnosticKind.Observed,
                        code: DiagnosticCode.PendingAlreadyReady);
                }
                local.Record(DiagnosticStage.UpdateCheck, DiagnosticKind.Skipped, DiagnosticReason.Unavailable);
                local.Finish(DiagnosticKind.Success, DiagnosticReason.None, DiagnosticExceptionKind.None);
                return;
            }

            // Ready with nothing pending means the staged update has gone. The method clears the
            // marker, resets to None and skips the check this round, so the next call performs a
            // real check.
            if (_current.Availability == UpdateAvailability.Ready)
            {
                local.Record(
                    DiagnosticStage.UpdateResultValidation,
                    DiagnosticKind.Observed,
                    code: DiagnosticCode.NoPending);
                await local.StepAsync(DiagnosticStage.UpdateRecoveryStateChange, () => _recoveryStore.ClearAsync(cancellationToken))
                    .ConfigureAwait(false);
                SetCurrent(None());
                local.Record(DiagnosticStage.UpdateCheck, DiagnosticKind.Skipped, DiagnosticReason.Unavailable);
                local.Finish(DiagnosticKind.Success, DiagnosticReason.None, DiagnosticExceptionKind.None);
                return;
            }

            // Returns null when no analytics client is present, which is why the Finish calls use
            // the null-conditional operator.
            check = UpdateTelemetry("check", "automatic");
            var availableVersion = await local.StepAsync(
                DiagnosticStage.UpdateCheck,
                () => _client.CheckForUpdatesAsync(cancellationToken)).ConfigureAwait(false);
            _availableVersion = availableVersion;
            // The outcome is "available" or "no_update". target_version is attached only when a
            // version was found.
            check?.Finish("mivatro.update.operation_finished", _availableVersion is null ? "no_update" : "available", _availableVersion is null ? null : AnalyticsProperties.Strings(("target_version", _availableVersion)));
            local.Record(
                DiagnosticStage.UpdateResultValidation,
                DiagnosticKind.Observed,
                code: _availableVersion is null ? DiagnosticCode.NoAvailable : DiagnosticCode.CandidateAccepted);
            if (_availableVersion is null)
            {
                SetCurrent(None());
                local.Record(DiagnosticStage.UpdateDownload, DiagnosticKind.Skipped, DiagnosticReason.NoUpdate);
                local.Finish(DiagnosticKind.Success, DiagnosticReason.None, DiagnosticExceptionKind.None);
                return;
            }

            download = UpdateTelemetry("download", "automatic", _availableVersion);
            // The mapper turns the download result into a diagnostic kind, so a failed result is
            // recorded as a failure without throwing.
            var result = await local.StepAsync(
                DiagnosticStage.UpdateDownload,
                () => _client.DownloadAsync(cancellationToken),
                value => value.Succeeded
                    ? (DiagnosticKind.Success, DiagnosticReason.None)
                    : (DiagnosticKind.Failure, DiagnosticReason.UpdateFailed)).ConfigureAwait(false);
            // On a failed download, the error code goes to telemetry and logs and the snapshot is
            // left unchanged.
            if (!result.Succeeded)
            {
                download?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure(result.ErrorCode, "update"));
                _logger.LogWarning("Velopack update download did not complete. ErrorCode: {ErrorCode}", result.ErrorCode);
                local.Finish(DiagnosticKind.Failure, DiagnosticReason.UpdateFailed, DiagnosticExceptionKind.None);
                return;
            }

            // Success is accepted only once the client reports a pending version. The version
            // marked Ready is the one read back here, not the checked _availableVersion.
            var readyVersion = _client.PendingVersion;
            if (readyVersion is null)
            {
                download?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure("unavailable", "update"));
                _logger.LogWarning("Velopack update download completed without a pending update.");
                local.Record(DiagnosticStage.UpdateDownloadValidation, DiagnosticKind.Failure, DiagnosticReason.PartialEvidence);
                local.Finish(DiagnosticKind.Failure, DiagnosticReason.PartialEvidence, DiagnosticExceptionKind.None);
                return;
            }

            local.Record(DiagnosticStage.UpdateDownloadValidation, DiagnosticKind.Success);
            await MarkReadyAsync(local, readyVersion, cancellationToken).ConfigureAwait(false);
            download?.Finish("mivatro.update.operation_finished", "success");
            local.Finish(DiagnosticKind.Success, DiagnosticReason.None, DiagnosticExceptionKind.None);
        }
        catch (OperationCanceledException)
        {
            check?.Finish("mivatro.update.operation_finished", "cancelled");
            download?.Finish("mivatro.update.operation_finished", "cancelled");
            local.Finish(DiagnosticKind.Cancelled, DiagnosticReason.OperationCancelled, DiagnosticExceptionKind.None);
            throw;
        }
        catch (Exception exception)
        {
            check?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure(null, "update"));
            download?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure(null, "update"));
            // Unexpected failures are logged and not rethrown, so a background caller's task does
            // not fault. Only cancellation propagates.
            _logger.LogWarning(exception, "Velopack background update failed.");
            local.Fail(exception);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Applies the client's pending version and requests app exit. It returns a failure result for
    /// "not installed" and "nothing pending" without calling the client.
    /// </summary>
    public async Task<UpdateOperationResult> PerformPrimaryActionAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var local = new LocalDiagnosticOperation(
            _localDiagnostics,
            DiagnosticFeature.Update,
            DiagnosticStage.UpdateApplyAndRestart,
            action: DiagnosticAction.Apply);
        AnalyticsOperationContext? apply = null;
        // Set once the installer is scheduled. After that, the catch blocks do not report the
        // apply as failed or cancelled, because its "scheduled" outcome has already been emitted.
        var scheduled = false;
        try
        {
            await EnsureRecoveryLoadedAsync(local, cancellationToken).ConfigureAwait(false);
            if (!_client.IsInstalled)
            {
                local.Finish(DiagnosticKind.Rejected, DiagnosticReason.Unavailable, DiagnosticExceptionKind.None);
                return UpdateOperationResult.Failure("update_unavailable");
            }

            // The target comes from the client's pending version, not from the snapshot, so a
            // stale Ready snapshot cannot trigger an apply.
            var target = _client.PendingVersion;
            if (target is null)
            {
                local.Finish(DiagnosticKind.Rejected, DiagnosticReason.UpdateFailed, DiagnosticExceptionKind.None);
                return UpdateOperationResult.Failure("update_not_ready");
            }
            apply = UpdateTelemetry("apply", "manual", target);

            var result = await local.StepAsync(
                DiagnosticStage.UpdateNativeInstallerTask,
                () => _client.ApplyPendingAndRestartAsync(cancellationToken),
                value => value.Succeeded
                    ? (DiagnosticKind.Success, DiagnosticReason.PartialEvidence)
                    : (DiagnosticKind.Failure, DiagnosticReason.UpdateFailed)).ConfigureAwait(false);
            if (result.Succeeded)
            {
                scheduled = true;
                _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                 DiagnosticFeature.Update,
                 DiagnosticStage.UpdateNativeInstallerTask,
                 DiagnosticKind.Observed,
                 local.Context,
                 DiagnosticReason.PartialEvidence,
                 Code: DiagnosticCode.InstallerScheduled,
                 Version: Version.TryParse(target, out var scheduledVersion)
                  ? scheduledVersion.ToString()
                  : null));
                if (apply is not null)
                {
                    var analyticsEvent = apply.Create(
                        "mivatro.update.operation_finished",
                        AnalyticsProperties.Strings(("outcome", "scheduled")));
                    // Without update tracking, the event is captured directly. With it, the event
                    // is persisted together with the target version.
                    if (_analyticsUpdates is null)
                    {
                        _analytics?.Capture(analyticsEvent);
                    }
                    else
                    {
                        // This uses its own 250 ms budget instead of the caller's token. A timeout
                        // or any other failure is only logged, so exit still proceeds.
                        using var receiptBudget = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
                        try
                        {
                            await _analyticsUpdates.RecordUpdateScheduledAsync(
                                analyticsEvent,
                                target,
                                receiptBudget.Token).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            _logger.LogWarning("Update analytics persistence was not confirmed before exit.");
                        }
                    }
                }

                // Order matters here: clear the marker, reset the snapshot, begin analytics
                // shutdown, record the outcome, and request exit last.
                await _recoveryStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                SetCurrent(None());
                _analyticsLifecycle?.BeginShutdown("update");
                local.Finish(DiagnosticKind.Success, DiagnosticReason.PartialEvidence, DiagnosticExceptionKind.None);
                _windowController.RequestExit();
            }
            else
            {
                // The apply failed. The snapshot and marker are left as they were, so the update
                // can be retried.
                apply?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure(result.ErrorCode, "update"));
            }
            local.Finish(
                result.Succeeded ? DiagnosticKind.Success : DiagnosticKind.Failure,
                result.Succeeded ? DiagnosticReason.PartialEvidence : DiagnosticReason.UpdateFailed,
                DiagnosticExceptionKind.None);
            // The client's result is returned unchanged for both success and failure.
            return result;
        }
        catch (OperationCanceledException)
        {
            if (!scheduled)
            {
                apply?.Finish("mivatro.update.operation_finished", "cancelled");
            }
            local.Finish(DiagnosticKind.Cancelled, DiagnosticReason.OperationCancelled, DiagnosticExceptionKind.None);
            throw;
        }
        catch (Exception exception)
        {
            if (!scheduled)
            {
                apply?.Finish("mivatro.update.operation_finished", "failed", AnalyticsTelemetry.Failure(null, "update"));
            }
            _logger.LogWarning(exception, "Velopack update apply failed.");
            local.Fail(exception);
            // Unexpected exceptions become an "update_failed" result instead of propagating.
            // Cancellation is still rethrown above.
            return UpdateOperationResult.Failure("update_failed");
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Builds the operation, trigger and current app version dimensions, adding target_version only
    /// when a target is given. It returns null when there is no analytics client.
    /// </summary>
    private AnalyticsOperationContext? UpdateTelemetry(string operation, string trigger, string? target = null)
    {
        var dimensions = AnalyticsProperties.Strings(
            ("operation", operation),
            ("trigger", trigger),
            ("current_version", DesktopAnalyticsLifecycle.EnvironmentSnapshot().AppVersion));
        if (target is not null)
        {
            dimensions = dimensions.Set("target_version", AnalyticsValue.Text(target));
        }
        return _analytics is null ? null : AnalyticsTelemetry.Begin(_analytics, "mivatro.update.operation_started", dimensions);
    }

    /// <summary>
    /// Runs at most once per instance. A saved marker plus a client pending version restores Ready
    /// using the client's version. Example: marker "1.3.0" with pending "1.4.0" gives Ready
    /// "1.4.0". A marker with nothing pending is cleared, and no marker leaves the state untouched.
    /// </summary>
    private async Task EnsureRecoveryLoadedAsync(
        LocalDiagnosticOperation local,
        CancellationToken cancellationToken)
    {
        if (_recoveryLoaded)
        {
            return;
        }

        var markedVersion = await local.StepAsync(
            DiagnosticStage.UpdateRecoveryLoad,
            () => _recoveryStore.LoadReadyVersionAsync(cancellationToken)).ConfigureAwait(false);
        if (markedVersion is not null && _client.PendingVersion is { } pending)
        {
            SetCurrent(new UpdateSnapshot(UpdateAvailability.Ready, pending, CanPerformPrimaryAction: true));
        }
        else if (markedVersion is not null)
        {
            await _recoveryStore.ClearAsync(cancellationToken).ConfigureAwait(false);
        }

        // Set only after the load and any clearing succeed. A thrown exception skips it, so the
        // load is retried later.
        _recoveryLoaded = true;
    }

    /// <summary>
    /// The marker is saved before the snapshot changes. If the save throws, no Ready state is
    /// published and _availableVersion keeps its value.
    /// </summary>
    private async Task MarkReadyAsync(
        LocalDiagnosticOperation local,
        string version,
        CancellationToken cancellationToken)
    {
        await local.StepAsync(
            DiagnosticStage.UpdateRecoveryStateChange,
            () => _recoveryStore.SaveReadyVersionAsync(version, cancellationToken)).ConfigureAwait(false);
        SetCurrent(new UpdateSnapshot(UpdateAvailability.Ready, version, CanPerformPrimaryAction: true));
        _availableVersion = null;
    }

    /// <summary>
    /// Uses the snapshot type's == operator, so StateChanged fires only on a real change. Handlers
    /// run synchronously on the calling thread, while the gate is held.
    /// </summary>
    private void SetCurrent(UpdateSnapshot snapshot)
    {
        if (_current == snapshot) return;
        _current = snapshot;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The idle state: no version, and the primary action is disabled.
    /// </summary>
    private static UpdateSnapshot None() => new(UpdateAvailability.None, null, false);
}

/// <summary>
/// Passes voice-attempt analytics straight to the analytics client.
/// </summary>
internal sealed class VoiceAttemptAnalyticsAdapter(IAnalyticsClient client)
    : IVoiceAttemptAnalytics
{
    private readonly IAnalyticsClient _client = client ?? throw new ArgumentNullException(nameof(client));

    public AnalyticsContext Snapshot(string? userId)
        => AnalyticsTelemetry.Snapshot(_client, userId);

    public void RecordUnassociated(AnalyticsEvent fact)
    {
        _client.Capture(fact);
    }

    /// <summary>
    /// Does nothing unless the analytics client also implements IAnalyticsLocalDiagnostics.
    /// </summary>
    public void Diagnostic(string code, string? eventId = null)
    {
        if (_client is IAnalyticsLocalDiagnostics diagnostics)
        {
            diagnostics.Observe(code, eventId);
        }
    }

    public void Record(VoiceAttemptFact fact)
    {
        // A null fact throws. A fact without an event captures nothing and records the
        // "voice_context_missing" diagnostic code instead.
        ArgumentNullException.ThrowIfNull(fact);
        if (fact.Event is not null)
        {
            _client.Capture(fact.Event);
        }
        else
        {
            Diagnostic("voice_context_missing");
        }
    }
}
