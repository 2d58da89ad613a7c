using Mivatro.Application;

namespace Mivatro.Tests.Application.History;

public sealed class HistoryCoordinatorTests
{
    /// <summary>
    /// A fixed clock keeps every recorded fact comparable between runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    private static readonly AuthenticationAccountBinding Account = new("user-1", 1, CancellationToken.None);

    [Fact]
    public async Task FinishedDictationIsRecordedWithItsAudioTextAndDelivery()
    {
        var repository = new RecordingRepository();
        var audio = new RecordingAudioStore();
        var coordinator = new HistoryCoordinator(repository, audio, HistoryCoordinatorOptions.Default);
        var attempt = new VoiceAttemptId(Guid.NewGuid());
        var operation = new VoiceOperationIdentity(attempt, 1, Account);
        var delivery = new TextDeliveryObservationMetadata(new TextDeliveryIdentity(attempt, 1, 1), Now, 100, 1000);

        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryAdmission(operation, Now, VoiceLanguagePreferenceSnapshot.AutoDetect)));
        // 6400 bytes of 16 kHz 16-bit mono PCM is 0.2 s of audio (6400 / 32000). The audio store
        // must report exactly this count.
        Assert.True(coordinator.TryPublish(new VoiceCanonicalPcmChunk(attempt, 1, 1, new byte[6400], false)));
        Assert.True(coordinator.TryPublish(new VoiceCanonicalPcmEnd(attempt, 1, 1, false, false)));
        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryTerminal(operation, new VoiceAttemptCompleted("hello world", VoiceFinalTextSource.Rewritten), Now)));
        // Delivery is registered, observed and closed between the terminal and the closure. The
        // fact order asserted below depends on this sequence.
        Assert.True(coordinator.TryRegisterPending(delivery));
        Assert.True(coordinator.TryObserve(new TextDeliveryObservedResult(delivery, TextDeliveryOutcomeKind.InsertedConfirmed)));
        Assert.True(coordinator.TryClose(delivery));
        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryClosure(operation, Now)));
        // The assertions expect every published fact to be in the repository once CleanupAsync
        // returns.
        await coordinator.CleanupAsync();

        Assert.Equal(6400, audio.AppendedBytes);
        var terminal = Assert.Single(repository.Facts.OfType<HistoryAttemptTerminal>());
        Assert.Equal((HistoryAttemptOutcome.Success, "hello world", HistoryTextSource.Rewritten), (terminal.Outcome, terminal.EffectiveText, terminal.TextSource));
        Assert.Equal(HistoryDeliveryOutcome.InsertedConfirmed, Assert.Single(repository.Facts.OfType<HistoryDeliveryResultEnvelope>()).Outcome);
        // A single chunk produces no audio checkpoint fact. Only these seven facts, in this order,
        // are expected.
        Assert.Equal(
            [typeof(HistoryAdmission), typeof(HistoryAudioFinalization), typeof(HistoryAttemptTerminal), typeof(HistoryDeliveryPending),
             typeof(HistoryDeliveryResultEnvelope), typeof(HistoryDeliveryClosure), typeof(HistoryAttemptClosure)],
            repository.Facts.Select(fact => fact.GetType()));
        // The closure's record id comes from the attempt id, so history records stay tied to the
        // voice attempt.
        Assert.All(repository.Facts.OfType<HistoryAttemptClosure>(), closure => Assert.Equal(HistoryRecordId.From(attempt), closure.Identity.RecordId));
    }

    [Fact]
    public void DoNotSaveKeepsTheUserOutUntilAWritablePolicyIsAppliedAtTheCurrentGeneration()
    {
        var coordinator = new HistoryCoordinator(new RecordingRepository(), new RecordingAudioStore(), HistoryCoordinatorOptions.Default);
        var scope = new HistoryAccountScope(Account.UserId, 1);
        // This generation is read before suppression, so it is stale by the time it is passed
        // back.
        var staleGeneration = coordinator.GetSuppressionGeneration(Account.UserId);
        var suppression = coordinator.SuppressForDoNotSave(Account.UserId);
        coordinator.ResolveDoNotSave(suppression, HistoryCommandStatus.Completed);
        bool Admit() => coordinator.TryPublish(new VoiceAttemptHistoryAdmission(
            new VoiceOperationIdentity(new VoiceAttemptId(Guid.NewGuid()), 1, Account), Now, VoiceLanguagePreferenceSnapshot.AutoDetect));

        // The repository accepts every admission, so these refusals come from the coordinator's
        // do-not-save suppression.
        Assert.False(Admit());
        // A writable policy applied at the stale generation does not lift the suppression. Only
        // the generation read after suppressing does.
        coordinator.ApplyWritableRetentionPolicy(scope, staleGeneration, HistoryCommandStatus.Completed);
        Assert.False(Admit());
        coordinator.ApplyWritableRetentionPolicy(scope, coordinator.GetSuppressionGeneration(Account.UserId), HistoryCommandStatus.Completed);
        Assert.True(Admit());
    }

    /// <summary>
    /// Counts appended bytes. Completing reports Ready audio whose length is that count and whose
    /// last sequence is the end's.
    /// </summary>
    private sealed class RecordingAudioStore : IHistoryAudioStore
    {
        public long AppendedBytes { get; private set; }

        public ValueTask<HistoryAudioStartResult> BeginAsync(HistoryAdmission admission, CancellationToken cancellationToken)
            => ValueTask.FromResult(HistoryAudioStartResult.Started);

        public ValueTask<HistoryAudioAppendResult> AppendAsync(HistoryPcmChunk chunk, CancellationToken cancellationToken)
        {
            AppendedBytes += chunk.Pcm16.Length;
            return ValueTask.FromResult(new HistoryAudioAppendResult());
        }

        public ValueTask<HistoryAudioCompleteResult> CompleteAsync(HistoryPcmEnd end, CancellationToken cancellationToken)
            => ValueTask.FromResult(new HistoryAudioCompleteResult(new HistoryAudioFinalization(
                end.Identity, HistoryAudioState.Ready, "Recordings/a.pcm", HistoryAudioFormat.PcmS16Le16000MonoV1,
                AppendedBytes, end.LastChunkSequence, new byte[32], null)));

        public ValueTask AbandonAsync(HistoryOperationIdentity identity, HistoryAudioUnavailableReason reason, CancellationToken cancellationToken)
            => ValueTask.CompletedTask;

        /// <summary>
        /// These tests never read audio back, so a read fails the test.
        /// </summary>
        public ValueTask<HistoryAudioOpenReadResult> OpenReadAsync(HistoryAudioReadDescriptor descriptor, CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }

    /// <summary>Stands in for the SQLite store: keeps every fact it is handed, in order.</summary>
    private sealed class RecordingRepository : IHistoryRepository
    {
        public List<object> Facts { get; } = [];

        private ValueTask<HistoryFactWriteResult> Keep(object fact)
        {
            Facts.Add(fact);
            return ValueTask.FromResult(HistoryFactWriteResult.Applied);
        }

        public HistoryStorageCapabilitySnapshot StorageCapability => new(HistoryStorageCapability.Available, true, 1);

        public ValueTask<HistoryAdmissionDecision> AdmitAsync(HistoryAdmission admission, CancellationToken cancellationToken)
        {
            Facts.Add(admission);
            return ValueTask.FromResult(new HistoryAdmissionDecision(HistoryAdmissionDecisionKind.Accepted, Facts.Count, 1));
        }

        public ValueTask<HistoryFactWriteResult> RecordAudioCheckpointAsync(HistoryAudioCheckpoint checkpoint, CancellationToken cancellationToken) => Keep(checkpoint);
        public ValueTask<HistoryFactWriteResult> RecordAudioFinalizationAsync(HistoryAudioFinalization finalization, CancellationToken cancellationToken) => Keep(finalization);
        public ValueTask<HistoryFactWriteResult> RecordAttemptTerminalAsync(HistoryAttemptTerminal terminal, CancellationToken cancellationToken) => Keep(terminal);
        public ValueTask<HistoryFactWriteResult> RecordAttemptClosureAsync(HistoryAttemptClosure closure, CancellationToken cancellationToken) => Keep(closure);
        public ValueTask<HistoryFactWriteResult> RegisterDeliveryPendingAsync(HistoryDeliveryPending pending, CancellationToken cancellationToken) => Keep(pending);
        public ValueTask<HistoryFactWriteResult> RecordDeliveryResultAsync(HistoryDeliveryResultEnvelope result, CancellationToken cancellationToken) => Keep(result);
        public ValueTask<HistoryFactWriteResult> CloseDeliveryObservationAsync(HistoryDeliveryClosure closure, CancellationToken cancellationToken) => Keep(closure);
        public ValueTask<HistoryFactWriteResult> ExpireDeliveryObservationAsync(HistoryDeliveryMetadata metadata, CancellationToken cancellationToken) => Keep(metadata);
        /// <summary>
        /// Both abandon paths keep only the reason, not the identity.
        /// </summary>
        public ValueTask<HistoryFactWriteResult> AbandonOperationAsync(HistoryOperationIdentity identity, HistoryOperationAbandonReason reason, CancellationToken cancellationToken) => Keep(reason);
        public ValueTask<HistoryFactWriteResult> AbandonAsync(HistoryOperationIdentity identity, HistoryAudioUnavailableReason reason, CancellationToken cancellationToken) => Keep(reason);
        /// <summary>
        /// Queries and commands the coordinator should not reach here throw, so an unexpected call
        /// fails the test.
        /// </summary>
        public Task<HistoryCommandResult> ReprobeStorageAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryPageResult> GetPageAsync(HistoryPageRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryDetailResult> GetDetailAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryDetailResult> GetDetailByIdAsync(HistoryAccountScope account, HistoryRecordId recordId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryRetentionResult> GetRetentionPolicyAsync(HistoryAccountScope account, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryCommandResult> DeleteAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryCommandResult> SetRetentionPolicyAsync(HistoryRetentionChange change, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IAsyncEnumerable<HistoryChange> WatchChangesAsync(HistoryAccountScope account, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryAudioReadLeaseResult> AcquireAudioReadLeaseAsync(HistoryAccountScope account, HistoryOperationTarget target, HistoryAudioReadPurpose purpose, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryCommandResult> MarkAudioUnavailableAsync(HistoryAudioReadLeaseId leaseId, HistoryAudioUnavailableReason reason, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HistoryCommandResult> CommitRetryAsync(HistoryRetryCommit commit, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
