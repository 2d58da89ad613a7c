/*
 * Drives the recovery prompt shown after a voice attempt. The constructors map an attempt or
 * delivery outcome to an initial title; a null mapping leaves the presenter inactive, with its
 * lifetime token already cancelled. History snapshots and retry and copy results change state
 * under _sync, and each change recomputes the title and action list through ProjectLocked. A
 * failed history lookup arms a one-shot timer that raises HistoryReadRequested, and the host
 * answers by passing a new snapshot to ApplyHistorySnapshot. Invalidate or Dispose stops pending
 * rereads and cancels LifetimeCancellation.
 */
using System.Linq;

namespace Mivatro.Application;

public sealed class VoiceRecoveryPresenter : IDisposable
{
    /// <summary>
    /// Caps rereads over the presenter's whole life, because the counter is never reset, not even
    /// after a successful read.
    /// </summary>
    public const int MaximumHistoryRereads = 3;
    public static readonly TimeSpan HistoryRereadDelay = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _timeProvider;
    private readonly bool _enableRecordAgain;
    private readonly bool _hasLocalText;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _lifetimeCancellation;
    /// <summary>
    /// _sync guards all presentation state. _lifetimeSync separately guards cancelling and
    /// disposing _lifetime, so Invalidate can cancel it after releasing _sync.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _lifetimeSync = new();
    private VoiceRecoveryHistorySnapshot? _history;
    private VoiceRecoveryPresentation _presentation = VoiceRecoveryNotPresented.Instance;
    private VoiceRecoveryTitle _title;
    private string? _text;
    private int? _firstRetryCount;
    private ITimer? _rereadTimer;
    /// <summary>
    /// Bumped whenever a timer is armed or cancelled, so a callback carrying an older value, even
    /// one already running when its timer was disposed, is ignored.
    /// </summary>
    private long _rereadTimerGeneration;
    private int _historyRereads;
    private int _disposed;
    private bool _active;
    private bool _historySettled;
    private bool _historyReadCompleted;
    private bool _lookupFailed;
    private bool _useHistoryText;
    private bool _localRetryInProgress;
    private bool _historyRetryIsLocal;
    private bool _lastRecordWasRetrying;
    private bool _lifetimeDisposed;

    public VoiceRecoveryPresenter(
        VoiceAttemptOutcome outcome,
        string? finalText = null,
        TimeProvider? timeProvider = null,
        bool enableRecordAgain = false)
        : this(MapOutcome(outcome), finalText, timeProvider, enableRecordAgain)
    {
    }

    public VoiceRecoveryPresenter(
        VoiceDeliveryPresentationOutcome outcome,
        string? finalText = null,
        TimeProvider? timeProvider = null,
        bool enableRecordAgain = false)
        : this(MapDelivery(outcome), finalText, timeProvider, enableRecordAgain)
    {
    }

