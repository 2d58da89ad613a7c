using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Application;

namespace Mivatro.Tests.Application.Voice;

public sealed class VoiceAttemptCoordinatorTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ManualAttemptDeliversRewrittenTextAndRecordsHistory()
    {
        await using var rig = await Rig.StartAsync(new FakeConnectionFactory(opens: true));
        var attempt = await rig.StartListeningAsync();

        Assert.True(await rig.Coordinator.RequestFinishAsync(attempt.AttemptId));
        // Bounded by Wait, so an attempt that never delivers fails the test instead of hanging it.
        var commit = await rig.FinalText.Commits.Reader.ReadAsync().AsTask().WaitAsync(Wait);

        // The transcript "hello world" arrives rewritten as "Hello world.", and the rewrite is
        // what gets delivered.
        Assert.Equal("Hello world.", commit.Envelope.FinalText);
        Assert.Equal(VoiceFinalTextSource.Rewrite, commit.Envelope.Source);
        // The report must echo the attempt id, owner generation and delivery generation from the
        // commit; an insert lets the attempt complete and its history close.
        Assert.True(rig.Coordinator.TryReportDeliveryResult(new VoiceDeliveryResult(
            commit.Envelope.AttemptId,
            commit.Envelope.OwnerGeneration,
            commit.DeliveryBarrier.DeliveryGeneration,
            VoiceDeliveryOutcomeKind.Inserted)));
        // History closes only after the terminal record, so the records below are complete.
        await rig.History.Closed.Task.WaitAsync(Wait);
        Assert.Contains(rig.History.Records, record => record is VoiceAttemptHistoryAdmission);
        Assert.Contains(rig.History.Records, record =>
            record is VoiceAttemptHistoryTerminal { Outcome: VoiceAttemptCompleted { FinalText: "Hello world." } });
        Assert.IsType<VoiceAttemptCompleted>(rig.Coordinator.LastAttempt?.Outcome);
    }

    [Fact]
    public async Task AttemptFailsWhenTranscriptionConnectionCannotOpen()
    {
        await using var rig = await Rig.StartAsync(new FakeConnectionFactory(opens: false));
        Assert.Equal(VoiceManualStartResult.Started,
            await rig.Coordinator.RequestManualStartAsync(new VoiceManualStartRequest(default)));
        await rig.Capture.Opened.Task.WaitAsync(Wait);
        // Speech is pushed as in a normal attempt; the connection failure then ends it as
        // StreamFailed.
        await rig.Capture.Session!.PushSpeechAsync();

        await rig.History.Closed.Task.WaitAsync(Wait);
        Assert.Contains(rig.History.Records, record =>
            record is VoiceAttemptHistoryTerminal { Outcome: VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.StreamFailed } });
        // A failed attempt delivers no text.
        Assert.False(rig.FinalText.Commits.Reader.TryRead(out _));
    }

    [Fact]
    public async Task CancelledAttemptWithoutTranscriptEndsCancelledAndDeliversNothing()
    {
        // Without answers, the finish gets no transcript, so cancelling leaves nothing to deliver.
        await using var rig = await Rig.StartAsync(new FakeConnectionFactory(opens: true, answers: false));
        var attempt = await rig.StartListeningAsync();

        Assert.True(await rig.Coordinator.RequestCancelAsync(attempt.AttemptId));

        await rig.History.Closed.Task.WaitAsync(Wait);
        Assert.Contains(rig.History.Records, record =>
            record is VoiceAttemptHistoryTerminal { Outcome: VoiceAttemptCancelled });
        Assert.False(rig.FinalText.Commits.Reader.TryRead(out _));
        // Cancelling stops the microphone capture.
        Assert.True(rig.Capture.Session!.Stopped);
    }

    private sealed class Rig : IAsyncDisposable
    {
        private readonly RuntimeKeyboardDeliveryCoordinator _runtime;

        private Rig(FakeConnectionFactory connections)
        {
            _runtime = new RuntimeKeyboardDeliveryCoordinator(new KeyboardCapabilityCoordinator());
            // The two publishers these tests never inspect get null publishers.
            Coordinator = new VoiceAttemptCoordinator(
                _runtime,
                new FakeAuthentication(),
                new FakeReadiness(),
                AutoDetectVoiceLanguagePreferenceProvider.Instance,
                Capture,
                connections,
                new VoiceAttemptDeadlineFactory(TimeProvider.System, VoiceAttemptDeadlineOptions.Default),
                new NullVoiceAttemptPublisher(),
                FinalText,
                new NullVoiceAttemptPublisher(),
                History,
                VoiceAttemptOptions.Default,
                TimeProvider.System,
                new HistoryRetryPriorityGate());
        }

        internal VoiceAttemptCoordinator Coordinator { get; }
        /// <summary>
        /// Capture, FinalText and History are set by their initializers before the constructor body
        /// runs, so they are ready when passed in.
        /// </summary>
        internal FakeCaptureFactory Capture { get; } = new();
        internal RecordingFinalTextPublisher FinalText { get; } = new();
        internal RecordingHistoryPublisher History { get; } = new();

        internal static async Task<Rig> StartAsync(FakeConnectionFactory connections)
        {
            var rig = new Rig(connections);
            var attached = await rig.Coordinator.StartAsync();
            // The coordinator must attach as a keyboard consumer before the runtime takes a
            // platform identity.
            Assert.Equal(RuntimeKeyboardConsumerRegistrationKind.Attached, attached.Kind);
            rig._runtime.UpdatePlatformIdentity(1, 1, 1, 1);
            rig.Coordinator.SetMainActive(true);
            return rig;
        }

        /// <summary>
        /// Starts by hand, speaks, and waits until the attempt can be finished.
        /// </summary>
        internal async Task<VoiceAttemptSnapshot> StartListeningAsync()
        {
            Assert.Equal(VoiceManualStartResult.Started,
                await Coordinator.RequestManualStartAsync(new VoiceManualStartRequest(default)));
            await Capture.Opened.Task.WaitAsync(Wait);
            await Capture.Session!.PushSpeechAsync();
            // Waits up to Wait for the attempt to become finishable; on timeout it returns the
            // attempt as it stands and throws only when none exists.
            var deadline = DateTime.UtcNow + Wait;
            while (Coordinator.CurrentAttempt is not { CanFinish: true } && DateTime.UtcNow < deadline)
            {
                await Task.Delay(10);
            }
            return Coordinator.CurrentAttempt ?? throw new InvalidOperationException("The attempt did not start.");
        }

        public async ValueTask DisposeAsync()
        {
            await Coordinator.DisposeAsync();
            await _runtime.DisposeAsync();
        }
    }

    private sealed class FakeAuthentication : IAuthenticationSessionService
    {
        private readonly AuthenticationAccountBinding _account = new("user-1", 1, CancellationToken.None);

        /// <summary>
        /// There is no session, but every token request still returns one, so the attempt is never
        /// short of a token.
        /// </summary>
        public AuthenticationSession? CurrentSession => null;
        public AuthenticationAccountSnapshot CurrentAccount => new(1, _account);

        public async IAsyncEnumerable<AuthenticationAccountSnapshot> WatchAccountAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Never yields and waits until cancelled, so the account never changes during a test.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            yield break;
        }

        public Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult<AuthenticationSession?>(null);
        public Task UpdateAsync(AuthenticationSession session, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ClearLocalAsync(string? expectedUserId, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SignOutAsync(string? expectedUserId, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<string?> GetCurrentAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult<string?>("token");
        public Task<string?> GetCurrentAccessTokenAsync(AuthenticationAccountBinding? expectedAccount, CancellationToken cancellationToken) => Task.FromResult<string?>("token");
        public Task<string?> ForceRefreshAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult<string?>("token");
        public Task<string?> ForceRefreshAccessTokenAsync(AuthenticationAccountBinding? expectedAccount, CancellationToken cancellationToken) => Task.FromResult<string?>("token");
        public Task<bool> RecoverFromAccessTokenRejectionAsync(string? expectedUserId, CancellationToken cancellationToken) => Task.FromResult(false);
        public Task<bool> RecoverFromAccessTokenRejectionAsync(AuthenticationAccountBinding? expectedAccount, CancellationToken cancellationToken) => Task.FromResult(false);
    }

    private sealed class FakeReadiness : IVoiceReadinessGate
    {
        /// <summary>
        /// Both acquires grant at once; each lease has a new id and an invalidation token that is
        /// never cancelled.
        /// </summary>
        public Task<AcquireVoiceReadinessResult> AcquireAsync(CancellationToken cancellationToken) => AcquireSpeculativeAsync(cancellationToken);

        public Task<AcquireVoiceReadinessResult> AcquireSpeculativeAsync(CancellationToken cancellationToken) =>
            Task.FromResult(AcquireVoiceReadinessResult.Granted(new VoiceReadinessLease(
                Guid.NewGuid(), 1, EffectiveCaptureTarget.SystemDefault("mic-1"), CancellationToken.None, _ => { })));

        public Task ReportRuntimeCapabilityFailureAsync(Guid leaseId, RuntimeCapabilityFailure failure, CancellationToken cancellationToken) =>
            Task.CompletedTask;
    }

    private sealed class FakeCaptureFactory : IVoiceCaptureFactory
    {
        /// <summary>
        /// Continuations run asynchronously, so a test awaiting the opening does not run inline
        /// inside OpenAsync.
        /// </summary>
        internal TaskCompletionSource Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal FakeCaptureSession? Session { get; private set; }

        public Task<VoiceCaptureOpenResult> OpenAsync(
            VoiceCaptureOpenRequest request,
            Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
            CancellationToken cancellationToken)
        {
            // The most recently opened session is the one the tests drive.
            Session = new FakeCaptureSession(request.Identity, publishEventAsync);
            Opened.TrySetResult();
            return Task.FromResult(VoiceCaptureOpenResult.Success(Session));
        }
    }

    private sealed class FakeCaptureSession(
        VoiceCaptureIdentity identity,
        Func<VoiceCaptureEvent, CancellationToken, ValueTask> publish) : IVoiceCaptureSession
    {
        public VoiceCaptureIdentity Identity { get; } = identity;
        internal bool Stopped { get; private set; }

        /// <summary>
        /// A loud square wave, long enough to open the startup audio gate.
        /// </summary>
        internal async Task PushSpeechAsync()
        {
            // 6,400 bytes are 3,200 16-bit samples; the wave repeats every 40 samples, 20 at
            // +12,000 and 20 at -12,000.
            var pcm = new byte[6_400];
            for (var offset = 0; offset < pcm.Length; offset += 2)
            {
                BitConverter.TryWriteBytes(pcm.AsSpan(offset, 2), (short)((offset / 2 % 40) < 20 ? 12_000 : -12_000));
            }
            for (var chunk = 0; chunk < 3; chunk++)
            {
                // The same buffer is sent three times, 9,600 samples in all.
                await publish(new VoiceCapturePcmEvent(Identity, pcm), CancellationToken.None);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stopped = true;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FakeConnectionFactory(bool opens, bool answers = true) : ITranscriptionConnectionFactory
    {
        public Task<TranscriptionConnectionOpenResult> ConnectAsync(TranscriptionConnectionRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(opens
                ? TranscriptionConnectionOpenResult.Success(new FakeConnection(request, answers))
                : TranscriptionConnectionOpenResult.Failed());
    }

    /// <summary>
    /// Answers a finish with one final segment, the completion and a rewrite of it.
    /// </summary>
    private sealed class FakeConnection(TranscriptionConnectionRequest request, bool answers) : ITranscriptionConnection
    {
        /// <summary>
        /// Unbounded, so every TryWrite below succeeds.
        /// </summary>
        private readonly Channel<TranscriptionEvent> _events = Channel.CreateUnbounded<TranscriptionEvent>();

        public VoiceOperationIdentity Identity => request.Identity;
        public long ConnectionGeneration => request.ConnectionGeneration;
        public bool AutoRewriteSelected => true;

        public Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task SendFinishAsync(CancellationToken cancellationToken)
        {
            if (answers)
            {
                // Answers in the order final segment, completion of the finish request, then the
                // rewrite tied to the session and upgrade request ids.
                _events.Writer.TryWrite(new TranscriptionFinalEvent(Identity, ConnectionGeneration, 1, "hello world"));
                _events.Writer.TryWrite(new TranscriptionCompletedEvent(Identity, ConnectionGeneration, 1, request.FinishRequestId));
                _events.Writer.TryWrite(new TranscriptionRewriteCompletedEvent(
                    Identity, ConnectionGeneration, request.SessionId!, "rewrite-request-1", request.UpgradeRequestId, "Hello world."));
            }
            return Task.CompletedTask;
        }

        public async Task<TranscriptionEvent> ReceiveAsync(CancellationToken cancellationToken) =>
            await _events.Reader.ReadAsync(cancellationToken);

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            // Closing queues a closed event for a pending or later receive to return.
            _events.Writer.TryWrite(new TranscriptionClosedEvent(Identity, ConnectionGeneration));
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class RecordingFinalTextPublisher : IVoiceFinalTextPublisher
    {
        internal Channel<VoiceFinalTextCommit> Commits { get; } = Channel.CreateUnbounded<VoiceFinalTextCommit>();

        /// <summary>
        /// The channel is unbounded, so publishing always succeeds.
        /// </summary>
        public bool TryPublish(VoiceFinalTextCommit commit) => Commits.Writer.TryWrite(commit);
    }

    private sealed class RecordingHistoryPublisher : IVoiceAttemptHistoryPublisher
    {
        /// <summary>
        /// A concurrent queue, since records are published from the coordinator's threads while the
        /// test reads them.
        /// </summary>
        internal ConcurrentQueue<object> Records { get; } = new();
        internal TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool TryPublish(VoiceAttemptHistoryAdmission admission)
        {
            Records.Enqueue(admission);
            return true;
        }

        public bool TryPublish(VoiceAttemptHistoryTerminal terminal)
        {
            Records.Enqueue(terminal);
            return true;
        }

        public bool TryPublish(VoiceAttemptHistoryClosure closure)
        {
            Records.Enqueue(closure);
            // The closure is the last record, so waiting on Closed means all records are in.
            Closed.TrySetResult();
            return true;
        }
    }
}
