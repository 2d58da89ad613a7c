/*
 * Tracks at most one guided voice session at a time and turns the voice workflow's attempt
 * snapshots and delivery results into a simpler tutorial view made of a phase, the text and a
 * failure kind. Activate opens a session in Waiting, TryRegisterOnboardingAttempt binds an attempt
 * to it and moves to Starting, Observe and ObserveDeliveryResult then advance that attempt, and
 * Deactivate clears the session. Every change goes through PublishLocked under one lock, which
 * replaces the current snapshot and writes it to each WatchAsync subscriber's channel. A new
 * subscriber receives the current snapshot first, then each later one in publish order.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Mivatro.Application;

/// <summary>
/// Guided-session presentation adapter beside, not inside, the production
/// voice workflow. It observes only attempts registered to its exact guided
/// session, so ordinary hotkey, bubble, settings, or old-tutorial attempts do
/// not mutate its state. A fresh coordinator starts inactive; its state is
/// deliberately volatile rather than a hidden persistence store.
/// </summary>
public sealed class OnboardingVoiceTutorialCoordinator
    : IOnboardingVoiceTutorialSession, IVoiceAttemptTutorialObserver {
    /// <summary>
    /// Single lock guarding every field below; each public member takes it, so state changes and
    /// channel writes never interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Records the session each attempt was registered under, so attempts from an earlier session
    /// stop matching once a new session ID is activated.
    /// </summary>
    private readonly Dictionary<VoiceAttemptId, Guid> _attemptSessions = new();
    /// <summary>
    /// Registration order, used to evict the oldest entries from the map once the cap is passed.
    /// </summary>
    private readonly Queue<VoiceAttemptId> _retainedOrder = new();
    private readonly Dictionary<long, Channel<OnboardingVoiceTutorialSnapshot>> _subscribers = new();
    private OnboardingVoiceTutorialSnapshot _current = OnboardingVoiceTutorialSnapshot.Inactive;
    private Guid? _activeSessionId;
    private long _nextSubscriberId;
    /// <summary>
    /// With 64 entries retained, registering a 65th dequeues and forgets the oldest one.
    /// </summary>
    private const int MaximumRetainedAttempts = 64;

    public bool IsOnboardingActive {
        get {
            lock (_sync) {
                return _activeSessionId is not null;
            }
        }
    }

    public OnboardingVoiceTutorialSnapshot Current {
        get {
            lock (_sync) {
                return _current;
            }
        }
    }

    /// <summary>
    /// Replaces any session that is already active without checking it, and resets the view to
    /// Waiting with no attempt and empty text.
    /// </summary>
    public void Activate(Guid sessionId) {
        if (sessionId == Guid.Empty) {
            throw new ArgumentException("The tutorial session ID must not be empty.", nameof(sessionId));
        }

        lock (_sync) {
            _activeSessionId = sessionId;
            PublishLocked(new OnboardingVoiceTutorialSnapshot(
                sessionId,
                AttemptId: null,
                OnboardingVoiceTutorialPhase.Waiting,
                Text: "",
                Failure: null));
        }
    }

    /// <summary>
    /// A session ID that is not the active one changes nothing and returns null. Otherwise the
    /// attempt shown at that moment is returned, which is null if none was registered yet.
    /// </summary>
    public VoiceAttemptId? Deactivate(Guid sessionId) {
        lock (_sync) {
            if (_activeSessionId != sessionId) {
                return null;
            }

            var interruptedAttempt = _current.AttemptId;
            _activeSessionId = null;
            PublishLocked(OnboardingVoiceTutorialSnapshot.Inactive);
            return interruptedAttempt;
        }
    }

    /// <summary>
    /// Returns false and tracks nothing when no session is active. A successful registration
    /// becomes the current attempt, so later snapshots for any earlier attempt are ignored by
    /// Observe.
    /// </summary>
    public bool TryRegisterOnboardingAttempt(VoiceOperationIdentity operation) {
        ArgumentNullException.ThrowIfNull(operation);

        lock (_sync) {
            if (_activeSessionId is not { } sessionId) {
                return false;
            }

            _attemptSessions[operation.AttemptId] = sessionId;
            _retainedOrder.Enqueue(operation.AttemptId);
            // Keeps the map bounded by evicting in registration order.
            while (_retainedOrder.Count > MaximumRetainedAttempts) {
                _attemptSessions.Remove(_retainedOrder.Dequeue());
            }

            PublishLocked(new OnboardingVoiceTutorialSnapshot(
                sessionId,
                operation.AttemptId,
                OnboardingVoiceTutorialPhase.Starting,
                Text: "",
                Failure: null));
            return true;
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last guard drops a Completed snapshot only
    /// when Success or RetryableFailure is already shown. This keeps a late completion from turning
    /// a delivery verdict back into Processing. Every other guard requires an active session, a
    /// registration to that exact session, and a match with the current attempt.
    /// </summary>
    public void Observe(VoiceAttemptSnapshot snapshot) {
        ArgumentNullException.ThrowIfNull(snapshot);

        lock (_sync) {
            if (_activeSessionId is not { } sessionId ||
                !_attemptSessions.TryGetValue(snapshot.AttemptId, out var registeredSession) ||
                registeredSession != sessionId ||
                _current.AttemptId != snapshot.AttemptId ||
                snapshot.Outcome is VoiceAttemptCompleted &&
                    _current.Phase is OnboardingVoiceTutorialPhase.Success or OnboardingVoiceTutorialPhase.RetryableFailure) {
                return;
            }

            // Maps workflow phases onto the fewer tutorial phases; an unlisted phase maps to null
            // and publishes nothing.
            var mapped = snapshot.Phase switch {
                VoiceAttemptPhase.AcquiringReadiness or VoiceAttemptPhase.Starting =>
                    new TutorialPresentation(OnboardingVoiceTutorialPhase.Starting, null),
                VoiceAttemptPhase.Listening => new TutorialPresentation(OnboardingVoiceTutorialPhase.Listening, null),
                VoiceAttemptPhase.Processing or VoiceAttemptPhase.CancellationRecovery =>
                    new TutorialPresentation(OnboardingVoiceTutorialPhase.Processing, null),
                VoiceAttemptPhase.Terminal => MapTerminalPresentation(snapshot),
                _ => null
            };
            // Text is only replaced by a completed attempt's final text when the view maps to
            // Processing. For example, a Terminal completion with "hello" gives Processing with
            // "hello", while an empty transcript gives RetryableFailure with NoSpeech and keeps
            // the previous text.
            var text = mapped is { Phase: OnboardingVoiceTutorialPhase.Processing } &&
                       snapshot.Outcome is VoiceAttemptCompleted completed
                ? completed.FinalText
                : _current.Text;
            // Publishes only when phase, failure or text actually differ, so subscribers do not
            // receive repeated identical snapshots.
            if (mapped is { } presentation &&
                (_current.Phase != presentation.Phase || _current.Failure != presentation.Failure ||
                 _current.Text != text)) {
                PublishLocked(_current with {
                    Phase = presentation.Phase,
                    Failure = presentation.Failure,
                    Text = text
                });
            }
        }
    }

    /// <summary>
    /// Applies the same session and current-attempt checks as Observe. Unlike Observe, it publishes
    /// even when the resulting snapshot equals the current one.
    /// </summary>
    public void ObserveDeliveryResult(VoiceDeliveryResult result) {
        lock (_sync) {
            if (_activeSessionId is not { } sessionId ||
                !_attemptSessions.TryGetValue(result.AttemptId, out var registeredSession) ||
                registeredSession != sessionId ||
                _current.AttemptId != result.AttemptId) {
                return;
            }

            // Only Inserted counts as success. Copied and unverified dispatch keep the recognised
            // text, while Empty and any other outcome clear it.
            switch (result.Outcome) {
                case VoiceDeliveryOutcomeKind.Inserted:
                    PublishLocked(new OnboardingVoiceTutorialSnapshot(
                        sessionId,
                        result.AttemptId,
                        OnboardingVoiceTutorialPhase.Success,
                        _current.Text,
                        Failure: null));
                    break;
                case VoiceDeliveryOutcomeKind.Copied:
                    PublishLocked(new OnboardingVoiceTutorialSnapshot(
                        sessionId,
                        result.AttemptId,
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        _current.Text,
                        OnboardingVoiceTutorialFailureKind.CopiedToClipboard));
                    break;
                case VoiceDeliveryOutcomeKind.DispatchedUnverified:
                    PublishLocked(new OnboardingVoiceTutorialSnapshot(
                        sessionId,
                        result.AttemptId,
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        _current.Text,
                        OnboardingVoiceTutorialFailureKind.InsertionUnverified));
                    break;
                case VoiceDeliveryOutcomeKind.Empty:
                    PublishLocked(new OnboardingVoiceTutorialSnapshot(
                        sessionId,
                        result.AttemptId,
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        Text: "",
                        OnboardingVoiceTutorialFailureKind.NoSpeech));
                    break;
                default:
                    PublishLocked(new OnboardingVoiceTutorialSnapshot(
                        sessionId,
                        result.AttemptId,
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        Text: "",
                        OnboardingVoiceTutorialFailureKind.Generic));
                    break;
            }
        }
    }

    /// <summary>
    /// Yields snapshots until the token is cancelled or the consumer stops enumerating.
    /// </summary>
    public async IAsyncEnumerable<OnboardingVoiceTutorialSnapshot> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken) {
        Channel<OnboardingVoiceTutorialSnapshot> channel;
        long subscriberId;
        // Creating, registering and seeding the channel under the lock means no publish can fall
        // between the seed and the registration, so none is missed or delivered out of order.
        lock (_sync) {
            // Only this enumerator reads, but PublishLocked may write from any calling thread.
            // Disabling synchronous continuations stops a write made under the lock from running
            // the reader's continuation inline while the lock is held.
            channel = Channel.CreateUnbounded<OnboardingVoiceTutorialSnapshot>(
                new UnboundedChannelOptions {
                    SingleReader = true,
                    SingleWriter = false,
                    AllowSynchronousContinuations = false
                });
            subscriberId = ++_nextSubscriberId;
            _subscribers.Add(subscriberId, channel);
            channel.Writer.TryWrite(_current);
        }

        try {
            await foreach (var snapshot in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false)) {
                yield return snapshot;
            }
        }
        finally {
            lock (_sync) {
                _subscribers.Remove(subscriberId);
                channel.Writer.TryComplete();
            }
        }
    }

    /// <summary>
    /// Completed with a real transcript stays Processing while the delivery result is awaited, and
    /// an empty transcript becomes NoSpeech. Quota errors get their own phase, and two startup or
    /// finish failures count as NoSpeech. Cancellation returns to Waiting but keeps the attempt ID,
    /// and an unknown outcome yields null.
    /// </summary>
    private TutorialPresentation? MapTerminalPresentation(VoiceAttemptSnapshot snapshot) {
        switch (snapshot.Outcome) {
            case VoiceAttemptCompleted completed:
                return completed.Source == VoiceFinalTextSource.EmptyTranscript ||
                       string.IsNullOrWhiteSpace(completed.FinalText)
                    ? new TutorialPresentation(
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        OnboardingVoiceTutorialFailureKind.NoSpeech)
                    : new TutorialPresentation(OnboardingVoiceTutorialPhase.Processing, null);
            case VoiceAttemptFailed failed:
                return failed.Reason switch {
                    VoiceAttemptFailureReason.MembershipQuotaExceeded => new TutorialPresentation(
                        OnboardingVoiceTutorialPhase.QuotaExceeded,
                        null),
                    VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup or
                        VoiceAttemptFailureReason.TranscriptionFinishTimeout => new TutorialPresentation(
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        OnboardingVoiceTutorialFailureKind.NoSpeech),
                    _ => new TutorialPresentation(
                        OnboardingVoiceTutorialPhase.RetryableFailure,
                        OnboardingVoiceTutorialFailureKind.Generic)
                };
            case VoiceAttemptMicrophoneUnavailable:
                return new TutorialPresentation(OnboardingVoiceTutorialPhase.RetryableFailure, OnboardingVoiceTutorialFailureKind.Generic);
            case VoiceAttemptCancelled:
                return new TutorialPresentation(OnboardingVoiceTutorialPhase.Waiting, null);
            default:
                return null;
        }
    }

    /// <summary>
    /// Callers must already hold _sync. Writes to unbounded channels do not block, and a write to a
    /// completed channel returns false without throwing.
    /// </summary>
    private void PublishLocked(OnboardingVoiceTutorialSnapshot snapshot) {
        _current = snapshot;
        foreach (var subscriber in _subscribers.Values) {
            subscriber.Writer.TryWrite(snapshot);
        }
    }

    /// <summary>
    /// The phase and failure chosen by the mappings; text is decided separately by the caller.
    /// </summary>
    private readonly record struct TutorialPresentation(
        OnboardingVoiceTutorialPhase Phase,
        OnboardingVoiceTutorialFailureKind? Failure);
}