    private VoiceRecoveryPresenter(
        VoiceRecoveryTitle? title,
        string? finalText,
        TimeProvider? timeProvider,
        bool enableRecordAgain)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _enableRecordAgain = enableRecordAgain;
        _lifetimeCancellation = _lifetime.Token;
        _text = NonBlank(finalText);
        _hasLocalText = _text is not null;
        // A null title means the outcome needs no prompt: the presenter stays NotPresented and
        // inactive, and its lifetime is cancelled at once.
        _active = title.HasValue;
        if(title is { } value)
        {
            _title = value;
            _presentation = ProjectLocked();
        }
        else
        {
            _text = null;
            _lifetime.Cancel();
        }
    }

    public event Action<VoiceRecoveryHistoryReadRequest>? HistoryReadRequested;

    public CancellationToken LifetimeCancellation => _lifetimeCancellation;

    public VoiceRecoveryPresentation CurrentPresentation
    {
        get
        {
            lock(_sync)
                return _presentation;
        }
    }

    public string? CurrentText
    {
        get
        {
            lock(_sync)
                return _text;
        }
    }

    public VoiceRecoveryPresentation ApplyHistorySnapshot(
        VoiceRecoveryHistorySnapshot snapshot,
        bool historySettled = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock(_sync)
        {
            if(!_active)
                return _presentation;
            // A failed lookup keeps the previous snapshot in _history but makes any shown text
            // count as uncopyable. A successful read stops pending rereads.
            _lookupFailed = snapshot.LookupFailed;
            if(snapshot.LookupFailed)
            {
                ScheduleHistoryRereadLocked();
            }
            else
            {
                _historyReadCompleted = true;
                CancelHistoryRereadLocked();
                _historySettled |= historySettled;
                // The record's retry stays attributed to this presenter only while the record
                // still reports it running and it was already local or a local retry is underway.
                // Such a retry is not shown as one running elsewhere.
                _historyRetryIsLocal = snapshot.RetryInProgress &&
                                      (_historyRetryIsLocal || _localRetryInProgress);
                if(snapshot.HasRecord)
                    ApplyRecordTextLocked(snapshot);
                _history = snapshot;
            }
            return _presentation = ProjectLocked();
        }
    }

    private void ApplyRecordTextLocked(VoiceRecoveryHistorySnapshot record)
    {
        // The first record's retry count is the baseline. History text takes over for good once a
        // later count exceeds it, for example baseline 0 and then a read with count 1, or once a
        // retry the record reported as running stops.
        _firstRetryCount ??= record.RetryCount;
        _useHistoryText |= record.RetryCount > _firstRetryCount.Value ||
                           (_lastRecordWasRetrying && !record.RetryInProgress);
        _lastRecordWasRetrying = record.RetryInProgress;
        // Until then, locally delivered text wins over history text.
        if(_hasLocalText && !_useHistoryText)
            return;
        // Local fallback text is eligible until a retry result is confirmed. A single
        // stale read may therefore update text without transitioning back to Saved.
        string? historyText = NonBlank(record.Text);
        // Only a change of text changes the title: blank history text gives Empty, anything else
        // gives Retried.
        if(_useHistoryText && !string.Equals(_text, historyText, StringComparison.Ordinal))
            _title = historyText is null ? VoiceRecoveryTitle.Empty : VoiceRecoveryTitle.Retried;
        _text = historyText;
    }

    public VoiceRecoveryPresentation MarkHistorySettled()
    {
        lock(_sync)
        {
            if(_active)
            {
                _historySettled = true;
                _presentation = ProjectLocked();
            }
            return _presentation;
        }
    }

    public VoiceRecoveryPresentation BeginRetry()
    {
        lock(_sync)
        {
            // Retry starts only while the current projection offers it. A call made after Retry
            // left the action list changes nothing.
            if(_active &&
               _presentation is VoiceRecoveryDesiredPresentation { Actions: var actions } &&
               actions.Contains(IslandActionKind.Retry))
            {
                _localRetryInProgress = true;
                _presentation = ProjectLocked();
            }
            return _presentation;
        }
    }

    public VoiceRecoveryPresentation ApplyRetryResult(bool succeeded)
    {
        lock(_sync)
        {
            if(_active && _localRetryInProgress)
            {
                _localRetryInProgress = false;
                // On success the title is kept; the retried text comes later through a snapshot
                // whose higher retry count switches to history text.
                if(!succeeded)
                    _title = VoiceRecoveryTitle.Failed;
                _presentation = ProjectLocked();
            }
            return _presentation;
        }
    }

    public VoiceRecoveryPresentation ApplyCopyResult(bool succeeded)
    {
        lock(_sync)
        {
            if(_active)
            {
                _title = succeeded ? VoiceRecoveryTitle.Copied : VoiceRecoveryTitle.CopyFailed;
                _presentation = ProjectLocked();
            }
            return _presentation;
        }
    }

    public VoiceRecoveryPresentation Invalidate(VoiceRecoveryInvalidationReason reason)
    {
        // Checked before locking, so an undefined reason throws without changing any state.
        if(!Enum.IsDefined(reason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        bool wasActive;
        lock(_sync)
        {
            wasActive = _active;
            _active = false;
            CancelHistoryRereadLocked();
            _text = null;
            _history = null;
            _presentation = VoiceRecoveryNotPresented.Instance;
        }
        // The lifetime is cancelled outside _sync and only by the call that deactivates the
        // presenter. The disposed flag stops a later call from touching a disposed source.
        if(wasActive)
        {
            lock(_lifetimeSync)
            {
                if(!_lifetimeDisposed)
                    _lifetime.Cancel();
            }
        }
        return VoiceRecoveryNotPresented.Instance;
    }

    public void Dispose()
    {
        // The exchange lets Dispose run its body only once, even when called concurrently.
        if(Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Invalidate(VoiceRecoveryInvalidationReason.IslandClosed);
        lock(_lifetimeSync)
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
            _lifetimeDisposed = true;
        }
    }

    private VoiceRecoveryDesiredPresentation ProjectLocked()
    {
        bool recordRetrying = _history?.RetryInProgress == true && !_historyRetryIsLocal;
        bool retryInProgress = _localRetryInProgress || recordRetrying;
        VoiceRecoveryTitle title = retryInProgress ? VoiceRecoveryTitle.Retrying : _title;
        // Shown text counts as uncopyable unless the last read succeeded and found a record that
        // is not retrying and whose CopyableText equals the text ordinally.
        bool invalidCopyableText = _text is not null &&
                                   (_lookupFailed ||
                                    _history?.HasRecord != true ||
                                    _history.RetryInProgress ||
                                    !string.Equals(_text, _history.CopyableText, StringComparison.Ordinal));
        // When Record Again is disabled, no retry is running, the title is not Microphone and the
        // text is confirmed, only Close is offered. The fifth argument uses the same
        // completed-read test as suppress below.
        if(!_enableRecordAgain &&
           !retryInProgress &&
           title != VoiceRecoveryTitle.Microphone &&
           !invalidCopyableText)
            return new(new(title, null, false, null, _historyReadCompleted && !_lookupFailed, true), [IslandActionKind.Close]);
        // Retry from history, and the saved-recording detail, need settled history, a record that
        // allows them and a title other than Interrupted.
        bool terminalHistoryRetry = _historySettled &&
            _history?.CanRetry == true &&
            title != VoiceRecoveryTitle.Interrupted;
        bool recordingSaved = _historySettled &&
            _history?.RecordingSaved == true &&
            title != VoiceRecoveryTitle.Interrupted;
        List<IslandActionKind> actions = [];
        if(_localRetryInProgress)
        {
            actions.Add(IslandActionKind.Cancel);
        }
        else if(recordRetrying)
        {
            actions.AddRange([
                IslandActionKind.History,
                IslandActionKind.Close]);
        }
        else
        {
            bool hasText = _text is not null;
            // Copied and Unverified put ViewText first; CopyFailed and Retried put Copy first.
            if(hasText &&
               title is VoiceRecoveryTitle.Copied or VoiceRecoveryTitle.Unverified or
               VoiceRecoveryTitle.CopyFailed or VoiceRecoveryTitle.Retried)
            {
                actions.AddRange(
                    title is VoiceRecoveryTitle.Copied or VoiceRecoveryTitle.Unverified ?
                        [IslandActionKind.ViewText, IslandActionKind.Copy] :
                        [IslandActionKind.Copy, IslandActionKind.ViewText]);
            }
            else if(terminalHistoryRetry &&
                    title is VoiceRecoveryTitle.Empty or VoiceRecoveryTitle.Failed or
                    VoiceRecoveryTitle.Interrupted or VoiceRecoveryTitle.Microphone)
            {
                actions.Add(IslandActionKind.Retry);
                if(hasText)
                    actions.Add(IslandActionKind.ViewText);
            }
            else if(hasText)
            {
                actions.AddRange([
                    IslandActionKind.ViewText,
                    IslandActionKind.Copy]);
            }
            else if(terminalHistoryRetry)
            {
                actions.Add(IslandActionKind.Retry);
            }
            else if(title == VoiceRecoveryTitle.Microphone)
            {
                actions.Add(IslandActionKind.Microphone);
            }
            else if(_enableRecordAgain &&
                    (_historyReadCompleted ||
                     title is VoiceRecoveryTitle.Failed or VoiceRecoveryTitle.Interrupted))
            {
                actions.Add(IslandActionKind.RecordAgain);
            }
            // History is added only when fewer than two actions were chosen. Retry alone becomes
            // Retry, History, Close, while ViewText and Copy become ViewText, Copy, Close.
            if(_history?.HasRecord == true && actions.Count < 2)
                actions.Add(IslandActionKind.History);
            actions.Add(IslandActionKind.Close);
        }
        // Suppression needs Close to be the only action, plus the same Microphone, copyable-text
        // and completed-read conditions as the early return.
        bool suppress = actions.Count == 1 &&
                        actions[0] == IslandActionKind.Close &&
                        title != VoiceRecoveryTitle.Microphone &&
                        !invalidCopyableText &&
                        _historyReadCompleted &&
                        !_lookupFailed;
        // SavedRetry requires a saved recording and a Retry action in the list.
        VoiceRecoveryDetail? detail = recordingSaved && actions.Contains(IslandActionKind.Retry) ?
            VoiceRecoveryDetail.SavedRetry : null;
        return new(new(title, detail, retryInProgress, null, suppress, false), actions);
    }

    private void ScheduleHistoryRereadLocked()
    {
        // Nothing is armed while a timer is pending or after three rereads. The timer fires once,
        // after HistoryRereadDelay.
        if(_rereadTimer is not null || _historyRereads >= MaximumHistoryRereads)
            return;
        long generation = checked(_rereadTimerGeneration + 1);
        _rereadTimerGeneration = generation;
        // The static callback reaches the presenter only through its state record, which carries
        // the generation current when the timer was armed.
        _rereadTimer = _timeProvider.CreateTimer(static state =>
        {
            RereadTimerState due = (RereadTimerState)state!;
            due.Owner.OnHistoryRereadDue(due.Generation);
        }, new RereadTimerState(this, generation), HistoryRereadDelay, Timeout.InfiniteTimeSpan);
    }

    private void OnHistoryRereadDue(long generation)
    {
        VoiceRecoveryHistoryReadRequest request;
        lock(_sync)
        {
            // Callbacks that arrive after invalidation, or that carry a stale generation, stop
            // here. The reread number starts at 1.
            if(!_active || generation != _rereadTimerGeneration)
                return;
            _rereadTimer?.Dispose();
            _rereadTimer = null;
            int rereadNumber = ++_historyRereads;
            request = new(rereadNumber, _lifetimeCancellation);
        }
        // Raised outside _sync, so handlers run without holding the presenter's lock.
        HistoryReadRequested?.Invoke(request);
    }

    private void CancelHistoryRereadLocked()
    {
        // Advancing the generation voids any callback already queued for the timer being disposed.
        _rereadTimerGeneration = checked(_rereadTimerGeneration + 1);
        _rereadTimer?.Dispose();
        _rereadTimer = null;
    }

    private static string? NonBlank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// NoSpeech, TranscriptionCancelled, denied microphone access and unmatched outcomes show no
    /// prompt. Superseded sessions and changed audio become Interrupted.
    /// </summary>
    private static VoiceRecoveryTitle? MapOutcome(VoiceAttemptOutcome outcome) => outcome switch
    {
        VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.NoSpeech or VoiceAttemptFailureReason.TranscriptionCancelled }
            => null,
        VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.SessionSuperseded or VoiceAttemptFailureReason.AudioChanged }
            => VoiceRecoveryTitle.Interrupted,
        VoiceAttemptFailed _ => VoiceRecoveryTitle.Failed,
        VoiceAttemptMicrophoneUnavailable { Reason: VoiceMicrophoneUnavailableReason.AccessDenied }
            => null,
        VoiceAttemptMicrophoneUnavailable _ => VoiceRecoveryTitle.Microphone,
        _ => null,
    };

    /// <summary>
    /// Confirmed insertion needs no prompt, and any value not listed maps to Failed.
    /// </summary>
    private static VoiceRecoveryTitle? MapDelivery(VoiceDeliveryPresentationOutcome outcome) => outcome switch
    {
        VoiceDeliveryPresentationOutcome.InsertedConfirmed => null,
        VoiceDeliveryPresentationOutcome.EmptyTranscript => VoiceRecoveryTitle.Empty,
        VoiceDeliveryPresentationOutcome.CopiedToClipboard => VoiceRecoveryTitle.Copied,
        VoiceDeliveryPresentationOutcome.DispatchedUnverified => VoiceRecoveryTitle.Unverified,
        VoiceDeliveryPresentationOutcome.CopyFailed => VoiceRecoveryTitle.CopyFailed,
        _ => VoiceRecoveryTitle.Failed,
    };

    private sealed record RereadTimerState(VoiceRecoveryPresenter Owner, long Generation);
}
