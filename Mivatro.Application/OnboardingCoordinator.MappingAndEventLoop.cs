/*
 * Keeps the onboarding coordinator's state changes on one serialized event loop and turns
 * platform, readiness, keyboard and storage results into onboarding blockers. Four watchers read
 * the completion store, readiness source, keyboard capabilities and the optional voice tutorial,
 * and post each update to the `_events` channel. `RunEventLoopAsync` reads that channel and awaits
 * each action before it takes the next one, so updates and queued commands never overlap. Commands
 * enter through `EnqueueCommand`, which hands the caller a task that is settled from inside the
 * loop. Validity checks compare generations and revisions captured earlier with the current
 * fields, so work started under an older state is recognized as stale.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;


using System.Threading.Channels;


using Mivatro.Domain.Keyboard;

using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;



public sealed partial class OnboardingCoordinator :

    IOnboardingCoordinator,

    IAsyncDisposable

{

    /// <summary>
    /// Built from a literal, so the value is the same for every instance and every run.
    /// </summary>
    private static readonly Guid TestControlId = new("1b6f57cc-90b0-4e1b-93de-e57ec44a02be");

    /// <summary>
    /// Built from a literal, so the value is the same for every instance and every run.
    /// </summary>
    private static readonly Guid CaptureControlId = new("a1f429a1-8153-47ce-a87b-287fa9af66ba");



    /// <summary>
    /// Holds what was true when a test passed: the session handle, both revisions, the activation
    /// generation and the binding snapshot. `IsPassedStillValid` compares this record against live
    /// state.
    /// </summary>
    private sealed record PassedEvidence(

        KeyboardSessionHandle Handle,

        long KeyboardRevision,

        long ReadinessRevision,

        long ActivationGeneration,

        ShortcutBindingSet FrozenBindingSnapshot);



    /// <summary>
    /// Gives true only when every captured value still equals its live counterpart, the latest
    /// readiness still evaluates as ready, the window is active and the step is Test or
    /// CaptureUniverse. A missing readiness snapshot or trusted binding set yields null, and null
    /// never equals a long, so the evidence then fails.
    /// </summary>
    private bool IsPassedStillValid()

    {

        return _passed is { } passed

            && passed.ActivationGeneration == _activationGeneration

            && passed.ReadinessRevision == CurrentReadinessRevision()

            && passed.KeyboardRevision ==

                _keyboardCapability.Configuration.TrustedBindingSet?.KeyboardRevision

            && KeyboardHandleMatchesCapability(passed.Handle, _keyboardCapability)

            && GetLatestReadinessSnapshot() is { } currentReadiness

            && OverallReadinessEvaluator.Evaluate(currentReadiness).IsReady

            && _windowActive

            && _step is OnboardingStep.Test or OnboardingStep.CaptureUniverse;

    }



    private bool Matches(

        long root,

        long activation,

        OnboardingStep step)

    {

        // Reads the field once into a local, so the null test and the cancellation test see the
        // same instance. With no activation source, or with one already cancelled, the result is
        // false.
        var activationCancellation = _activationCancellation;
        return activationCancellation is not null

            && !activationCancellation.IsCancellationRequested

            && MatchesActivationIdentity(root, activation, step);

    }

    private bool MatchesActivationIdentity(

        long root,

        long activation,

        OnboardingStep step)

    {

        // Any increase of either generation, leaving the Onboarding state, a change of step or the
        // start of exiting makes captured identities stale.
        return root == _rootGeneration

            && activation == _activationGeneration

            && _current is Onboarding

            && _step == step

            && !_exiting;

    }

    private EnvironmentReadinessSnapshot? GetReadySnapshot()

    {

        // Unlike `GetLatestReadinessSnapshot`, this gives only a snapshot that is ready now. A
        // check in progress or a failed refresh returns null.
        return _readiness is EnvironmentReadinessState.ReadyState ready

            ? ready.Snapshot

            : null;

    }

    private EnvironmentReadinessSnapshot? GetLatestReadinessSnapshot()

    {

        // Falls back to the previous snapshot while a check runs or after a failed refresh, so
        // revision comparisons hold steady across a refresh. Every other state gives null.
        return _readiness switch

        {

            EnvironmentReadinessState.ReadyState ready => ready.Snapshot,

            EnvironmentReadinessState.CheckingState checking =>

                checking.PreviousSnapshot,

            EnvironmentReadinessState.RefreshFailedState failed =>

                failed.PreviousSnapshot,

            _ => null

        };

    }

    private long? CurrentReadinessRevision()

    {

        // Null when no snapshot is known. Callers that compare it with a stored long then get
        // false.
        return GetLatestReadinessSnapshot()?.Revision;

    }

    private OnboardingPermissionState CurrentPermissionState()

    {

        // Only a ready snapshot yields a real permission. After a failed refresh the result is
        // CheckFailed, and in any other state it is Unknown, even when a previous snapshot exists.
        if (GetReadySnapshot() is { } ready)

            return MapPermissionState(ready.MicrophoneAccess.Kind);



        return _readiness is EnvironmentReadinessState.RefreshFailedState

            ? OnboardingPermissionState.CheckFailed

            : OnboardingPermissionState.Unknown;

    }

    private static DeviceOnboardingCompletionSnapshot? GetCompletionSnapshot(

        DeviceOnboardingCompletionState state)

    {

        // Only the Available state carries a snapshot. Every other completion state gives null.
        return state is DeviceOnboardingCompletionState.AvailableState available

            ? available.Snapshot

            : null;

    }

    private static OnboardingPermissionState MapPermissionState(

        MicrophoneAccessKind kind)

    {

        // Maps each kind one to one. Any kind not listed becomes Unknown.
        return kind switch

        {

            MicrophoneAccessKind.Allowed => OnboardingPermissionState.Allowed,

            MicrophoneAccessKind.Denied => OnboardingPermissionState.Denied,

            MicrophoneAccessKind.SystemRestricted =>

                OnboardingPermissionState.SystemRestricted,

            MicrophoneAccessKind.NotObserved =>

                OnboardingPermissionState.NotObserved,

            MicrophoneAccessKind.CheckFailed =>

                OnboardingPermissionState.CheckFailed,

            _ => OnboardingPermissionState.Unknown

        };

    }

    private static OnboardingBlocker MapReadinessBlocker(

        ReadinessBlocker blocker)

    {

        // Readiness blockers are all owned by Stage3. Any blocker not listed is reported as
        // CheckFailed.
        var code = blocker switch

        {

            ReadinessBlocker.SystemRestricted =>

                OnboardingFailureCode.SystemRestricted,

            ReadinessBlocker.AccessDenied =>

                OnboardingFailureCode.AccessDenied,

            ReadinessBlocker.DevicesMissing =>

                OnboardingFailureCode.DevicesMissing,

            ReadinessBlocker.DevicesUnavailable =>

                OnboardingFailureCode.DevicesUnavailable,

            ReadinessBlocker.DeviceSelectionRequired =>

                OnboardingFailureCode.DeviceSelectionRequired,

            ReadinessBlocker.ProbeUnavailable =>

                OnboardingFailureCode.ProbeUnavailable,

            ReadinessBlocker.ProbeTimedOut =>

                OnboardingFailureCode.ProbeTimedOut,

            _ => OnboardingFailureCode.CheckFailed

        };

        // AccessDenied points to privacy settings, and missing, unavailable or unselected devices
        // and an unavailable probe point to sound settings. SystemRestricted, ProbeTimedOut and
        // the rest get a plain retry. For example, ProbeTimedOut gives code ProbeTimedOut with
        // UserRetry.
        var action = blocker switch

        {

            ReadinessBlocker.AccessDenied =>

                OnboardingRecoveryAction.OpenPrivacySettings,

            ReadinessBlocker.DevicesMissing or

            ReadinessBlocker.DevicesUnavailable or

            ReadinessBlocker.DeviceSelectionRequired or

            ReadinessBlocker.ProbeUnavailable =>

                OnboardingRecoveryAction.OpenSoundSettings,

            _ => OnboardingRecoveryAction.UserRetry

        };

        return new OnboardingBlocker(OnboardingBlockerOwner.Stage3, code, action);

    }

    private static OnboardingBlocker MapEngineBlocker(

        EngineFailureCode? failure,

        KeyboardEngineState engine)

    {

        // A null failure, which `GetEngineFailure` returns for engines that are starting or
        // available, falls to UnexpectedPlatformFailure like any unlisted code.
        var code = failure switch

        {

            EngineFailureCode.HookThreadStartFailed =>

                OnboardingFailureCode.HookThreadStartFailed,

            EngineFailureCode.HookThreadStartTimedOut =>

                OnboardingFailureCode.HookThreadStartTimedOut,

            EngineFailureCode.HookInstallFailed =>

                OnboardingFailureCode.HookInstallFailed,

            EngineFailureCode.MessageLoopUnresponsive =>

                OnboardingFailureCode.MessageLoopUnresponsive,

            EngineFailureCode.MessageLoopExitedWhileRunning =>

                OnboardingFailureCode.MessageLoopExited,

            EngineFailureCode.HookUninstallFailed =>

                OnboardingFailureCode.HookUninstallFailed,

            EngineFailureCode.HookUninstallTimedOut =>

                OnboardingFailureCode.HookUninstallTimedOut,

            EngineFailureCode.HookRebuildExhausted =>

                OnboardingFailureCode.HookRebuildExhausted,

            _ => OnboardingFailureCode.UnexpectedPlatformFailure

        };

        // Only an exhausted hook rebuild asks for a restart, since retrying cannot help. An engine
        // whose automatic retries are spent asks for a user retry, which restarts the listener.
        // Every other engine failure is offered a retry.
        return new OnboardingBlocker(

            OnboardingBlockerOwner.Stage4,

            code,

            failure == EngineFailureCode.HookRebuildExhausted

                ? OnboardingRecoveryAction.RestartApplication

                : engine is KeyboardEngineUnavailable { Recovery: KeyboardRecoveryAction.UserRetry }

                    ? OnboardingRecoveryAction.RestartKeyboardListener

                    : OnboardingRecoveryAction.UserRetry);

    }

    private static OnboardingBlocker MapConfigurationBlocker(

        KeyboardConfigurationState state)

    {

        // Every configuration blocker is owned by Stage4. Any state not listed, including a usable
        // one, maps to NotReady with UserRetry.
        return state switch

        {

            KeyboardConfigurationRepairPending =>

                new OnboardingBlocker(

                    OnboardingBlockerOwner.Stage4,

                    OnboardingFailureCode.ConfigurationRepairPending,

                    OnboardingRecoveryAction.UserRetry),

            KeyboardConfigurationResetRequired =>

                new OnboardingBlocker(

                    OnboardingBlockerOwner.Stage4,

                    OnboardingFailureCode.ConfigurationResetRequired,

                    OnboardingRecoveryAction.ResetKeyboardSettings),

            KeyboardConfigurationUnsupportedDocumentSchema =>

                new OnboardingBlocker(

                    OnboardingBlockerOwner.Stage4,

                    OnboardingFailureCode.UnsupportedDocumentSchema,

                    OnboardingRecoveryAction.CloseApplication),

            _ =>

                new OnboardingBlocker(

                    OnboardingBlockerOwner.Stage4,

                    OnboardingFailureCode.NotReady,

                    OnboardingRecoveryAction.UserRetry)

        };

    }

    private static OnboardingBlocker MapSessionFailure(

        KeyboardSessionFailed failure)

    {

        // Unlisted session failure codes are reported as SettingsWriteFailed. Every session
        // failure offers UserRetry.
        var code = failure.Failure switch

        {

            UiSessionFailureCode.QueueOverflow =>

                OnboardingFailureCode.QueueOverflow,

            UiSessionFailureCode.SettingsRevisionConflict =>

                OnboardingFailureCode.SettingsRevisionConflict,

            _ => OnboardingFailureCode.SettingsWriteFailed

        };

        return new OnboardingBlocker(

            OnboardingBlockerOwner.Stage4,

            code,

            OnboardingRecoveryAction.UserRetry);

    }

    private static OnboardingFailureCode MapCompletionFailure(

        SettingsWriteFailureCode? failure)

    {

        // A null failure and any unlisted code become UnexpectedStorageFailure.
        return failure switch

        {

            SettingsWriteFailureCode.LockUnavailable =>

                OnboardingFailureCode.LockUnavailable,

            SettingsWriteFailureCode.SerializationFailed =>

                OnboardingFailureCode.SerializationFailed,

            SettingsWriteFailureCode.TemporaryWriteFailed =>

                OnboardingFailureCode.TemporaryWriteFailed,

            SettingsWriteFailureCode.FlushFailed =>

                OnboardingFailureCode.FlushFailed,

            SettingsWriteFailureCode.AtomicReplaceFailed =>

                OnboardingFailureCode.AtomicReplaceFailed,

            SettingsWriteFailureCode.BackupFailed =>

                OnboardingFailureCode.BackupFailed,

            SettingsWriteFailureCode.StorageUnavailable =>

                OnboardingFailureCode.StorageUnavailable,

            _ => OnboardingFailureCode.UnexpectedStorageFailure

        };

    }

    private static bool IsDeterministicStorageFailure(

        SettingsWriteFailureCode? failure)

    {

        // Only these two codes count. A null failure and every other code, LockUnavailable among
        // them, give false.
        return failure is SettingsWriteFailureCode.SerializationFailed

            or SettingsWriteFailureCode.UnexpectedStorageFailure;

    }

    private static IReadOnlyList<OnboardingRecoveryAction> RecoveryActionsFor(

        OnboardingBlocker? blocker)

    {

        // No blocker gives an empty list rather than null.
        if (blocker is null)

            return Array.Empty<OnboardingRecoveryAction>();



        // RestartApplication expands into three choices in this fixed order. Every other action
        // comes back as a single-item list.
        return

            blocker.RecoveryAction == OnboardingRecoveryAction.RestartApplication

            ? [OnboardingRecoveryAction.RestartApplication,

               OnboardingRecoveryAction.Logout,

               OnboardingRecoveryAction.CloseApplication]

            : [blocker.RecoveryAction];

    }

    private static long? GetEngineEpoch(KeyboardEngineState engine)

    {

        // Any engine state type not listed has no epoch and gives null.
        return engine switch

        {

            KeyboardEngineStarting starting => starting.EngineEpoch,

            KeyboardEngineAvailable available => available.EngineEpoch,

            KeyboardEngineRecovering recovering => recovering.EngineEpoch,

            KeyboardEngineUnavailable unavailable => unavailable.EngineEpoch,

            _ => null

        };

    }

    private static EngineFailureCode? GetEngineFailure(KeyboardEngineState engine)

    {

        // Only the Recovering and Unavailable states carry a failure code.
        return engine switch

        {

            KeyboardEngineRecovering recovering => recovering.Failure,

            KeyboardEngineUnavailable unavailable => unavailable.Failure,

            _ => null

        };

    }

    private static bool KeyboardHandleMatchesCapability(

        KeyboardSessionHandle handle,

        KeyboardCapabilitySnapshot capability)

    {

        // Without a trusted binding set the left side is null, so the handle never matches.
        return capability.Configuration.TrustedBindingSet?.KeyboardRevision

            == handle.StartingKeyboardRevision;

    }

    private static bool KeyboardAuthorityChanged(

        KeyboardCapabilitySnapshot previous,

        KeyboardCapabilitySnapshot current)

    {

        // A change of epoch, a change of engine state type (for example Available to Recovering at
        // the same epoch) or a change of configuration state type counts as a change of authority.
        if (GetEngineEpoch(previous.Engine) != GetEngineEpoch(current.Engine)

            || previous.Engine.GetType() != current.Engine.GetType()

            || previous.Configuration.GetType() != current.Configuration.GetType())

        {

            return true;

        }



        // Two snapshots that both lack a trusted binding set compare null to null, so they count
        // as unchanged.
        return previous.Configuration.TrustedBindingSet?.KeyboardRevision

            != current.Configuration.TrustedBindingSet?.KeyboardRevision;

    }

    private static bool KeyboardCaptureAuthorityMatches(

        KeyboardSessionHandle handle,

        KeyboardCapabilitySnapshot capability)

    {

        // Stricter than `KeyboardHandleMatchesCapability` because the epoch must also match. For
        // example, a handle from epoch 3 fails once the engine reports epoch 4, even at the same
        // keyboard revision.
        return GetEngineEpoch(capability.Engine) == handle.EngineEpoch

            && capability.Configuration.TrustedBindingSet?.KeyboardRevision

                == handle.StartingKeyboardRevision;

    }

    private static OnboardingElapsedBucket Bucket(TimeSpan elapsed)

    {

        // Lower bounds are inclusive: exactly 5 s falls in FiveToThirtySeconds and exactly 30 s in
        // AtLeastThirtySeconds. A negative span counts as less than five seconds.
        if (elapsed < TimeSpan.FromSeconds(5))

            return OnboardingElapsedBucket.LessThanFiveSeconds;



        if (elapsed < TimeSpan.FromSeconds(30))

            return OnboardingElapsedBucket.FiveToThirtySeconds;



        return OnboardingElapsedBucket.AtLeastThirtySeconds;

    }

    private async Task WatchCompletionAsync(CancellationToken cancellationToken)

    {

        try

        {

            // Each state is posted to the event loop instead of being applied here, so
            // `ApplyCompletionState` runs serialized with other events. The await covers posting
            // only, not applying.
            await foreach (var state in _completionStore

                .WatchAsync(cancellationToken)

                .ConfigureAwait(false))

            {

                // A rejected post while not disposed faults here, and that ends the watcher with
                // an exception. Only cancellation of this token is swallowed.
                await EnqueueInternal(() => ApplyCompletionState(state))

                    .ConfigureAwait(false);

            }

        }

        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

        {

        }

    }

    private async Task WatchReadinessAsync(CancellationToken cancellationToken)

    {

        try

        {

            // Readiness updates take the same route, so `ApplyReadinessState` never runs alongside
            // another event.
            await foreach (var state in _readinessSource

                .WatchAsync(cancellationToken)

                .ConfigureAwait(false))

            {

                await EnqueueInternal(() => ApplyReadinessState(state))

                    .ConfigureAwait(false);

            }

        }

        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

        {

        }

    }

    private async Task WatchKeyboardAsync(CancellationToken cancellationToken)

    {

        try

        {

            // Keyboard capability snapshots are applied in arrival order on the loop.
            await foreach (var snapshot in _keyboardCapabilities

                .WatchAsync(cancellationToken)

                .ConfigureAwait(false))

            {

                await EnqueueInternal(() => ApplyKeyboardCapability(snapshot))

                    .ConfigureAwait(false);

            }

        }

        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

        {

        }

    }

    private async Task WatchVoiceTutorialAsync(CancellationToken cancellationToken)

    {

        // The voice tutorial is optional, and without it this watcher completes at once.
        if (_voiceTutorial is null)

            return;

        try

        {

            await foreach (var snapshot in _voiceTutorial

                .WatchAsync(cancellationToken)

                .ConfigureAwait(false))

            {

                await EnqueueInternal(() => ApplyVoiceTutorialSnapshot(snapshot))

                    .ConfigureAwait(false);

            }

        }

        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

        {

        }

    }

    private async Task RunEventLoopAsync()

    {

        // This is the only reader. Each action is awaited before the next is read, so at most one
        // runs at a time. No token is passed, so the loop ends only when the writer is completed
        // and the channel is empty.
        await foreach (var action in _events.Reader.ReadAllAsync().ConfigureAwait(false))

        {

            try

            {

                await action().ConfigureAwait(false);

            }

            catch (Exception)

            {

                // One failing event must not stop the loop.

            }

        }

    }

    private Task EnqueueAction(

        Action action,

        CancellationToken cancellationToken)

    {

        // Null is rejected before anything is queued. The wrapper returns true only so that a void
        // action can reuse `EnqueueCommand`.
        ArgumentNullException.ThrowIfNull(action);

        return EnqueueCommand(() =>

        {

            action();

            return true;

        }, cancellationToken);

    }

    private Task<TResult> EnqueueCommand<TResult>(

        Func<TResult> action,

        CancellationToken cancellationToken)

    {

        // The method is not async, so disposal and an already-cancelled token throw straight to
        // the caller instead of faulting the returned task.
        ThrowIfDisposed();

        cancellationToken.ThrowIfCancellationRequested();

        // Records one diagnostic outcome for this command, tagged with the current step's
        // operation id when there is one.
        var local = new LocalDiagnosticOperation(

            _localDiagnostics,

            DiagnosticFeature.Onboarding,

            DiagnosticStage.Command,

            _localStep?.Context.OperationId);

        // Continuations run asynchronously, so awaiting callers do not resume inline on the thread
        // that runs the queued item.
        var completion = new TaskCompletionSource<TResult>(

            TaskCreationOptions.RunContinuationsAsynchronously);

        // Cancels the caller's task as soon as the token fires, even while the command still waits
        // in the queue. Only the first of the TrySet calls takes effect.
        var registration = cancellationToken.Register(

            static state => ((TaskCompletionSource<TResult>)state!).TrySetCanceled(),

            completion);



        // The queued item runs the command on the thread pool and the event loop waits for it to
        // end, so the command is serialized with other queued events. If the write is rejected, the
        // registration is released and the caller's task faults with ObjectDisposedException
        // rather than hanging.
        if (!_events.Writer.TryWrite(() =>

        {

            var run = Task.Run(async () =>

            {

                using (local)

                {

                    try

                    {

                        // Checked again when the item finally runs, so an action cancelled while
                        // queued is never executed.
                        cancellationToken.ThrowIfCancellationRequested();

                        var result = action();

                        completion.TrySetResult(result);

                        local.Finish(DiagnosticKind.Success);

                    }

                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

                    {

                        completion.TrySetCanceled(cancellationToken);

                        local.Finish(

                            DiagnosticKind.Cancelled,

                            DiagnosticReason.Cancelled);

                    }

                    catch (Exception exception)

                    {

                        completion.TrySetException(exception);

                        local.Fail(exception);

                    }

                    finally

                    {

                        // Runs whatever the outcome, so the token no longer holds a reference to
                        // this completion.
                        registration.Dispose();

                    }

                }

            }, CancellationToken.None);

            // The event loop awaits this, so the next queued event waits until the command has
            // finished.
            return new ValueTask(run);

        }))

        {

            registration.Dispose();

            local.Finish(

                DiagnosticKind.Rejected,

                DiagnosticReason.Shutdown);

            completion.TrySetException(

                new ObjectDisposedException(nameof(OnboardingCoordinator)));

        }

        return completion.Task;

    }

    /// <summary>
    /// Used for internal updates where the caller needs no result. The returned task completes once
    /// the item is queued, not once it has run.
    /// </summary>
    private ValueTask EnqueueInternal(Action action)

    {

        // After disposal, updates are dropped quietly so that the watchers can wind down without
        // errors.
        if (_disposed)

            return ValueTask.CompletedTask;



        if (_events.Writer.TryWrite(() =>

        {

            action();

            return ValueTask.CompletedTask;

        }))

        {

            return ValueTask.CompletedTask;

        }



        // `_disposed` is read again because disposal may have completed the writer since the first
        // check. Only a rejection with no disposal in progress faults.
        return _disposed

            ? ValueTask.CompletedTask

            : ValueTask.FromException(

                new ObjectDisposedException(nameof(OnboardingCoordinator)));

    }

    /// <summary>
    /// Starts background work and tracks its task in `_operations` until the task finishes. An
    /// operation that throws before returning a task is dropped and never tracked.
    /// </summary>
    private void Launch(Func<Task> operation)

    {

        Task task;

        try

        {

            task = operation();

        }

        catch

        {

            return;

        }

        lock (_operationsLock)

            _operations.Add(task);

        _ = task.ContinueWith(completed =>

        {

            // Reading `Exception` observes a fault, so it is not reported as an unobserved task
            // exception.
            _ = completed.Exception;

            lock (_operationsLock)

                _operations.Remove(completed);

        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,

            TaskScheduler.Default);

    }

    /// <summary>
    /// Swallows only cancellation. Any other fault still reaches the caller.
    /// </summary>
    private static async Task IgnoreCancellationAsync(Task task)

    {

        try

        {

            await task.ConfigureAwait(false);

        }

        catch (OperationCanceledException)

        {

        }

    }

    private void ThrowIfDisposed()

    {

        // Throws with this instance's type as the object name once `_disposed` is set.
        ObjectDisposedException.ThrowIf(_disposed, this);

    }

}
