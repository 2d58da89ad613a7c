using System.Globalization;
using Mivatro.Application;
using Mivatro.HostStandIns;
using Mivatro.Infrastructure;
using Mivatro.Tests.Cloud;

namespace Mivatro.Tests.Dictation;

/// <summary>
/// Each test starts its own app through DictationFixture and disposes it at the end, so no state
/// carries over between tests.
/// </summary>
public sealed class DictationTests
{
    /// <summary>
    /// The expected text names the 1.5 s length of Speech, so the two change together.
    /// </summary>
    private const string Transcript = "1.5 seconds of audio received.";
    private static readonly byte[] Speech = MicrophoneStandIn.Tone(TimeSpan.FromSeconds(1.5));

    [Fact]
    public async Task ATappedShortcutTypesTheTranscriptIntoTheFieldAndRecordsTheAttemptWithItsAudio()
    {
        await using var app = await DictationFixture.StartAsync();

        var attempt = await app.DictateAsync(Speech);

        Assert.Equal(Transcript, Assert.IsType<VoiceAttemptCompleted>(attempt.Outcome).FinalText);
        // The text reaches the field after DictateAsync returns, so the test waits for it before
        // reading it.
        await DictationFixture.WaitAsync(() => app.TextField.Text.Length > 0);
        Assert.Equal(Transcript, app.TextField.Text);
        // A recording is exported and retried only once its audio is saved.
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ CanExportWav: true }]);
        var record = Assert.Single(await app.HistoryAsync());
        // Comparing a tuple puts both values into one assertion, and a failure shows both.
        Assert.Equal((Transcript, HistoryDeliveryOutcome.InsertedConfirmed), (record.EffectiveText, await app.DeliveryOutcomeAsync(record)));
    }

    [Fact]
    public async Task TheGuidedFirstDictationShowsTheInsertedTranscript()
    {
        await using var app = await DictationFixture.StartAsync();
        var session = Guid.NewGuid();
        // The session id passed here has to come back unchanged in the tutorial snapshot.
        app.Tutorial.Activate(session);

        var attempt = await app.DictateAsync(Speech);

        // The full snapshot, including the attempt id, is only compared once the phase has reached
        // Success.
        await DictationFixture.WaitAsync(() => app.Tutorial.Current.Phase == OnboardingVoiceTutorialPhase.Success);
        Assert.Equal(new OnboardingVoiceTutorialSnapshot(session, attempt.AttemptId, OnboardingVoiceTutorialPhase.Success, Transcript),
            app.Tutorial.Current);
    }

    [Fact]
    public async Task WhenTheFieldRefusesTheTextItIsLeftOnTheClipboardAndInHistory()
    {
        await using var app = await DictationFixture.StartAsync();
        // The field rejects the insertion, which forces the clipboard path.
        app.TextField.Refuses = true;

        await app.DictateAsync(Speech);

        // The field stays empty and the clipboard holds the whole transcript.
        Assert.Equal(("", Transcript), (app.TextField.Text, app.TextField.Clipboard));
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ CanExportWav: true }]);
        var record = Assert.Single(await app.HistoryAsync());
        Assert.Equal((Transcript, HistoryDeliveryOutcome.CopiedToClipboard), (record.EffectiveText, await app.DeliveryOutcomeAsync(record)));
    }

    [Fact]
    public async Task TheClipboardNoticeIsRefreshedByTheAttemptsRecoveryWithWhatHistoryHolds()
    {
        await using var app = await DictationFixture.StartAsync();
        app.TextField.Refuses = true;
        var attempt = await app.DictateAsync(Speech);
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ CanExportWav: true }]);
        // This is the notice shown after the clipboard fallback; the recovery card below has to
        // replace it in place.
        var notice = app.Presentations.CurrentScene.Presentation!;
        Assert.Equal(new IslandTerminalContent(IslandTerminalState.CopiedToClipboard), notice.Content);

        // As the desktop's island does after a delivery other than inserted and confirmed.
        using var recovery = new VoiceRecoveryPresenter(VoiceDeliveryPresentationOutcome.CopiedToClipboard, Transcript);
        var read = await new VoiceRecoveryHistoryReader(app.History).ReadAsync(app.Scope, attempt.AttemptId, CancellationToken.None);
        var card = Assert.IsType<VoiceRecoveryDesiredPresentation>(recovery.ApplyHistorySnapshot(read.Snapshot, read.HistorySettled));
        // The submission reuses the notice's identity with a revision one past its finalized
        // revision, and the test expects Updated, not a new presentation.
        var refreshed = app.Presentations.Submit(new IslandPresentationRequest(notice.Identity, app.DeliveredNotice!.FinalizedRevision!.Value + 1,
            app.Account, IslandPresentationPriority.Voice, card.Content, IslandAutoHidePolicy.VoiceRecovery));

        Assert.Equal(IslandSubmissionKind.Updated, refreshed.Kind);
        Assert.Equal(card.Content, app.Presentations.CurrentScene.Presentation!.Content);
        Assert.Equal((true, Transcript), (read.Snapshot.HasRecord, read.Snapshot.CopyableText));
    }

    [Fact]
    public async Task HistoryListsSearchesRetriesAndDeletesWhatTheAttemptRecorded()
    {
        await using var app = await DictationFixture.StartAsync();
        await app.DictateAsync(Speech);
        // Waiting for CanRetry also waits for the saved audio, because a retry needs it.
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ CanRetry: true }]);
        var record = Assert.Single(await app.HistoryAsync());

        Assert.Single(await app.HistoryAsync("seconds of audio"));
        Assert.Empty(await app.HistoryAsync("no such words"));
        // Replacing the recorded text waits for the user's confirmation.
        var unconfirmed = await app.History.RetryAsync(app.Scope, new HistoryOperationTarget(record.RecordId, record.RowVersion), false, CancellationToken.None);
        Assert.Equal(HistoryCommandStatus.Rejected, unconfirmed.Status);
        var retried = await app.History.RetryAsync(app.Scope, new HistoryOperationTarget(record.RecordId, record.RowVersion), true, CancellationToken.None);
        // Any status other than Rejected passes, because the retry finishes later; the wait below
        // checks the result.
        Assert.NotEqual(HistoryCommandStatus.Rejected, retried.Status);
        // The retry rewrites the same record, so its RowVersion has to rise above the one read
        // before.
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ } again] && again.RowVersion > record.RowVersion && again.CanDelete);
        // Usage should count 2 sessions today: the first dictation and the retry.
        record = Assert.Single(await app.HistoryAsync());
        // The saved recording was transcribed again: 1.5 s of it.
        Assert.Equal((Transcript, HistoryPresentationStatus.Success, 2L), (record.EffectiveText, record.Status, await ServedSessionsTodayAsync(app)));
        // Deleting uses the RowVersion after the retry, because the earlier one no longer matches.
        var deleted = await app.History.DeleteAsync(app.Scope, new HistoryOperationTarget(record.RecordId, record.RowVersion), CancellationToken.None);
        Assert.Equal(HistoryCommandStatus.Completed, deleted.Status);
        Assert.Empty(await app.HistoryAsync());
    }

    [Fact]
    public async Task DictionaryLearningStartsForTheAccountOnlyOnceItConfirmedTheLearningNotice()
    {
        await using var app = await DictationFixture.StartAsync();
        // This first dictation happens before the notice is confirmed, so its insertion must not
        // be learned.
        await app.DictateAsync(Speech);
        // Delivery offers the insertion for learning before it records its outcome in history.
        await DictationFixture.WaitAsync(() => app.HistoryAsync().Result is [{ } record] &&
            app.DeliveryOutcomeAsync(record).Result == HistoryDeliveryOutcome.InsertedConfirmed);

        // The decision is saved for the policy's current revision and only covers this account.
        Assert.True(await app.LearningDisclosures.SaveDecisionAsync(
            app.Account, DictionaryLearningPolicy.Revision, DictionaryLearningDisclosureDecision.Confirmed, CancellationToken.None));
        await app.DictateAsync(Speech);

        // Only the second dictation's insertion (learning generation 2) was observed.
        await DictationFixture.WaitAsync(() => app.LearningObserved.Count > 0);
        Assert.Equal([2L], app.LearningObserved.Select(identity => identity.Generation));
    }

    /// <summary>The transcription sessions the cloud served the account today (usage records).</summary>
    private static async Task<long> ServedSessionsTodayAsync(DictationFixture app)
    {
        // Usage is asked for one UTC day, with from and to both set to today.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var usage = await new HomeUsageRecordsClient(app.Cloud.Client(), app.Cloud.Sessions, CloudFixture.Language)
            .GetAsync(today, today, CancellationToken.None);
        // Single() fails unless the cloud returns exactly one record for that day.
        return usage.Records.Single().UsageCount;
    }

    [Fact]
    public async Task WithoutAMicrophoneTheAttemptEndsWithoutTextOrHistory()
    {
        await using var app = await DictationFixture.StartAsync();
        app.Microphone.Available = false;

        // Only the tap is made; with no microphone the attempt has to end on its own.
        await app.TapAsync();
        await DictationFixture.WaitAsync(() => app.Island is { Phase: VoiceAttemptPhase.Terminal });
        Assert.IsType<VoiceAttemptMicrophoneUnavailable>(app.Island!.Outcome);
        Assert.Equal("", app.TextField.Text);
        Assert.Empty(await app.HistoryAsync());
    }

    [Fact]
    public async Task OnceTheMonthsQuotaIsSpentTheNextAttemptIsRefused()
    {
        // A free quota of 1 second is below the 1.5 s of Speech, so one dictation uses it up.
        await using var app = await DictationFixture.StartAsync("--FreeQuotaSeconds", "1");
        await app.DictateAsync(Speech);
        // Membership is read again after the quota is spent and before the second tap.
        await app.Membership.GetAsync(CancellationToken.None);

        await app.TapAsync();

        await DictationFixture.WaitAsync(() => app.Island is { Outcome: VoiceAttemptFailed });
        Assert.Equal(VoiceAttemptFailureReason.MembershipQuotaExceeded, ((VoiceAttemptFailed)app.Island!.Outcome).Reason);
        // The refused attempt adds nothing, so the field still holds only the first transcript.
        Assert.Equal(Transcript, app.TextField.Text);
    }
}
