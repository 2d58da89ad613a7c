using System.Threading.Channels;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Runtime records of the coordinator: the speculative candidate, the queued restart and the inputs of a
/// formal attempt.
/// </summary>
public sealed partial class VoiceAttemptCoordinator
{
    private static readonly TimeSpan FirstCanonicalPcmAnchor = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FirstCanonicalPcmWatchdog = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan VoiceLevelPublicationInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Room kept in the sender queue for replaying the audio tail after the completion boundary.
    /// </summary>
    private const int VoiceCompletionReplayJournalMaximumBytes = VoiceAttemptOptions.ProtocolAudioFrameBytes;

    /// <summary>
    /// The language preference and the readiness lease default to null, so an attempt can start
    /// without either.
    /// </summary>
    private sealed record AttemptRuntimeInput(
        CancellationToken RuntimePolicyLifetimeCancellation,
        TimeSpan CloseAckTimeout,
        TimeSpan CleanupTimeout,
        long ConnectionGeneration,
        long StartedTimestamp,
        DateTimeOffset StartedAtUtc,
        VoiceLanguagePreferenceSnapshot? LanguagePreference = null,
        VoiceReadinessLease? ReadinessLease = null);

    /// <summary>
    /// A keyboard candidate that opens capture before its gesture is confirmed.
    /// </summary>
    private sealed partial class SpeculativeCaptureRuntime(
        RuntimeKeyboardCandidateEnvelope candidate,
        VoiceOperationIdentity operation,
        CancellationToken generationLifetime,
        CancellationToken runtimePolicyLifetime,
        CancellationToken accountLifetime,
        TimeSpan captureStopTimeout,
        long gestureStartedTimestamp)
    {
        internal RuntimeKeyboardCandidateEnvelope Candidate { get; } = candidate;
        internal VoiceOperationIdentity Operation { get; } = operation;
        internal CancellationToken GenerationLifetime { get; } = generationLifetime;
        internal TimeSpan CaptureStopTimeout { get; } = captureStopTimeout;
        internal long GestureStartedTimestamp { get; } = gestureStartedTimestamp;
        internal VoiceAttemptStartSource StartSource { get; set; }
        internal bool PromotionHoldLeaseActive { get; set; }
        internal CancellationTokenSource WorkCancellation { get; } = new();
        internal CancellationTokenRegistration GenerationInvalidation { get; set; }
        internal CancellationTokenRegistration RuntimePolicyInvalidation { get; set; }
        internal CancellationTokenRegistration ReadinessInvalidation { get; set; }
        internal VoiceReadinessLease? ReadinessLease { get; set; }
        internal DiagnosticNotes Diagnostics { get; } = new();
        internal Queue<byte[]> Pcm { get; } = new();
        /// <summary>
        /// These sources run their continuations asynchronously. Completing one, even inside a
        /// cancellation callback or a lock, never runs an awaiting continuation inline.
        /// </summary>
        internal TaskCompletionSource GestureSettled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource CaptureOpened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource FirstCanonicalPcm { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource ReadinessResolved { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource CleanupCompletion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// A start gesture accepted while an attempt is still ending; it becomes a speculative
    /// candidate once that attempt is cleaned up.
    /// </summary>
    private sealed class PendingStart(
        RuntimeKeyboardCandidateEnvelope candidate,
        VoiceOperationIdentity operation,
        CancellationToken generationLifetime,
        AuthenticationAccountBinding accountBinding,
        long gestureStartedTimestamp) : IDisposable
    {
        private CancellationTokenRegistration _generation;
        private CancellationTokenRegistration _runtimePolicy;
        private CancellationTokenRegistration _account;

        internal RuntimeKeyboardCandidateEnvelope Candidate { get; } = candidate;
        internal VoiceOperationIdentity Operation { get; } = operation;
        internal CancellationToken GenerationLifetime { get; } = generationLifetime;
        internal CancellationToken RuntimePolicyLifetimeCancellation => Candidate.RuntimePolicyLifetimeCancellation;
        internal AuthenticationAccountBinding AccountBinding { get; } = accountBinding;
        internal long GestureStartedTimestamp { get; } = gestureStartedTimestamp;
        internal bool GestureConfirmed { get; set; }
        internal Guid? HoldGestureId { get; set; }
        internal Guid? ActiveHoldGestureId { get; set; }
        internal bool FinishRequested { get; set; }
        internal bool FeedbackAuthorized { get; set; }
        internal SpeculativeCaptureRuntime? TransferredCandidate { get; set; }
        internal Task? GestureWatchdogTask { get; set; }
        internal CancellationTokenSource WatchdogCancellation { get; } = new();

        internal void Arm(Action<DiagnosticCode> invalidate)
        {
            // Each lifetime reports its own code, so invalidate can run up to three times and must
            // tolerate repeats. A token that is already cancelled runs its callback synchronously
            // inside Register, before Arm returns.
            _generation = GenerationLifetime.Register(() => invalidate(DiagnosticCode.CandidateLifetimeExpired));
            _runtimePolicy = RuntimePolicyLifetimeCancellation.Register(() => invalidate(DiagnosticCode.CandidatePolicyInvalidated));
            _account = AccountBinding.LifetimeCancellation.Register(() => invalidate(DiagnosticCode.CandidateAuthenticationInvalidated));
        }

        public void Dispose()
        {
            // Disposing a registration waits for its callback if that callback is already running,
            // so invalidate does not run once these three calls return.
            _generation.Dispose();
            _runtimePolicy.Dispose();
            _account.Dispose();
            // The watchdog is cancelled before its source is disposed.
            WatchdogCancellation.Cancel();
            WatchdogCancellation.Dispose();
        }
    }

    private sealed partial class MissingVoiceCaptureFactory
    {
        internal static MissingVoiceCaptureFactory Instance { get; } = new();
    }

    /// <summary>
    /// A full channel drops the oldest snapshot instead of blocking, so writers never wait on a
    /// slow subscriber. Several writers may publish and one reader consumes. No reader continuation
    /// runs on a writer's thread.
    /// </summary>
    private static Channel<VoiceAttemptSnapshot> CreateWatchChannel() =>
        Channel.CreateBounded<VoiceAttemptSnapshot>(new BoundedChannelOptions(SnapshotSubscriberCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
}
