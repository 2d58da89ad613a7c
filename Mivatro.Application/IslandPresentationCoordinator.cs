/*
 * Holds at most one island request at a time and turns it into immutable scene snapshots that are
 * pushed to every watcher. Requests from several owners are validated, ordered by a per-owner
 * watermark, frozen, and then shown, updated, replaced or rejected. All mutable state sits behind
 * one lock, and methods ending in Locked assume the caller holds it; disposing token registrations
 * and cancelling handler lifetimes happen outside it where they could wait or re-enter. Action
 * handlers register per owner before a request may carry actions, and claims check the visible
 * scene, the registration and a claimed-id set before the handler runs. Counters for
 * presentations, timers, registrations and root context let late timer callbacks and calls aimed
 * at an older scene be recognised and ignored.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Mivatro.Application;

/// <summary>
/// Owns one locked compact island state, its bounded scene subscriptions,
/// action registrations, generations, and auto-hide timers.
/// </summary>
public sealed class IslandPresentationCoordinator(TimeProvider? timeProvider = null) : IIslandPresentationSink, IIslandSceneSource, IIslandActionRegistration, IIslandDismissRequestSink, IAsyncDisposable
{
    /// <summary>
    /// Grace period between a hover-leave call and collapsing the scene; a hover-enter within these
    /// 80 ms disposes the pending leave timer, so the scene never collapses.
    /// </summary>
    public static readonly TimeSpan HoverLeaveDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Auto-hide durations chosen by ScheduleAutoHideLocked from the request's policy. The
    /// ordinary, completed and dictionary timers restart at full length whenever they are
    /// rescheduled.
    /// </summary>
    public static readonly TimeSpan OrdinaryTerminalDuration = TimeSpan.FromMilliseconds(1_500);
    public static readonly TimeSpan CompletedDuration = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DictionaryDuration = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Besides timing the reminder, this is the default that GetAbsoluteAutoHideRemainingLocked
    /// returns when no start is recorded or no duration is passed.
    /// </summary>
    public static readonly TimeSpan ShortcutReminderDuration = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan VoiceRecoveryDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Every timer and timestamp comes from this provider; a null argument falls back to the system
    /// clock.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// One lock guards every field below, including the subscriber map that PublishCurrentLocked
    /// walks.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps subscriber ids to their channels. An entry is added when a WatchAsync enumeration
    /// starts and removed when it ends or when the coordinator is disposed.
    /// </summary>
    private readonly Dictionary<long, Channel<IslandSceneSnapshot>> _subscribers = [];
    /// <summary>
    /// One watermark per owner kind, recording the last admitted identity and revision and whether
    /// that request was consumed or delivery-finalized. A newer request from the same owner
    /// overwrites it.
    /// </summary>
    private readonly Dictionary<IslandPresentationOwnerKind, OwnerWatermark> _watermarks = [];
    /// <summary>
    /// At most one action registration per owner kind; a newer owner generation replaces an older
    /// one.
    /// </summary>
    private readonly Dictionary<IslandPresentationOwnerKind, ActionRegistration> _registrations = [];
    /// <summary>
    /// Capability ids already claimed in the current presentation. Their actions are rebuilt as
    /// disabled.
    /// </summary>
    private readonly HashSet<Guid> _claimedActions = [];
    /// <summary>
    /// Starts hidden, with scene revision 0 and presentation generation 0. Counters are
    /// pre-incremented, so the first real scene gets revision 1.
    /// </summary>
    private IslandSceneSnapshot _currentScene = IslandSceneSnapshot.Hidden(0, 0);
    /// <summary>
    /// The request currently shown, or held while suspended; null when nothing is held.
    /// </summary>
    private IslandPresentationRequest? _currentRequest;
    private AuthenticationAccountBinding? _accountBinding;
    /// <summary>
    /// Registration on the current account's lifetime token. SetRootContext swaps it on each
    /// context change, and DisposeAsync disposes it.
    /// </summary>
    private CancellationTokenRegistration _accountLifetimeRegistration;
    /// <summary>
    /// The voice delivery awaiting an outcome. It is set only for the current voice request and
    /// cleared whenever that request is cleared, consumed or replaced by a different identity.
    /// </summary>
    private VoiceDeliveryResult? _pendingVoiceDelivery;
    private ITimer? _autoHideTimer;
    private ITimer? _recoveryVerificationTimer;
    private ITimer? _hoverLeaveTimer;
    /// <summary>
    /// Provider timestamp at which the current absolute auto-hide window began; null when no
    /// absolute window is running.
    /// </summary>
    private long? _absoluteAutoHideStartedTimestamp;
    /// <summary>
    /// Set when an ordinary auto-hide fires while hovered, so the next hover-leave clears the panel
    /// instead of only collapsing it.
    /// </summary>
    private bool _autoHideDueWhileHovered;
    private bool _disposed;
    private bool _hovered;
    private bool _mainActive;
    /// <summary>
    /// Set by Quiesce and DisposeAsync; while it is true, no request, registration or delivery is
    /// admitted.
    /// </summary>
    private bool _quiescing;
    /// <summary>
    /// True while a request is held but hidden because the desktop is not interactive.
    /// </summary>
    private bool _suspended;
    private long _nextPresentationGeneration;
    private long _nextAutoHideTimerGeneration;
    private long _nextHoverTimerGeneration;
    private long _nextRegistrationGeneration;
    private long _rootContextGeneration;
    private long _nextSceneRevision;
    private long _nextSubscriberId;
    /// <summary>
    /// The desktop counts as interactive until SetDesktopInteractive says otherwise.
    /// </summary>
    private bool _desktopInteractive = true;

    public IslandSceneSnapshot CurrentScene
    {
        get
        {
            // Snapshots are replaced, never mutated, so returning the reference read under the
            // lock is enough.
            lock (_sync)
            {
                return _currentScene;
            }
        }
    }

    /// <summary>
    /// Each enumeration gets its own channel and receives the current scene followed by every later
    /// one. Because this is an async iterator, the disposal check runs on the first MoveNextAsync,
    /// not at the call. Cancelling the token, breaking out, or coordinator disposal ends the loop
    /// and runs the cleanup.
    /// </summary>
    public async IAsyncEnumerable<IslandSceneSnapshot> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long subscriberId = 0;
        Channel<IslandSceneSnapshot>? subscriber = null;

        try
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Synchronous continuations are off, so TryWrite under the lock never runs a
                // reader's continuation inline while the lock is held.
                subscriber = Channel.CreateBounded<IslandSceneSnapshot>(new BoundedChannelOptions(1)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    AllowSynchronousContinuations = false,
                    FullMode = BoundedChannelFullMode.DropOldest
                });
                // Ids are pre-incremented and never reused, so a late removal cannot delete
                // another subscriber's entry.
                subscriberId = ++_nextSubscriberId;
                _subscribers.Add(subscriberId, subscriber);
                // The bounded single-slot channel with DropOldest means a slow reader only ever
                // sees the latest scene; the current scene is written first so a new subscriber
                // starts from present state.
                subscriber.Writer.TryWrite(_currentScene);
            }

            // The loop ends when DisposeAsync completes the writer, or ends with
            // OperationCanceledException when the token is cancelled.
            await foreach (IslandSceneSnapshot snapshot in subscriber.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return snapshot;
            }
        }
        finally
        {
            // The channel is null only when the disposal check threw before one was created.
            if (subscriber is not null)
            {
                lock (_sync)
                {
                    _subscribers.Remove(subscriberId);
                    // If DisposeAsync already completed this writer and removed the entry, both
                    // calls here have no effect.
                    subscriber.Writer.TryComplete();
                }
            }
        }
    }

    /// <summary>
    /// Sets whether the main context is active and which account is bound. The call does nothing
    /// after disposal or when neither value changed. Otherwise it may clear the panel and
    /// registrations, and it installs a fresh cancellation hook on the new account lifetime.
    /// </summary>
    public void SetRootContext(bool mainActive, AuthenticationAccountBinding? accountBinding)
    {
        CancellationTokenRegistration oldRegistration;
        long rootContextGeneration;
        bool bindingChanged;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Static Equals treats two nulls as equal and a null against a binding as a change.
            bindingChanged = !Equals(_accountBinding, accountBinding);
            if (_mainActive == mainActive && !bindingChanged)
            {
                return;
            }

            // The old registration is taken out of the field here and disposed only after the lock
            // is released.
            oldRegistration = _accountLifetimeRegistration;
            _accountLifetimeRegistration = default;
            // This generation is handed to the lifetime callback. Any later context change bumps
            // it, so a callback from an older context is ignored.
            rootContextGeneration = ++_rootContextGeneration;
            _mainActive = mainActive;
            _accountBinding = accountBinding;

            // A cancelled account lifetime clears the panel even when nothing else changed, but
            // registrations survive unless the account or main activity changed.
            if (!mainActive || bindingChanged || accountBinding?.LifetimeCancellation.IsCancellationRequested == true)
            {
                ClearCurrentLocked(consume: true, invalidateRegistration: true);
                if (!mainActive || bindingChanged)
                {
                    // Registrations belong to an account and main session. A cancelled lifetime on
                    // an unchanged binding clears the panel but does not drop registrations.
                    InvalidateAllRegistrationsLocked();
                }
            }
        }

        // The old registration is disposed outside the lock because disposing waits for a running
        // callback, and that callback takes the same lock.
        oldRegistration.Dispose();

        // No hook is needed when inactive, when the token can never be cancelled, or when it is
        // already cancelled; the panel was already cleared above in that last case.
        if (!mainActive || accountBinding?.LifetimeCancellation.CanBeCanceled != true ||
            accountBinding.LifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        CancellationToken token = accountBinding.LifetimeCancellation;
        // UnsafeRegister skips capturing the execution context; the callback carries the context
        // generation so a late firing from a replaced binding is ignored.
        CancellationTokenRegistration registration = token.UnsafeRegister(
            static state =>
            {
                AccountLifetimeCallback callback = (AccountLifetimeCallback)state!;
                // Runs on whichever thread cancels the account token; OnAccountLifetimeCancelled
                // takes the lock itself.
                callback.Owner.OnAccountLifetimeCancelled(callback.ContextGeneration, callback.AccountBinding);
            },
            new AccountLifetimeCallback(this, rootContextGeneration, accountBinding));
        bool installed;

        // The registration is made outside the lock, so the context may have changed meanwhile; it
        // is kept only if the generation and binding still match, otherwise disposed.
        lock (_sync)
        {
            installed = !_disposed &&
                _rootContextGeneration == rootContextGeneration &&
                Equals(_accountBinding, accountBinding);

            if (installed)
            {
                _accountLifetimeRegistration = registration;
            }
        }

        if (!installed)
        {
            // A registration that lost the race is disposed outside the lock for the same reason
            // as the old one.
            registration.Dispose();
        }
    }

    /// <summary>
    /// Going non-interactive hides the scene but keeps the request as suspended. Going interactive
    /// again re-shows that request under a new presentation generation, if it is still admissible.
    /// </summary>
    public void SetDesktopInteractive(bool interactive)
    {
        lock (_sync)
        {
            if (_disposed || _desktopInteractive == interactive)
            {
                return;
            }

            _desktopInteractive = interactive;
            if (!interactive)
            {
                // Absolute timers keep their start timestamp while the desktop is non-interactive,
                // so the shortcut reminder and voice recovery windows keep counting down while
                // hidden.
                bool absoluteAutoHideCancelled =
                    _currentRequest?.AutoHidePolicy is IslandAutoHidePolicy.ShortcutReminderAbsolute or
                    IslandAutoHidePolicy.VoiceRecovery;
                // Ordinary auto-hide and hover timers are always dropped here.
                // ScheduleAutoHideLocked starts them again at full length when the scene resumes.
                CancelTimersLocked(preserveAbsoluteAutoHide: absoluteAutoHideCancelled);
                // Hover is reset because a hidden scene cannot stay under the pointer.
                _hovered = false;
                // Suspended marks that a request is held but hidden; the request stays current and
                // can still be updated through CanUpdateSuspendedLocked.
                _suspended = _currentRequest is not null;
                PublishHiddenLocked();
                return;
            }

            // If any of these checks fails, the request stays suspended and the scene stays
            // hidden.
            if (_suspended && _mainActive && !_quiescing && _currentRequest is not null &&
                AccountMatchesLocked(_currentRequest.AccountBinding))
            {
                // A shortcut reminder whose absolute window ran out while suspended is consumed
                // instead of reappearing.
                if (_currentRequest.AutoHidePolicy == IslandAutoHidePolicy.ShortcutReminderAbsolute &&
                    GetAbsoluteAutoHideRemainingLocked() <= TimeSpan.Zero)
                {
                    ClearCurrentLocked(consume: true, invalidateRegistration: true);
                    return;
                }

                _suspended = false;
                _hovered = false;
                // Resuming always takes a new presentation generation, so dismiss, hover and
                // action calls aimed at the pre-suspension scene are rejected.
                _currentScene = BuildVisibleSceneLocked(_currentRequest, ++_nextPresentationGeneration);
                PublishCurrentLocked();
                // For voice recovery this reuses the preserved start, so a window that ran out
                // while hidden is cleared right after being republished. With 5 s allowed and 7 s
                // elapsed, the remaining time is zero and the panel is consumed.
                ScheduleAutoHideLocked(_currentRequest.AutoHidePolicy, _currentScene.PresentationGeneration);
            }
        }
    }

    /// <summary>
    /// Submission order: validate the shape, check admission and account, order against the owner's
    /// watermark, then decide between update, replace or busy. The request is frozen, stored, and
    /// published unless suspended. Every rejection returns before any state changes.
    /// </summary>
    public IslandSubmissionResult Submit(IslandPresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Shape errors are reported before activity errors, so an invalid request is
            // RejectedInvalid even while inactive.
            IslandSubmissionKind? validationFailure = ValidateRequestLocked(request);
            if (validationFailure is { } invalidResult)
            {
                return new IslandSubmissionResult(invalidResult);
            }

            // A suspended request may still be updated by its own identity; any other identity is
            // rejected while inactive.
            if (!CanAdmitLocked() && !CanUpdateSuspendedLocked(request.Identity))
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive);
            }

            // A request bound to a different or cancelled account is reported as inactive rather
            // than invalid.
            if (!AccountMatchesLocked(request.AccountBinding))
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive);
            }

            bool preserveFinalizedWatermark = false;
            // The per-owner watermark orders requests: an older owner generation, or a different
            // request at the same generation, is stale.
            if (_watermarks.TryGetValue(request.Identity.Owner, out OwnerWatermark? watermark))
            {
                // Example: with a watermark at owner generation 3 and request A, a submission at
                // generation 2 is stale, request B at generation 3 is stale, and anything at
                // generation 4 passes and later overwrites the watermark.
                if (request.Identity.OwnerGeneration < watermark.Identity.OwnerGeneration ||
                    (request.Identity.OwnerGeneration == watermark.Identity.OwnerGeneration &&
                     request.Identity.RequestId != watermark.Identity.RequestId))
                {
                    return new IslandSubmissionResult(IslandSubmissionKind.RejectedStale);
                }

                if (request.Identity == watermark.Identity)
                {
                    // Voice recovery content may refresh a delivery-finalized request, but only
                    // with a strictly higher revision.
                    bool recoveryRefresh = request.Identity.Owner == IslandPresentationOwnerKind.Voice &&
                        request.Content is IslandVoiceRecoveryContent;
                    if (watermark.Consumed || (watermark.DeliveryFinalized && !recoveryRefresh))
                    {
                        return new IslandSubmissionResult(IslandSubmissionKind.RejectedConsumed);
                    }

                    // Example: with a finalized watermark at revision 5, recovery content at
                    // revision 5 is stale and at revision 6 is admitted. Without finalization,
                    // revision 5 is a duplicate and revision 4 is stale.
                    if (request.Revision < watermark.Revision ||
                        (watermark.DeliveryFinalized && request.Revision == watermark.Revision))
                    {
                        return new IslandSubmissionResult(IslandSubmissionKind.RejectedStale);
                    }

                    if (request.Revision == watermark.Revision)
                    {
                        // A duplicate revision reports the current generation only when this
                        // identity is still on screen, otherwise null.
                        return new IslandSubmissionResult(
                            IslandSubmissionKind.Duplicate,
                            _currentRequest?.Identity == request.Identity ? _currentScene.PresentationGeneration : null);
                    }

                    // Carrying the flag forward means that a refreshed recovery request still
                    // blocks further delivery registrations and outcomes for this identity.
                    preserveFinalizedWatermark = watermark.DeliveryFinalized;
                }
            }

            IslandPresentationRequest? previous = _currentRequest;
            // Only voice-priority requests may displace another identity; everything else gets
            // Busy while something is shown.
            if (previous is not null && previous.Identity != request.Identity)
            {
                // A non-voice request never displaces anything, so the returned Busy leaves the
                // current request and its timers untouched.
                if (request.Priority != IslandPresentationPriority.Voice)
                {
                    return new IslandSubmissionResult(IslandSubmissionKind.Busy);
                }

                // This only marks the displaced owner consumed and drops its registration. Its
                // timers, hover and claimed actions are reset below on the new-presentation path,
                // because the identities differ.
                ConsumeCurrentLocked(invalidateRegistration: true);
            }

            // From here on only the frozen copy is stored or compared, so the caller's objects
            // cannot change what is shown.
            IslandPresentationRequest frozen = FreezeRequest(request);
            // A pending delivery survives only when the same identity sends processing content;
            // any other submission drops it.
            if (previous?.Identity != frozen.Identity || frozen.Content is not IslandProcessingContent)
            {
                _pendingVoiceDelivery = null;
            }

            // The watermark moves to this request's identity and revision even when it is only an
            // update, so any later submission is checked against it.
            _watermarks[frozen.Identity.Owner] = new OwnerWatermark(
                frozen.Identity,
                frozen.Revision,
                Consumed: false,
                DeliveryFinalized: preserveFinalizedWatermark);
            _currentRequest = frozen;
            // While suspended the request and watermark are updated but no scene is published; the
            // hidden scene's generation is returned.
            if (_suspended)
            {
                return new IslandSubmissionResult(
                    IslandSubmissionKind.Updated,
                    _currentScene.PresentationGeneration);
            }

            // Same identity means an in-place update. The presentation generation stays the same
            // unless the request forces a new one, so hover, dismiss and claims aimed at the
            // current scene keep working.
            if (previous?.Identity == frozen.Identity)
            {
                // A content change only restarts timers when the new request has an auto-hide
                // policy.
                bool semanticChanged = !PresentationSemanticallyEquals(previous, frozen) &&
                    frozen.AutoHidePolicy != IslandAutoHidePolicy.None;
                // Forcing a new generation makes capability identities and dismiss or hover calls
                // from the previous scene stale.
                bool refreshGeneration = frozen.ForceNewPresentationGeneration;
                if (semanticChanged || refreshGeneration)
                {
                    // Voice recovery keeps its absolute start across updates, so its window is not
                    // extended by refreshes; a shortcut reminder keeps it only when no new
                    // generation was forced.
                    CancelTimersLocked(
                        preserveAbsoluteAutoHide:
                            previous.AutoHidePolicy == IslandAutoHidePolicy.VoiceRecovery &&
                            frozen.AutoHidePolicy == IslandAutoHidePolicy.VoiceRecovery ||
                            (!refreshGeneration &&
                             previous.AutoHidePolicy == IslandAutoHidePolicy.ShortcutReminderAbsolute &&
                             frozen.AutoHidePolicy == IslandAutoHidePolicy.ShortcutReminderAbsolute));
                }

                long presentation = refreshGeneration
                    ? ++_nextPresentationGeneration
                    : _currentScene.PresentationGeneration;
                // The scene is rebuilt and published even when nothing visible changed, taking a
                // new scene revision each time.
                _currentScene = BuildVisibleSceneLocked(frozen, presentation);
                PublishCurrentLocked();
                if (semanticChanged || refreshGeneration)
                {
                    ScheduleAutoHideLocked(frozen.AutoHidePolicy, _currentScene.PresentationGeneration);
                }

                return new IslandSubmissionResult(
                    IslandSubmissionKind.Updated,
                    _currentScene.PresentationGeneration);
            }

            // New-presentation path, for a first request or a replacement after voice
            // displacement. All timers and any absolute start are dropped, so the new request's
            // window starts fresh.
            CancelTimersLocked();
            _hovered = false;
            // A new presentation starts with no claimed actions and no hover.
            _claimedActions.Clear();
            _currentScene = BuildVisibleSceneLocked(frozen, ++_nextPresentationGeneration);
            PublishCurrentLocked();
            ScheduleAutoHideLocked(frozen.AutoHidePolicy, _currentScene.PresentationGeneration);
            return new IslandSubmissionResult(
                previous is null ? IslandSubmissionKind.Accepted : IslandSubmissionKind.Replaced,
                _currentScene.PresentationGeneration);
        }
    }

    /// <summary>
    /// Removes the current request if the caller names its identity, returning false and changing
    /// nothing otherwise. Example: with the current request at revision 4, withdrawing with 3
    /// fails, while 4 or 9 consumes it, drops its registration and publishes a hidden scene.
    /// </summary>
    public bool Withdraw(IslandPresentationIdentity identity, long revision)
    {
        lock (_sync)
        {
            // Withdrawing needs the same identity and a revision at least equal to the current
            // one, so an older caller cannot remove a newer update.
            if (_disposed || revision < 0 || _currentRequest is not { } current ||
                current.Identity != identity || revision < current.Revision)
            {
                return false;
            }

            ClearCurrentLocked(consume: true, invalidateRegistration: true);
            return true;
        }
    }

    /// <summary>
    /// Registers the handler that receives claims for one identity's actions. This must happen
    /// before a request with actions is submitted, because validation rejects actions without a
    /// live registration. On success the returned lease carries this coordinator, the identity, the
    /// registration generation and the lifetime token.
    /// </summary>
    public IslandActionRegistrationResult RegisterActionHandler(
        IslandPresentationIdentity identity,
        IIslandActionHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        lock (_sync)
        {
            if (_disposed || _quiescing || !_mainActive)
            {
                return new IslandActionRegistrationResult(
                    IslandActionRegistrationKind.RejectedInactive,
                    null);
            }

            // Validity is checked after activity, so an inactive coordinator reports
            // RejectedInactive even for an empty request id.
            if (!IsValidIdentity(identity))
            {
                return new IslandActionRegistrationResult(
                    IslandActionRegistrationKind.RejectedInvalid,
                    null);
            }

            if (_registrations.TryGetValue(identity.Owner, out ActionRegistration? existing))
            {
                if (existing.Identity == identity)
                {
                    return new IslandActionRegistrationResult(
                        IslandActionRegistrationKind.AlreadyRegistered,
                        null);
                }

                // An equal or newer owner generation already holding the slot wins; the older
                // caller gets AlreadyRegistered and no lease.
                if (existing.Identity.OwnerGeneration >= identity.OwnerGeneration)
                {
                    return new IslandActionRegistrationResult(
                        IslandActionRegistrationKind.AlreadyRegistered,
                        null);
                }

                _registrations.Remove(identity.Owner);
                // The replaced registration's lifetime is cancelled without awaiting, since this
                // runs under the lock.
                _ = CancelAndDisposeAsync(existing.Lifetime);
            }

            // This source is the registration's lifetime. It is cancelled and disposed when the
            // registration is replaced, invalidated or closed, and its token is passed to the
            // handler on each claim.
            var tokenSource = new CancellationTokenSource();
            // The generation separates successive registrations, even of the same identity, so
            // CloseActionRegistration from an old lease cannot remove a newer one.
            long generation = ++_nextRegistrationGeneration;
            var registration = new ActionRegistration(identity, generation, handler, tokenSource);
            _registrations.Add(identity.Owner, registration);
            return new IslandActionRegistrationResult(
                IslandActionRegistrationKind.Registered,
                new IslandActionRegistrationLease(this, identity, generation, tokenSource.Token));
        }
    }

    /// <summary>
    /// Validates and records the claim under the lock, then runs the handler outside it. The
    /// capability identity carries the presentation generation and revision, so a claim from a
    /// scene that has since been regenerated or revised finds no match and is RejectedStale. The
    /// caller's token is checked only on entry and in the exception filter; it is not passed to the
    /// handler.
    /// </summary>
    public async ValueTask<IslandActionClaimResult> ClaimActionAsync(
        IslandActionCapabilityIdentity capabilityIdentity,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ActionRegistration registration;
        bool dismissFirst;
        IslandActionInvocation invocation;

        lock (_sync)
        {
            // A hidden scene, including one suspended while the desktop is non-interactive,
            // rejects every claim.
            if (_disposed || !_currentScene.IsVisible || _currentRequest is not { } request)
            {
                return new IslandActionClaimResult(IslandActionClaimKind.RejectedHidden);
            }

            IslandActionCapability? capability = _currentScene.Actions.FirstOrDefault(
                action => action.Identity == capabilityIdentity);
            if (capability is null)
            {
                return new IslandActionClaimResult(IslandActionClaimKind.RejectedStale);
            }

            // Each capability id can be claimed once per presentation; the claimed set is cleared
            // when a new presentation or finalized outcome begins.
            if (!capability.IsEnabled || _claimedActions.Contains(capabilityIdentity.CapabilityId))
            {
                return new IslandActionClaimResult(IslandActionClaimKind.RejectedDisabled);
            }

            // The registration must still belong to the shown identity and be live; one replaced
            // by a newer owner generation is refused.
            if (!_registrations.TryGetValue(request.Identity.Owner, out registration!) ||
                registration.Identity != request.Identity || registration.Lifetime.IsCancellationRequested)
            {
                return new IslandActionClaimResult(IslandActionClaimKind.RejectedRegistration);
            }

            // Recording the claim before releasing the lock makes a concurrent second claim of the
            // same id return RejectedDisabled.
            _claimedActions.Add(capabilityIdentity.CapabilityId);
            invocation = new IslandActionInvocation(
                request.Identity,
                _currentScene.PresentationGeneration,
                request.Revision,
                capabilityIdentity.CapabilityId,
                capability.Kind);

            // Dismissing actions clear the panel before the handler runs but keep the
            // registration, so the handler still gets a live lifetime token; it is closed in
            // finally afterwards.
            dismissFirst = DismissesBeforeHandler(request.Content, capability.Kind);
            if (dismissFirst)
            {
                ClearCurrentLocked(consume: true, invalidateRegistration: false);
            }
            else
            {
                // Republishing shows the claimed action as disabled while the handler runs.
                _currentScene = BuildVisibleSceneLocked(request, _currentScene.PresentationGeneration);
                PublishCurrentLocked();
            }
        }

        try
        {
            // The handler receives the registration's lifetime token, so invalidating the
            // registration, for example on account loss or a later clear, cancels the running
            // handler.
            await registration.Handler.HandleAsync(invocation, registration.Lifetime.Token).ConfigureAwait(false);
            return new IslandActionClaimResult(IslandActionClaimKind.Claimed);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return new IslandActionClaimResult(IslandActionClaimKind.HandlerFailed);
        }
        finally
        {
            // Only dismissing claims close the registration. A non-dismissing claim leaves it
            // open, and the claimed action stays disabled until a new presentation or finalized
            // outcome.
            if (dismissFirst)
            {
                CloseActionRegistration(registration.Identity, registration.Generation);
            }
        }
    }

    /// <summary>
    /// Lets the user close the scene they are looking at. Only completed, terminal,
    /// cancellation-recovery and voice-recovery content can be dismissed, and the generation must
    /// match. A client still holding generation 7 after a resume produced generation 8 gets false.
    /// </summary>
    public bool TryDismiss(long presentationGeneration)
    {
        lock (_sync)
        {
            if (_disposed || !_currentScene.IsVisible ||
                !CanDismiss(_currentRequest?.Content) ||
                presentationGeneration != _currentScene.PresentationGeneration)
            {
                return false;
            }

            ClearCurrentLocked(consume: true, invalidateRegistration: true);
            return true;
        }
    }

    /// <summary>
    /// Tracks the pointer over the visible scene. Entering expands a compact scene at once, while
    /// leaving is delayed by HoverLeaveDelay. It returns true whenever the generation matches, even
    /// if nothing changed.
    /// </summary>
    public bool SetHovered(long presentationGeneration, bool hovered)
    {
        lock (_sync)
        {
            if (_disposed || !_currentScene.IsVisible || _currentRequest is null ||
                presentationGeneration != _currentScene.PresentationGeneration)
            {
                return false;
            }

            if (hovered)
            {
                // Bumping the hover generation voids a leave callback that may already be queued
                // from the timer disposed next.
                _nextHoverTimerGeneration++;
                _hoverLeaveTimer?.Dispose();
                _hoverLeaveTimer = null;
                // Republishing happens only on the first enter, so repeated hover-true calls do
                // not produce new scenes.
                if (!_hovered)
                {
                    _hovered = true;
                    _currentScene = BuildVisibleSceneLocked(_currentRequest, _currentScene.PresentationGeneration);
                    PublishCurrentLocked();
                }

                return true;
            }

            ScheduleHoverLeaveLocked(presentationGeneration);
            return true;
        }
    }

    /// <summary>
    /// Records that a voice delivery is in flight for the current voice request. Only after this
    /// can PublishDeliveryOutcome finalize the request with that delivery.
    /// </summary>
    public IslandSubmissionResult RegisterPendingDelivery(VoiceDeliveryResult identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_sync)
        {
            // A delivery identity needs a non-empty attempt id, a non-negative owner generation
            // and a delivery generation of at least 1.
            if (identity.AttemptId.Value == Guid.Empty || identity.OwnerGeneration < 0 || identity.DeliveryGeneration <= 0)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInvalid);
            }

            if (_disposed || _quiescing || !_mainActive ||
                _accountBinding?.LifetimeCancellation.IsCancellationRequested == true)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive);
            }

            IslandPresentationRequest? current = _currentRequest;
            // The pending delivery must belong to the voice request now current, matching attempt
            // id as request id and owner generation.
            if (current is null || (!CanAdmitLocked() && !CanUpdateSuspendedLocked(current.Identity)) ||
                current.Identity.Owner != IslandPresentationOwnerKind.Voice ||
                current.Identity.RequestId != identity.AttemptId.Value ||
                current.Identity.OwnerGeneration != identity.OwnerGeneration)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedStale);
            }

            // After consumption or finalization, no new delivery may attach to this voice request.
            if (_watermarks.TryGetValue(current.Identity.Owner, out OwnerWatermark? watermark) &&
                (watermark.Consumed || watermark.DeliveryFinalized))
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedConsumed);
            }

            // Only one delivery may be pending per request; the same one again is a duplicate, any
            // other is stale.
            if (_pendingVoiceDelivery is { } existing)
            {
                // Equality is by the type's == operator; for a suspended request the generation
                // returned is that of the hidden scene.
                return existing == identity
                    ? new IslandSubmissionResult(IslandSubmissionKind.Duplicate, _currentScene.PresentationGeneration)
                    : new IslandSubmissionResult(IslandSubmissionKind.RejectedStale);
            }

            _pendingVoiceDelivery = identity;
            return new IslandSubmissionResult(IslandSubmissionKind.Accepted, _currentScene.PresentationGeneration);
        }
    }

    /// <summary>
    /// Turns a delivery outcome into the final content of the current voice request. The outcome
    /// value is checked before the lock, then the identity, activity and watermark. It succeeds
    /// only when this exact delivery was registered through RegisterPendingDelivery for the request
    /// still held.
    /// </summary>
    public IslandSubmissionResult PublishDeliveryOutcome(VoiceDeliveryPresentationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(result.DeliveryIdentity);
        // Enum.IsDefined rejects integer values cast to the outcome type that name no member.
        if (!Enum.IsDefined(result.Outcome))
        {
            return new IslandSubmissionResult(IslandSubmissionKind.RejectedInvalid);
        }

        lock (_sync)
        {
            VoiceDeliveryResult delivery = result.DeliveryIdentity;
            if (delivery.AttemptId.Value == Guid.Empty || delivery.OwnerGeneration < 0 ||
                delivery.DeliveryGeneration <= 0)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInvalid);
            }

            if (_disposed || _quiescing || !_mainActive ||
                _accountBinding?.LifetimeCancellation.IsCancellationRequested == true)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive);
            }

            // A watermark checked before the current request catches outcomes for a voice request
            // that was already consumed or finalized.
            if (_watermarks.TryGetValue(IslandPresentationOwnerKind.Voice, out OwnerWatermark? ownerWatermark) &&
                MatchesDeliveryIdentity(ownerWatermark.Identity, delivery) &&
                (ownerWatermark.Consumed || ownerWatermark.DeliveryFinalized))
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedConsumed);
            }

            // A delivery that was never registered, or was cleared by a later submission with
            // non-processing content, is reported as stale.
            if (_currentRequest is not { } request ||
                (!CanAdmitLocked() && !CanUpdateSuspendedLocked(request.Identity)) ||
                !MatchesDeliveryIdentity(request.Identity, delivery) ||
                _pendingVoiceDelivery != delivery)
            {
                return new IslandSubmissionResult(IslandSubmissionKind.RejectedStale);
            }

            return FinalizeDeliveryLocked(result);
        }
    }

    /// <summary>
    /// Stops the coordinator accepting new work: the panel is consumed and every registration is
    /// cancelled. Within this class nothing resets the flag, so later submissions, registrations
    /// and deliveries are rejected as inactive.
    /// </summary>
    public void Quiesce()
    {
        lock (_sync)
        {
            if (_disposed || _quiescing)
            {
                return;
            }

            _quiescing = true;
            ClearCurrentLocked(consume: true, invalidateRegistration: true);
            InvalidateAllRegistrationsLocked();
        }
    }

    /// <summary>
    /// A voice request and a delivery match when the attempt id equals the request id and the owner
    /// generations agree.
    /// </summary>
    private static bool MatchesDeliveryIdentity(IslandPresentationIdentity presentation, VoiceDeliveryResult delivery)
    {
        return presentation.Owner == IslandPresentationOwnerKind.Voice &&
            presentation.RequestId == delivery.AttemptId.Value &&
            presentation.OwnerGeneration == delivery.OwnerGeneration;
    }

    /// <summary>
    /// Replaces the current voice request with one that shows the outcome. The new request has
    /// revision + 1, the auto-hide policy derived from its content, and a watermark marked
    /// DeliveryFinalized, so the same identity accepts only later voice-recovery revisions.
    /// Example: InsertedConfirmed becomes completed content and hides after 2 s, while
    /// CopiedToClipboard becomes terminal content with no auto-hide and stays until dismissed or
    /// withdrawn.
    /// </summary>
    private IslandSubmissionResult FinalizeDeliveryLocked(VoiceDeliveryPresentationResult result)
    {
        IslandPresentationRequest current = _currentRequest!;
        IslandPresentationContent content = result.Outcome switch
        {
            VoiceDeliveryPresentationOutcome.InsertedConfirmed => new IslandCompletedContent(),
            VoiceDeliveryPresentationOutcome.DispatchedUnverified => new IslandTerminalContent(
                IslandTerminalState.DispatchedUnverified),
            VoiceDeliveryPresentationOutcome.CopiedToClipboard => new IslandTerminalContent(
                IslandTerminalState.CopiedToClipboard),
            VoiceDeliveryPresentationOutcome.CopyFailed => new IslandTerminalContent(
                IslandTerminalState.CopyToClipboardFailed),
            VoiceDeliveryPresentationOutcome.EmptyTranscript => new IslandTerminalContent(
                IslandTerminalState.EmptyTranscript),
            VoiceDeliveryPresentationOutcome.InternalFailure => new IslandTerminalContent(
                IslandTerminalState.Error),
            _ => throw new ArgumentOutOfRangeException(nameof(result))
        };

        IslandAutoHidePolicy policy = ExpectedAutoHidePolicy(content);
        // The finalized request takes revision + 1 so a resubmission at the previous revision
        // becomes stale once DeliveryFinalized is set.
        var finalized = new IslandPresentationRequest(
            current.Identity,
            current.Revision + 1,
            current.AccountBinding,
            IslandPresentationPriority.Voice,
            content,
            policy);

        // Consumed stays false because the finalized request is still on screen; clearing it later
        // sets Consumed.
        _watermarks[current.Identity.Owner] = new OwnerWatermark(
            current.Identity,
            finalized.Revision,
            Consumed: false,
            DeliveryFinalized: true);
        _currentRequest = finalized;
        _pendingVoiceDelivery = null;
        // A finalized outcome is a new stage, so earlier claims no longer disable its actions.
        _claimedActions.Clear();

        // A running hover-leave timer means the pointer was leaving; after timers are reset it is
        // rescheduled so hover still ends.
        bool wasHovered = _hoverLeaveTimer is not null;
        CancelTimersLocked();
        // While suspended, the request and watermark change but no scene is published and no timer
        // starts; resuming schedules them.
        if (!_suspended)
        {
            _currentScene = BuildVisibleSceneLocked(finalized, _currentScene.PresentationGeneration);
            PublishCurrentLocked();
            ScheduleAutoHideLocked(policy, _currentScene.PresentationGeneration);
            if (wasHovered && _hovered)
            {
                ScheduleHoverLeaveLocked(_currentScene.PresentationGeneration);
            }
        }

        // The caller learns the new revision. Example: finalizing at revision 3 yields 4, so
        // Withdraw with 3 now fails and needs at least 4.
        return new IslandSubmissionResult(
            IslandSubmissionKind.Updated,
            _currentScene.PresentationGeneration)
        {
            FinalizedRevision = finalized.Revision
        };
    }

    /// <summary>
    /// Idempotent and completes synchronously. The panel is consumed, registrations are cancelled,
    /// the account hook is disposed, and every watcher's channel is completed so its WatchAsync
    /// loop ends.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Channel<IslandSceneSnapshot>[] subscribers;
        CancellationTokenRegistration accountRegistration;
        lock (_sync)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            // Disposal clears and invalidates state before setting the flag, then completes
            // subscriber channels outside the lock so readers end their loops.
            _quiescing = true;
            ClearCurrentLocked(consume: true, invalidateRegistration: true);
            InvalidateAllRegistrationsLocked();
            _disposed = true;
            // The channels are copied out so they can be completed after the lock is released.
            subscribers = [.. _subscribers.Values];
            _subscribers.Clear();
            accountRegistration = _accountLifetimeRegistration;
            _accountLifetimeRegistration = default;
        }

        accountRegistration.Dispose();
        foreach (Channel<IslandSceneSnapshot> subscriber in subscribers)
        {
            subscriber.Writer.TryComplete();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Closes one registration, but only when both identity and generation match. A lease from a
    /// replaced or re-registered handler therefore cannot remove the current one. ClaimActionAsync
    /// calls this after a dismissing action's handler finishes.
    /// </summary>
    internal void CloseActionRegistration(IslandPresentationIdentity identity, long registrationGeneration)
    {
        ActionRegistration? registration = null;
        lock (_sync)
        {
            if (_registrations.TryGetValue(identity.Owner, out ActionRegistration? current) &&
                current.Identity == identity && current.Generation == registrationGeneration)
            {
                registration = current;
                _registrations.Remove(identity.Owner);
                // Rebuilding disables the actions of the shown scene once its registration is
                // gone.
                if (_currentRequest?.Identity == identity && _currentScene.IsVisible &&
                    _currentScene.Actions.Count > 0)
                {
                    _currentScene = BuildVisibleSceneLocked(_currentRequest, _currentScene.PresentationGeneration);
                    PublishCurrentLocked();
                }
            }
        }

        // A missing or already replaced registration leaves nothing to cancel, and the call does
        // nothing.
        if (registration is not null)
        {
            // The lifetime is cancelled outside the lock because cancellation callbacks may
            // re-enter this class.
            registration.Lifetime.Cancel();
            registration.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// New presentations need an active main session, an interactive desktop, no quiescing, and a
    /// live account lifetime; a null account binding counts as live.
    /// </summary>
    private bool CanAdmitLocked()
    {
        return _mainActive && _desktopInteractive && !_quiescing &&
            _accountBinding?.LifetimeCancellation.IsCancellationRequested != true;
    }

    /// <summary>
    /// The suspended-update exception applies only while the desktop is non-interactive and the
    /// named identity is the one held.
    /// </summary>
    private bool CanUpdateSuspendedLocked(IslandPresentationIdentity identity)
    {
        return _suspended && _mainActive && !_desktopInteractive && !_quiescing &&
            _currentRequest?.Identity == identity &&
            _accountBinding?.LifetimeCancellation.IsCancellationRequested != true;
    }

    private bool AccountMatchesLocked(AuthenticationAccountBinding? binding)
    {
        // A null binding always matches; otherwise it must equal the current binding and still be
        // live.
        return binding is null || binding == _accountBinding &&
            !binding.LifetimeCancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Returns null when the request is acceptable and RejectedInvalid otherwise. Example: a voice
    /// owner sending Standard priority is invalid, while a synthetic owner may send either
    /// priority. Content of the wrong mode for the owner, or a policy other than the one the
    /// content implies, is also invalid.
    /// </summary>
    private IslandSubmissionKind? ValidateRequestLocked(IslandPresentationRequest request)
    {
        // Synthetic owners may use any priority and any mode; the auto-hide policy must be the one
        // derived from the content.
        if (!IsValidIdentity(request.Identity) || request.Revision < 0 || request.Content is null ||
            (request.Priority != ExpectedPriority(request.Identity.Owner) &&
             request.Identity.Owner != IslandPresentationOwnerKind.Synthetic) ||
            request.AutoHidePolicy != ExpectedAutoHidePolicy(request.Content) ||
            !OwnerCanPresent(request.Identity.Owner, request.Content.Mode) ||
            !ContentIsValid(request.Content))
        {
            return IslandSubmissionKind.RejectedInvalid;
        }

        // Action ids must be non-empty and unique, and each kind must be allowed for the content.
        // Two actions sharing one id give a distinct count of 1 against 2, so the request is
        // rejected.
        if (request.Actions.Any(static action => action.CapabilityId == Guid.Empty) ||
            request.Actions.Select(static action => action.CapabilityId).Distinct().Count() !=
                request.Actions.Count ||
            request.Actions.Any(action => !ActionIsAllowed(request.Content, action.Kind)))
        {
            return IslandSubmissionKind.RejectedInvalid;
        }

        // Actions are only accepted when the owner already holds a live registration for this
        // exact identity.
        if (request.Actions.Count > 0 &&
            (!_registrations.TryGetValue(request.Identity.Owner, out ActionRegistration? registration) ||
             registration.Identity != request.Identity || registration.Lifetime.IsCancellationRequested))
        {
            return IslandSubmissionKind.RejectedInvalid;
        }

        return null;
    }

    /// <summary>
    /// Only the voice owner carries voice priority, and that priority is what lets Submit displace
    /// another identity.
    /// </summary>
    private static IslandPresentationPriority ExpectedPriority(IslandPresentationOwnerKind owner)
    {
        return owner == IslandPresentationOwnerKind.Voice
            ? IslandPresentationPriority.Voice
            : IslandPresentationPriority.Standard;
    }

    /// <summary>
    /// Owner kinds outside the enum's members, empty request ids and negative owner generations are
    /// all invalid.
    /// </summary>
    private static bool IsValidIdentity(IslandPresentationIdentity identity)
    {
        return identity.RequestId != Guid.Empty && identity.OwnerGeneration >= 0 &&
            Enum.IsDefined(identity.Owner);
    }

    /// <summary>
    /// Owners not listed here, other than synthetic, may only present terminal content.
    /// </summary>
    private static bool OwnerCanPresent(IslandPresentationOwnerKind owner, IslandPresentationMode mode)
    {
        return owner switch
        {
            IslandPresentationOwnerKind.Voice =>
                mode is IslandPresentationMode.Listening or IslandPresentationMode.RecordingTranscript or
                    IslandPresentationMode.Processing or IslandPresentationMode.CancellationRecovery or
                    IslandPresentationMode.Completed or IslandPresentationMode.Terminal or
                    IslandPresentationMode.VoiceRecovery,
            IslandPresentationOwnerKind.ShortcutReminder => mode == IslandPresentationMode.ShortcutReminder,
            IslandPresentationOwnerKind.Dictionary => mode is IslandPresentationMode.DictionaryAutoAdded or
                IslandPresentationMode.DictionaryUndoSucceeded,
            IslandPresentationOwnerKind.Update => mode is IslandPresentationMode.UpdateAvailable or
                IslandPresentationMode.UpdateReady,
            IslandPresentationOwnerKind.Synthetic => true,
            _ => mode == IslandPresentationMode.Terminal
        };
    }

    /// <summary>
    /// Content types not matched here carry no extra checks and pass.
    /// </summary>
    private static bool ContentIsValid(IslandPresentationContent content)
    {
        return content switch
        {
            IslandListeningContent listening => double.IsFinite(listening.NormalizedVoiceLevel),
            IslandRecordingTranscriptContent transcript =>
                transcript.PreviewText is not null && double.IsFinite(transcript.NormalizedVoiceLevel),
            IslandCancellationRecoveryContent cancellation => !string.IsNullOrWhiteSpace(cancellation.PreviewText),
            IslandShortcutReminderContent reminder => !string.IsNullOrWhiteSpace(reminder.ShortcutDisplay),
            IslandDictionaryAutoAddedContent dictionary =>
                !string.IsNullOrWhiteSpace(dictionary.PrimaryTerm) && dictionary.Entries is not null &&
                dictionary.Entries.All(static entry => entry is not null),
            IslandTerminalContent terminal => Enum.IsDefined(terminal.State),
            IslandVoiceRecoveryContent recovery =>
                Enum.IsDefined(recovery.Title) &&
                (recovery.Detail is null || Enum.IsDefined(recovery.Detail.Value)) &&
                (recovery.ExpandedText is null || !string.IsNullOrWhiteSpace(recovery.ExpandedText)),
            _ => true
        };
    }

    /// <summary>
    /// Auto-hide is derived from content, not chosen by the caller. Example: terminal Error hides
    /// after 1.5 s, while terminal EmptyTranscript, CopiedToClipboard or QuotaExceeded get None and
    /// stay until dismissed or withdrawn. Processing and listening content also get None.
    /// </summary>
    private static IslandAutoHidePolicy ExpectedAutoHidePolicy(IslandPresentationContent content)
    {
        return content switch
        {
            IslandCompletedContent => IslandAutoHidePolicy.Completed,
            IslandVoiceRecoveryContent => IslandAutoHidePolicy.VoiceRecovery,
            IslandDictionaryAutoAddedContent or IslandDictionaryUndoSucceededContent => IslandAutoHidePolicy.Dictionary,
            IslandShortcutReminderContent => IslandAutoHidePolicy.ShortcutReminderAbsolute,
            IslandTerminalContent terminal => terminal.State is IslandTerminalState.EmptyTranscript or
                IslandTerminalState.ActivationRaceSuppressed or IslandTerminalState.CopiedToClipboard or
                IslandTerminalState.QuotaExceeded
                    ? IslandAutoHidePolicy.None
                    : IslandAutoHidePolicy.OrdinaryTerminal,
            _ => IslandAutoHidePolicy.None,
        };
    }

    /// <summary>
    /// Terminal content allows actions only for the four states listed; any other terminal state
    /// allows none.
    /// </summary>
    private static bool ActionIsAllowed(IslandPresentationContent content, IslandActionKind action)
    {
        return content switch
        {
            IslandListeningContent => action is IslandActionKind.Cancel or IslandActionKind.Finish,
            IslandRecordingTranscriptContent => action is IslandActionKind.Cancel or IslandActionKind.Finish,
            IslandCancellationRecoveryContent => action == IslandActionKind.Undo,
            IslandVoiceRecoveryContent => action is IslandActionKind.Cancel or IslandActionKind.Close or
                IslandActionKind.Retry or IslandActionKind.ViewText or IslandActionKind.CloseText or
                IslandActionKind.Copy or IslandActionKind.History or IslandActionKind.Microphone or
                IslandActionKind.RecordAgain,
            IslandShortcutReminderContent => action == IslandActionKind.Close,
            IslandDictionaryAutoAddedContent => action == IslandActionKind.Undo,
            IslandUpdateAvailableContent => action is IslandActionKind.UpdateNow or IslandActionKind.Later,
            IslandUpdateReadyContent => action is IslandActionKind.Restart or IslandActionKind.Later,
            IslandTerminalContent terminal => terminal.State switch
            {
                IslandTerminalState.AuthenticationRequired => action == IslandActionKind.GoToLogin,
                IslandTerminalState.AccessibilityUnavailable => action == IslandActionKind.OpenRecovery,
                IslandTerminalState.MicrophoneDenied => action is IslandActionKind.Close or IslandActionKind.OpenSettings,
                IslandTerminalState.QuotaExceeded => action is IslandActionKind.Cancel or IslandActionKind.Upgrade,
                _ => false
            },
            _ => false
        };
    }

    private static bool DismissesBeforeHandler(IslandPresentationContent content, IslandActionKind action)
    {
        // These actions remove request content before the App callback runs.
        bool handlerDismisses = action is IslandActionKind.Undo or IslandActionKind.Later or
            IslandActionKind.UpdateNow or IslandActionKind.Restart;
        // Cancel on a quota-exceeded terminal dismisses first, while Cancel on listening or
        // recording content does not.
        handlerDismisses |= content is IslandTerminalContent {State: IslandTerminalState.QuotaExceeded} &&
            action == IslandActionKind.Cancel;
        return handlerDismisses;
    }

    /// <summary>
    /// Also sets the snapshot's canDismiss flag, so what the scene advertises matches what
    /// TryDismiss accepts.
    /// </summary>
    private static bool CanDismiss(IslandPresentationContent? content)
    {
        return content is IslandCancellationRecoveryContent or IslandCompletedContent or IslandTerminalContent or
            IslandVoiceRecoveryContent;
    }

    /// <summary>
    /// Compact content renders collapsed unless hovered; all other content is always expanded.
    /// </summary>
    private static bool IsCompact(IslandPresentationContent content)
    {
        return content is IslandListeningContent { ShowsFinishControl: false } or
            IslandProcessingContent or IslandCompletedContent;
    }

    /// <summary>
    /// Voice levels are clamped to 0..1 and dictionary lists copied into read-only arrays, so later
    /// changes by the caller do not reach the stored request; 1.4 becomes 1.
    /// </summary>
    private static IslandPresentationRequest FreezeRequest(IslandPresentationRequest request)
    {
        IslandPresentationContent content = request.Content switch
        {
            IslandListeningContent listening => listening with
            {
                NormalizedVoiceLevel = Math.Clamp(listening.NormalizedVoiceLevel, 0, 1)
            },
            IslandRecordingTranscriptContent transcript => new IslandRecordingTranscriptContent(
                transcript.PreviewText,
                Math.Clamp(transcript.NormalizedVoiceLevel, 0, 1),
                transcript.ShowsFinishControl),
            IslandDictionaryAutoAddedContent dictionary => new IslandDictionaryAutoAddedContent(
                dictionary.PrimaryTerm,
                Array.AsReadOnly(dictionary.Entries.ToArray()),
                dictionary.UndoResult is null
                    ? null
                    : new DictionaryUndoResult(
                        dictionary.UndoResult.ReceiptId,
                        Array.AsReadOnly(dictionary.UndoResult.Entries.ToArray()))),
            _ => request.Content
        };

        // Actions are copied with a record 'with' expression so each stored action is a separate
        // instance from the caller's.
        return new IslandPresentationRequest(
            request.Identity,
            request.Revision,
            request.AccountBinding,
            request.Priority,
            content,
            request.AutoHidePolicy,
            request.Actions.Select(action => action with { }),
            request.ForceNewPresentationGeneration);
    }

    /// <summary>
    /// Decides whether an in-place update restarts timers. The generation and scene revision are
    /// not part of this comparison.
    /// </summary>
    private static bool PresentationSemanticallyEquals(
        IslandPresentationRequest left,
        IslandPresentationRequest right)
    {
        // Actions are compared in order with their default equality, so reordering the same
        // actions counts as a change.
        return left.Identity == right.Identity && left.AccountBinding == right.AccountBinding &&
            left.Priority == right.Priority && left.AutoHidePolicy == right.AutoHidePolicy &&
            ContentSemanticallyEquals(left.Content, right.Content) &&
            left.Actions.SequenceEqual(right.Actions);
    }

    private static bool ContentSemanticallyEquals(IslandPresentationContent left, IslandPresentationContent right)
    {
        // Dictionary content compares lists by element because record equality would compare the
        // list references.
        return left is IslandDictionaryAutoAddedContent leftDictionary &&
               right is IslandDictionaryAutoAddedContent rightDictionary
            ? string.Equals(leftDictionary.PrimaryTerm, rightDictionary.PrimaryTerm, StringComparison.Ordinal) &&
              leftDictionary.Entries.SequenceEqual(rightDictionary.Entries, StringComparer.Ordinal) &&
              leftDictionary.UndoResult?.ReceiptId == rightDictionary.UndoResult?.ReceiptId &&
              leftDictionary.UndoResult is null == rightDictionary.UndoResult is null &&
              (leftDictionary.UndoResult is null ||
               leftDictionary.UndoResult.Entries.SequenceEqual(rightDictionary.UndoResult!.Entries))
            : Equals(left, right);
    }

    /// <summary>
    /// Builds a visible snapshot from the request, the current hover state, the registrations and
    /// the claimed ids. Every call takes the next scene revision, even for the same generation.
    /// Each capability identity embeds this generation and the request revision, which
    /// ClaimActionAsync later matches exactly.
    /// </summary>
    private IslandSceneSnapshot BuildVisibleSceneLocked(
        IslandPresentationRequest request,
        long presentationGeneration)
    {
        var presentation = new IslandScenePresentation(
            request.Identity,
            request.Revision,
            presentationGeneration,
            request.AccountBinding,
            request.Priority,
            request.Content,
            request.AutoHidePolicy);

        // Actions are shown disabled when the registration is missing, cancelled or belongs to
        // another identity, or when already claimed.
        bool registrationValid = _registrations.TryGetValue(request.Identity.Owner, out ActionRegistration? registration) &&
            registration.Identity == request.Identity && !registration.Lifetime.IsCancellationRequested;
        IslandActionCapability[] actions = request.Actions.Select(action => new IslandActionCapability(
            new IslandActionCapabilityIdentity(action.CapabilityId, presentationGeneration, request.Revision),
            action.Kind,
            action.IsEnabled && registrationValid && !_claimedActions.Contains(action.CapabilityId))).ToArray();

        return new IslandSceneSnapshot(
            ++_nextSceneRevision,
            presentationGeneration,
            isVisible: true,
            isExpanded: ShouldExpand(request),
            canDismiss: CanDismiss(request.Content),
            presentation,
            actions);
    }

    private bool ShouldExpand(IslandPresentationRequest request)
    {
        return !IsCompact(request.Content) || _hovered;
    }

    /// <summary>
    /// TryWrite on a one-slot DropOldest channel does not block; it replaces any unread older
    /// scene.
    /// </summary>
    private void PublishCurrentLocked()
    {
        foreach (Channel<IslandSceneSnapshot> subscriber in _subscribers.Values)
        {
            subscriber.Writer.TryWrite(_currentScene);
        }
    }

    /// <summary>
    /// Used by every path that hides the panel, both clearing and suspension.
    /// </summary>
    private void PublishHiddenLocked()
    {
        long presentationGeneration = _currentScene.PresentationGeneration;
        // A hidden scene keeps the last presentation generation but still takes a new scene
        // revision.
        _currentScene = IslandSceneSnapshot.Hidden(++_nextSceneRevision, presentationGeneration);
        PublishCurrentLocked();
    }

    /// <summary>
    /// Drops the current request, with or without marking it consumed. It resets timers, the
    /// pending delivery, claims, hover and suspension, and publishes a hidden scene. With no
    /// request held, it only cancels timers and hides a scene that is still visible.
    /// </summary>
    private void ClearCurrentLocked(bool consume, bool invalidateRegistration)
    {
        IslandPresentationRequest? previous = _currentRequest;
        if (previous is null)
        {
            CancelTimersLocked();
            _pendingVoiceDelivery = null;
            if (_currentScene.IsVisible)
            {
                PublishHiddenLocked();
            }

            return;
        }

        CancelTimersLocked();
        if (consume)
        {
            // Consuming keeps the highest revision seen and marks the owner consumed, so the same
            // request cannot be shown again.
            OwnerWatermark watermark = _watermarks.TryGetValue(previous.Identity.Owner, out OwnerWatermark? existing)
                ? existing
                : new OwnerWatermark(previous.Identity, previous.Revision, Consumed: false, DeliveryFinalized: false);
            // Example: a watermark at revision 6 for a request shown at revision 4 stays at 6;
            // only the Consumed flag changes.
            _watermarks[previous.Identity.Owner] = watermark with
            {
                Revision = Math.Max(watermark.Revision, previous.Revision),
                Consumed = true
            };
        }

        if (invalidateRegistration)
        {
            InvalidateRegistrationLocked(previous.Identity);
        }

        _currentRequest = null;
        _pendingVoiceDelivery = null;
        _claimedActions.Clear();
        _hovered = false;
        _suspended = false;
        PublishHiddenLocked();
    }

    /// <summary>
    /// Marks the current owner consumed without clearing the request or publishing; Submit then
    /// overwrites _currentRequest with the replacement.
    /// </summary>
    private void ConsumeCurrentLocked(bool invalidateRegistration)
    {
        IslandPresentationRequest? previous = _currentRequest;
        if (previous is null)
        {
            return;
        }

        // Only called when a current request exists, whose owner always has a watermark set at
        // submission.
        OwnerWatermark watermark = _watermarks[previous.Identity.Owner];
        _watermarks[previous.Identity.Owner] = watermark with { Consumed = true };
        _pendingVoiceDelivery = null;
        if (invalidateRegistration)
        {
            InvalidateRegistrationLocked(previous.Identity);
        }
    }

    /// <summary>
    /// Only a registration for this exact identity is dropped; one already taken by a newer
    /// identity of the same owner survives.
    /// </summary>
    private void InvalidateRegistrationLocked(IslandPresentationIdentity identity)
    {
        if (_registrations.TryGetValue(identity.Owner, out ActionRegistration? registration) &&
            registration.Identity == identity)
        {
            _registrations.Remove(identity.Owner);
            _ = CancelAndDisposeAsync(registration.Lifetime);
        }
    }

    /// <summary>
    /// Cancellation is started for each registration without waiting, so it may still be running
    /// when this returns.
    /// </summary>
    private void InvalidateAllRegistrationsLocked()
    {
        foreach (ActionRegistration registration in _registrations.Values)
        {
            _ = CancelAndDisposeAsync(registration.Lifetime);
        }

        _registrations.Clear();
    }

    /// <summary>
    /// Runs when the bound account's lifetime token is cancelled. It drops the session and all
    /// registrations unless the context generation or binding has moved on since the hook was
    /// installed.
    /// </summary>
    private void OnAccountLifetimeCancelled(long contextGeneration, AuthenticationAccountBinding accountBinding)
    {
        lock (_sync)
        {
            if (_disposed || contextGeneration != _rootContextGeneration ||
                !Equals(_accountBinding, accountBinding))
            {
                return;
            }

            _mainActive = false;
            _accountBinding = null;
            ClearCurrentLocked(consume: true, invalidateRegistration: true);
            InvalidateAllRegistrationsLocked();
        }
    }

    /// <summary>
    /// Callers discard the returned task, so cancellation callbacks may finish after the lock is
    /// released. The source is disposed even if CancelAsync throws.
    /// </summary>
    private static async Task CancelAndDisposeAsync(CancellationTokenSource lifetime)
    {
        try
        {
            await lifetime.CancelAsync().ConfigureAwait(false);
        }
        finally
        {
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Starts the auto-hide timer for a policy and generation. Absolute policies measure from a
    /// shared start timestamp, and voice recovery may also start a deadline timer. An absolute
    /// window that has already run out clears the panel at once instead of creating a timer. Voice
    /// recovery content not eligible for auto-hide gets an infinite duration.
    /// </summary>
    private void ScheduleAutoHideLocked(IslandAutoHidePolicy policy, long presentationGeneration)
    {
        TimeSpan duration = policy switch
        {
            IslandAutoHidePolicy.OrdinaryTerminal => OrdinaryTerminalDuration,
            IslandAutoHidePolicy.Completed => CompletedDuration,
            IslandAutoHidePolicy.Dictionary => DictionaryDuration,
            IslandAutoHidePolicy.ShortcutReminderAbsolute => ShortcutReminderDuration,
            IslandAutoHidePolicy.VoiceRecovery when _currentRequest?.Content is IslandVoiceRecoveryContent
                { AutoHideEligible: true } => VoiceRecoveryDuration,
            _ => Timeout.InfiniteTimeSpan
        };

        if (policy is IslandAutoHidePolicy.ShortcutReminderAbsolute or IslandAutoHidePolicy.VoiceRecovery)
        {
            // The absolute start is set once and reused, so rescheduling subtracts elapsed time;
            // 30 s with 12 s elapsed leaves 18 s.
            long started = _absoluteAutoHideStartedTimestamp ??=
                _timeProvider.GetTimestamp();
            // The recovery deadline timer is created once per absolute window, not for microphone
            // recovery, and only when the handler accepts deadlines.
            if (policy == IslandAutoHidePolicy.VoiceRecovery && _recoveryVerificationTimer is null &&
                _currentRequest is { } recovery &&
                recovery.Content is IslandVoiceRecoveryContent { Title: not VoiceRecoveryTitle.Microphone } &&
                _registrations.TryGetValue(recovery.Identity.Owner, out ActionRegistration? registration) &&
                registration.Identity == recovery.Identity &&
                registration.Handler is IIslandVoiceRecoveryDeadlineHandler deadlineHandler)
            {
                // The deadline callback calls the handler directly, outside the lock, with the
                // identity captured when the timer was created. It is due when the 5 s recovery
                // window measured from the absolute start ends.
                _recoveryVerificationTimer = _timeProvider.CreateTimer(
                    _ => deadlineHandler.OnRecoveryDeadline(registration.Identity),
                    null,
                    GetAbsoluteAutoHideRemainingLocked(VoiceRecoveryDuration),
                    Timeout.InfiniteTimeSpan);
            }
            if (duration == Timeout.InfiniteTimeSpan)
            {
                return;
            }

            // Example: a reminder scheduled again 12 s into its window gets 18 s, and one
            // rescheduled after 31 s gets zero and is consumed below.
            duration = GetAbsoluteAutoHideRemainingLocked(duration);
            if (duration <= TimeSpan.Zero)
            {
                ClearCurrentLocked(consume: true, invalidateRegistration: true);
                return;
            }
        }
        else
        {
            // Non-absolute policies drop any stored absolute start.
            _absoluteAutoHideStartedTimestamp = null;
        }

        if (duration == Timeout.InfiniteTimeSpan)
        {
            return;
        }

        // The timer generation lets a callback that fires after cancellation or rescheduling see a
        // mismatch and do nothing.
        long timerGeneration = ++_nextAutoHideTimerGeneration;
        var state = new TimerState(this, presentationGeneration, timerGeneration);
        // A one-shot timer, since the period is infinite; its callback only holds the state record
        // and takes the lock itself.
        _autoHideTimer = _timeProvider.CreateTimer(
            static state =>
            {
                var timerState = (TimerState)state!;
                timerState.Owner.OnAutoHide(timerState.PresentationGeneration, timerState.TimerGeneration);
            },
            state,
            duration,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Remaining time of the absolute window, floored at zero. With a start 12 s ago and a 5 s
    /// duration, it returns zero.
    /// </summary>
    private TimeSpan GetAbsoluteAutoHideRemainingLocked(TimeSpan? duration = null)
    {
        if (_absoluteAutoHideStartedTimestamp is not { } started)
        {
            // With no start recorded the full reminder duration is returned.
            return ShortcutReminderDuration;
        }

        TimeSpan elapsed = _timeProvider.GetElapsedTime(started, _timeProvider.GetTimestamp());
        TimeSpan remaining = (duration ?? ShortcutReminderDuration) - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Auto-hide callback. It acts only when its timer generation is still the latest and the same
    /// presentation is visible; a timer that was rescheduled, cancelled or overtaken by a new scene
    /// does nothing.
    /// </summary>
    private void OnAutoHide(long presentationGeneration, long timerGeneration)
    {
        lock (_sync)
        {
            if (_disposed || timerGeneration != _nextAutoHideTimerGeneration ||
                !_currentScene.IsVisible || _currentRequest is null ||
                presentationGeneration != _currentScene.PresentationGeneration)
            {
                return;
            }

            bool absoluteAutoHide = _currentRequest.AutoHidePolicy is IslandAutoHidePolicy.ShortcutReminderAbsolute or
                IslandAutoHidePolicy.VoiceRecovery;
            // Ordinary auto-hide waits while hovered and fires on hover leave; absolute windows
            // hide regardless of hover.
            if (_hovered && !absoluteAutoHide)
            {
                _autoHideDueWhileHovered = true;
                return;
            }

            ClearCurrentLocked(consume: true, invalidateRegistration: true);
        }
    }

    /// <summary>
    /// Replaces any pending leave timer. The new generation makes the older timer's callback a
    /// no-op if it was already queued.
    /// </summary>
    private void ScheduleHoverLeaveLocked(long presentationGeneration)
    {
        _hoverLeaveTimer?.Dispose();
        long timerGeneration = ++_nextHoverTimerGeneration;
        var state = new TimerState(this, presentationGeneration, timerGeneration);
        _hoverLeaveTimer = _timeProvider.CreateTimer(
            static state =>
            {
                var timerState = (TimerState)state!;
                timerState.Owner.OnHoverLeave(timerState.PresentationGeneration, timerState.TimerGeneration);
            },
            state,
            HoverLeaveDelay,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Collapses a compact scene once the pointer has been away for the full delay. If an ordinary
    /// auto-hide came due meanwhile, it clears the panel instead.
    /// </summary>
    private void OnHoverLeave(long presentationGeneration, long timerGeneration)
    {
        lock (_sync)
        {
            if (_disposed || timerGeneration != _nextHoverTimerGeneration || !_currentScene.IsVisible ||
                _currentRequest is null || presentationGeneration != _currentScene.PresentationGeneration)
            {
                return;
            }

            _hovered = false;
            _hoverLeaveTimer?.Dispose();
            _hoverLeaveTimer = null;
            if (_autoHideDueWhileHovered)
            {
                ClearCurrentLocked(consume: true, invalidateRegistration: true);
                return;
            }

            _currentScene = BuildVisibleSceneLocked(_currentRequest, _currentScene.PresentationGeneration);
            PublishCurrentLocked();
        }
    }

    /// <summary>
    /// Resets the auto-hide and hover timers and the due-while-hovered flag. When asked to preserve
    /// the absolute window, it keeps the start timestamp and the recovery deadline timer running so
    /// the window is not extended.
    /// </summary>
    private void CancelTimersLocked(bool preserveAbsoluteAutoHide = false)
    {
        // Bumping both generations voids callbacks already queued from timers being disposed.
        _nextAutoHideTimerGeneration++;
        _nextHoverTimerGeneration++;
        _autoHideTimer?.Dispose();
        _autoHideTimer = null;
        _hoverLeaveTimer?.Dispose();
        _hoverLeaveTimer = null;
        _autoHideDueWhileHovered = false;
        if (!preserveAbsoluteAutoHide)
        {
            _recoveryVerificationTimer?.Dispose();
            _recoveryVerificationTimer = null;
            _absoluteAutoHideStartedTimestamp = null;
        }
    }

    /// <summary>
    /// Per-owner ordering record; Submit, ClearCurrentLocked and FinalizeDeliveryLocked replace it
    /// rather than mutate it.
    /// </summary>
    private sealed record OwnerWatermark(
        IslandPresentationIdentity Identity,
        long Revision,
        bool Consumed,
        bool DeliveryFinalized);

    /// <summary>
    /// One owner's handler registration. Generation ties it to a single lease, and Lifetime is
    /// cancelled when the registration ends.
    /// </summary>
    private sealed record ActionRegistration(
        IslandPresentationIdentity Identity,
        long Generation,
        IIslandActionHandler Handler,
        CancellationTokenSource Lifetime);

    /// <summary>
    /// State passed to the auto-hide and hover timers, so their callbacks can check for staleness
    /// against the current counters.
    /// </summary>
    private sealed record TimerState(
        IslandPresentationCoordinator Owner,
        long PresentationGeneration,
        long TimerGeneration);

    /// <summary>
    /// State passed to the account lifetime callback, used to ignore cancellations from a replaced
    /// context.
    /// </summary>
    private sealed record AccountLifetimeCallback(
        IslandPresentationCoordinator Owner,
        long ContextGeneration,
        AuthenticationAccountBinding AccountBinding);
}
