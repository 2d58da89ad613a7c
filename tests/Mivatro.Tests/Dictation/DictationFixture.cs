using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Mivatro.Application;
using Mivatro.HostStandIns;
using Mivatro.Infrastructure;
using Mivatro.Tests.Cloud;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Dictation;

/// <summary>
/// The dictation graph registered as DesktopServiceCollectionExtensions registers it, against the cloud
/// stand-in, with the Windows host's microphone, text field and keyboard helper replaced by the stand-ins
/// of stubs/Mivatro.HostStandIns and its learning observer process by a recorder. It is started as the
/// desktop host starts it: keyboard subsystem, then the voice runtime, then a signed-in, onboarded main window.
/// </summary>
internal sealed class DictationFixture : IAsyncDisposable
{
    /// <summary>
    /// Settings and the history database live here. DisposeAsync deletes it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("mivatro-dictation-").FullName;
    /// <summary>
    /// Set in StartHostAsync.
    /// </summary>
    private IslandSnapshots _island = null!;
    private readonly LearningObservations _learning = new();
    /// <summary>
    /// Set in StartAsync before the host starts.
    /// </summary>
    private ServiceProvider _services = null!;

    private DictationFixture(CloudFixture cloud) => Cloud = cloud;

    public CloudFixture Cloud { get; }
    public AuthenticationAccountBinding Account { get; private set; } = null!;
    /// <summary>
    /// Valid only after StartHostAsync has signed in and set Account.
    /// </summary>
    public HistoryAccountScope Scope => new(Account.UserId, Account.AccountEpoch);
    public MicrophoneStandIn Microphone => _services.GetRequiredService<MicrophoneStandIn>();
    public TextFieldStandIn TextField => _services.GetRequiredService<TextFieldStandIn>();
    public KeyboardHelperStandIn Keyboard => _services.GetRequiredService<KeyboardHelperStandIn>();
    public IHistoryUserService History => _services.GetRequiredService<IHistoryUserService>();
    public IVoiceAttemptStateSource Attempts => _services.GetRequiredService<IVoiceAttemptStateSource>();
    public MembershipApiClient Membership => _services.GetRequiredService<MembershipApiClient>();
    public IDictionaryLearningDisclosureStore LearningDisclosures => _services.GetRequiredService<IDictionaryLearningDisclosureStore>();
    /// <summary>The observations of the typed-into field that dictionary learning opened.</summary>
    public IReadOnlyCollection<DictionaryObservationIdentity> LearningObserved => _learning.Opened;
    /// <summary>The last attempt snapshot the voice runtime handed to the island.</summary>
    public VoiceAttemptSnapshot? Island => _island.Last;
    public IslandPresentationCoordinator Presentations => _services.GetRequiredService<IslandPresentationCoordinator>();
    public OnboardingVoiceTutorialCoordinator Tutorial => _services.GetRequiredService<OnboardingVoiceTutorialCoordinator>();
    /// <summary>What the coordinator answered to the last delivery outcome.</summary>
    public IslandSubmissionResult? DeliveredNotice => _island.Delivered;

    public static async Task<DictationFixture> StartAsync(params string[] cloudSettings)
    {
        // The services must be built before StartHostAsync resolves from them.
        var fixture = new DictationFixture(await CloudFixture.StartAsync(cloudSettings));
        fixture._services = fixture.Register().BuildServiceProvider();
        await fixture.StartHostAsync();
        return fixture;
    }

    /// <summary>Taps the shortcut, speaks the stand-in audio, taps again and waits for the attempt to end.</summary>
    public async Task<VoiceAttemptSnapshot> DictateAsync(byte[] pcm)
    {
        // Set the audio before the tap, so that the capture started by the tap reads it.
        Microphone.Pcm = pcm;
        // Remember the previous attempt, so the wait below returns only once a new one has ended.
        var before = Attempts.LastAttempt?.AttemptId;
        await TapAsync();
        // Wait for as long as the audio lasts: 16,000 samples × 2 bytes = 32,000 bytes a second,
        // so 48,000 bytes is 1.5 s.
        await Task.Delay(TimeSpan.FromSeconds(pcm.Length / 32_000d));
        // The second tap only finishes the toggle once the gate allows it.
        await WaitAsync(() => Keyboard.Gate is { CanFinishPressToggle: true });
        // Unlike TapAsync, this tap is not repeated; it must be applied the first time.
        Assert.Equal(RuntimeKeyboardAcknowledgementOutcome.Applied, await Keyboard.TapAsync());
        // CleanupCompleted marks the end of the attempt, after delivery and history.
        await WaitAsync(() => Attempts.LastAttempt is { } last && last.AttemptId != before && last.CleanupCompleted);
        return Attempts.LastAttempt!;
    }

    /// <summary>
    /// Taps the shortcut until the app applies the tap: one whose control changed on the way is refused as
    /// stale, and the user taps again.
    /// </summary>
    public Task TapAsync() => WaitAsync(() => Keyboard.TapAsync().Result == RuntimeKeyboardAcknowledgementOutcome.Applied);

    public async Task<IReadOnlyList<HistoryRecordSummary>> HistoryAsync(string? query = null) =>
        (await History.GetPageAsync(new HistoryPageRequest(Scope, query), CancellationToken.None)).Page?.Records ?? [];

    public async Task<HistoryDeliveryOutcome?> DeliveryOutcomeAsync(HistoryRecordSummary record) =>
        (await History.GetDetailAsync(Scope, new HistoryOperationTarget(record.RecordId, record.RowVersion), CancellationToken.None))
        .Detail?.DeliveryOutcome;

    public static async Task WaitAsync(Func<bool> condition)
    {
        // The condition is checked before the first delay, so a condition that already holds
        // returns at once. Polls every 20 ms and throws TimeoutException after 20 s.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(20))
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
    }

    private ServiceCollection Register()
    {
        var services = new ServiceCollection();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IAuthenticationSessionService>(Cloud.Sessions);
        // One settings file backs the microphone, keyboard and learning-disclosure stores.
        services.AddSingleton<ISettingsStore>(new JsonSettingsStore(Path.Combine(_directory, "settings.json")));
        services.AddSingleton<IMicrophonePreferenceStore>(provider => new JsonMicrophonePreferenceStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<IKeyboardConfigurationStore>(provider => new JsonKeyboardConfigurationStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<MicrophoneStandIn>();
        services.AddSingleton<IMicrophonePlatform>(provider => provider.GetRequiredService<MicrophoneStandIn>());
        services.AddSingleton<IVoiceCaptureFactory>(provider => provider.GetRequiredService<MicrophoneStandIn>());
        services.AddSingleton<TextFieldStandIn>();
        services.AddSingleton<ITextDeliveryPlatform>(provider => provider.GetRequiredService<TextFieldStandIn>());
        services.AddSingleton<KeyboardHelperStandIn>();
        services.AddSingleton<IKeyboardPlatformListener>(provider => provider.GetRequiredService<KeyboardHelperStandIn>());
        services.AddSingleton<IDictionaryKeyboardActivitySource>(provider => provider.GetRequiredService<KeyboardHelperStandIn>());

        services.AddSingleton(EnvironmentReadinessOptions.Default);
        services.AddSingleton<EnvironmentReadinessCoordinator>();
        services.AddSingleton<IVoiceReadinessGate>(provider => provider.GetRequiredService<EnvironmentReadinessCoordinator>());
        services.AddSingleton<KeyboardCapabilityCoordinator>();
        services.AddSingleton<IKeyboardRuntimeBaseModeSink>(provider => provider.GetRequiredService<KeyboardCapabilityCoordinator>());
        services.AddSingleton<KeyboardInteractionSessionCoordinator>();
        services.AddSingleton<RuntimeKeyboardDeliveryCoordinator>();
        services.AddSingleton<IRuntimeKeyboardConsumerRegistration>(provider => provider.GetRequiredService<RuntimeKeyboardDeliveryCoordinator>());
        services.AddSingleton<KeyboardSubsystemCoordinator>();
        services.AddSingleton<KeyboardRuntimeEligibilityCoordinator>();

        // The learning submission and receipt deletion services below resolve this same
        // DictionaryApiClient.
        services.AddSingleton(provider => Cloud.Dictionary());
        services.AddSingleton<IDictionaryLearningDisclosureStore>(provider =>
            new DictionaryLearningDisclosureStore(provider.GetRequiredService<ISettingsStore>()));
        // The recorder instance itself is registered, so LearningObserved reads what learning
        // opened.
        services.AddSingleton<IDictionaryLearningObserverFactory>(_learning);
        services.AddSingleton<IDictionaryLearningSubmissionService>(provider => provider.GetRequiredService<DictionaryApiClient>());
        services.AddSingleton<IDictionaryReceiptDeletionService>(provider => provider.GetRequiredService<DictionaryApiClient>());
        services.AddSingleton<IDictionaryLearningPresentationSink, NoLearningPresentation>();
        services.AddSingleton<DictionaryLearningCoordinator>();
        services.AddSingleton<ITextDeliveryLearningAdmissionSink>(provider => provider.GetRequiredService<DictionaryLearningCoordinator>());

        // Registered under its own type; the connection factory below forwards to it.
        services.AddSingleton(Cloud.Transcription());
        services.AddSingleton<ITranscriptionConnectionFactory>(provider => provider.GetRequiredService<TranscriptionV1WebSocketClient>());
        services.AddSingleton(VoiceAttemptOptions.Default);
        services.AddSingleton(VoiceAttemptDeadlineOptions.Default);
        services.AddSingleton<IVoiceAttemptDeadlineFactory, VoiceAttemptDeadlineFactory>();
        services.AddSingleton<IVoiceLanguagePreferenceProvider>(AutoDetectVoiceLanguagePreferenceProvider.Instance);
        services.AddSingleton<VoiceAttemptSnapshotPublisherBridge>();
        services.AddSingleton<IVoiceAttemptSnapshotPublisher>(provider => provider.GetRequiredService<VoiceAttemptSnapshotPublisherBridge>());
        // One gate serves both retry and live-voice priority, so both sides see the same state.
        services.AddSingleton<HistoryRetryPriorityGate>();
        services.AddSingleton<IHistoryRetryPriorityGate>(provider => provider.GetRequiredService<HistoryRetryPriorityGate>());
        services.AddSingleton<IHistoryLiveVoicePriorityGate>(provider => provider.GetRequiredService<HistoryRetryPriorityGate>());

        // DI factories are synchronous, so the async open is waited on here. It runs when the
        // store is first resolved.
        services.AddSingleton(provider => SqliteHistoryStore.OpenAsync(
            Path.Combine(_directory, "History", "history.sqlite"), TimeProvider.System).GetAwaiter().GetResult());
        services.AddSingleton<IHistoryRepository>(provider => provider.GetRequiredService<SqliteHistoryStore>());
        services.AddSingleton<IHistoryAudioStore>(provider => provider.GetRequiredService<SqliteHistoryStore>());
        services.AddSingleton(HistoryCoordinatorOptions.Default);
        // A single HistoryCoordinator takes the PCM, the attempt results and the delivery results,
        // so one history record collects all three.
        services.AddSingleton<HistoryCoordinator>();
        services.AddSingleton<IVoiceCanonicalPcmPublisher>(provider => provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<IVoiceAttemptHistoryPublisher>(provider => provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<IHistoryIngressControl>(provider => provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<ITextDeliveryResultObserver>(provider => provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<HistoryUserOperationGate>();
        services.AddSingleton(HistoryRetryClientOptions.Default);
        services.AddSingleton<IHistoryRetryClient, HistoryRetryClient>();
        services.AddSingleton<IHistoryRetryCoordinator, HistoryRetryCoordinator>();
        // These two registrations build two instances; the class holds no state.
        services.AddSingleton<IHistoryCopyCoordinator, HostOnlyHistoryCommands>();
        services.AddSingleton<IHistoryWavExportCoordinator, HostOnlyHistoryCommands>();
        services.AddSingleton<IHistoryUserService, HistoryUserService>();

        services.AddSingleton(provider => new IslandPresentationCoordinator(provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<VoiceDeliveryPresentationBridge>();
        services.AddSingleton<IVoiceDeliveryPresentationSink>(provider => provider.GetRequiredService<VoiceDeliveryPresentationBridge>());
        services.AddSingleton<VoiceDeliveryResultReporterBridge>();
        services.AddSingleton<ITextDeliveryResultReporter>(provider => provider.GetRequiredService<VoiceDeliveryResultReporterBridge>());
        services.AddSingleton(TextDeliveryOptions.Default);
        services.AddSingleton<TextDeliveryCoordinator>();
        services.AddSingleton<IVoiceFinalTextPublisher>(provider => provider.GetRequiredService<TextDeliveryCoordinator>());

        services.AddSingleton<MembershipSnapshotCache>();
        services.AddSingleton<IMembershipSnapshotCache>(provider => provider.GetRequiredService<MembershipSnapshotCache>());
        services.AddSingleton(provider => new MembershipApiClient(
            Cloud.Client(), Cloud.Sessions, provider.GetRequiredService<IMembershipSnapshotCache>(), CloudFixture.Language));
        services.AddSingleton<IMembershipQuotaStateSource>(provider => provider.GetRequiredService<MembershipApiClient>());
        services.AddSingleton<OnboardingVoiceTutorialCoordinator>();
        services.AddSingleton<IVoiceAttemptTutorialObserver>(provider => provider.GetRequiredService<OnboardingVoiceTutorialCoordinator>());
        services.AddSingleton<VoiceAttemptCoordinator>();
        services.AddSingleton<IVoiceAttemptStateSource>(provider => provider.GetRequiredService<VoiceAttemptCoordinator>());
        return services;
    }

    /// <summary>
    /// What the desktop's hosted services and onboarding do at start: VoiceIslandAttemptAdapter binds the
    /// attempt snapshots to the island and the delivery results to the voice runtime,
    /// KeyboardSubsystemHostedService starts the keyboard subsystem, VoiceAttemptHostedService the voice
    /// runtime; sign-in and completed onboarding make the shortcut eligible, and the shown main window
    /// activates text delivery and voice input.
    /// </summary>
    private async Task StartHostAsync()
    {
        // The bridges are bound before the voice runtime starts, so the snapshots and delivery
        // results it produces from the start have a receiver.
        var voice = _services.GetRequiredService<VoiceAttemptCoordinator>();
        _island = new IslandSnapshots(Presentations);
        _services.GetRequiredService<VoiceAttemptSnapshotPublisherBridge>().Bind(_island);
        _services.GetRequiredService<VoiceDeliveryPresentationBridge>().Bind(_island);
        // Delivery results go back to the voice runtime, which then completes the attempt.
        _services.GetRequiredService<VoiceDeliveryResultReporterBridge>().Bind(voice);
        var eligibility = _services.GetRequiredService<KeyboardRuntimeEligibilityCoordinator>();
        // Start ineligible, as at launch before sign-in and onboarding.
        eligibility.EvaluateInitial(authenticated: false, deviceOnboardingCompleted: false, applicationRunning: true);
        await _services.GetRequiredService<KeyboardSubsystemCoordinator>().StartAsync(CancellationToken.None);
        await voice.StartAsync();
        // Sign in only after the keyboard and voice runtimes run, then lift the two eligibility
        // conditions.
        Account = await Cloud.SignInAsync();
        eligibility.SetAuthenticated(true);
        eligibility.SetDeviceOnboardingCompleted(true);
        // The island presentations are bound to this account; snapshots carry the same account
        // binding.
        Presentations.SetRootContext(true, Account);
        // VoiceRootLifecycleComposite: the first activation of the main root is main generation 1.
        _services.GetRequiredService<TextDeliveryCoordinator>().SetMainState(true, 1);
        voice.SetMainActive(true);
        // The first DictateAsync tap must not arrive before the shortcut can start a toggle.
        await WaitAsync(() => Keyboard.Gate is { CanStartPressToggle: true });
    }

    public async ValueTask DisposeAsync()
    {
        var voice = _services.GetRequiredService<VoiceAttemptCoordinator>();
        // Stop the voice runtime before the keyboard and the services it uses are torn down.
        await voice.QuiesceAsync();
        await voice.CleanupAsync();
        await _services.GetRequiredService<KeyboardSubsystemCoordinator>().StopAsync(CancellationToken.None);
        // Disposing the provider closes the history store and the other services before the cloud
        // they call goes away.
        await _services.DisposeAsync();
        await Cloud.DisposeAsync();
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the directory is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Stands for the island, which the desktop binds to the attempt snapshots and the delivery
    /// presentation: the running attempt is shown on the coordinator, which turns it into the
    /// delivery's result notice.
    /// </summary>
    private sealed class IslandSnapshots(IslandPresentationCoordinator presentations)
        : IVoiceAttemptSnapshotPublisher, IVoiceDeliveryPresentationSink
    {
        public VoiceAttemptSnapshot? Last { get; private set; }
        public IslandSubmissionResult? Delivered { get; private set; }

        public bool TryPublish(VoiceAttemptSnapshot snapshot)
        {
            Last = snapshot;
            // A running attempt, or one that ended with delivery still pending, is shown as
            // delivering. A terminal attempt with nothing pending submits nothing.
            if (snapshot.Phase is not VoiceAttemptPhase.Terminal || snapshot.DeliveryPending)
                presentations.Submit(new IslandPresentationRequest(
                    new(IslandPresentationOwnerKind.Voice, snapshot.AttemptId.Value, snapshot.OwnerGeneration),
                    snapshot.Revision, snapshot.AccountBinding, IslandPresentationPriority.Voice,
                    new IslandProcessingContent(IslandProcessingStage.Delivering), IslandAutoHidePolicy.None));
            // Every snapshot is accepted.
            return true;
        }

        public IslandSubmissionResult RegisterPendingDelivery(VoiceDeliveryResult identity) =>
            presentations.RegisterPendingDelivery(identity);

        public IslandSubmissionResult PublishDeliveryOutcome(VoiceDeliveryPresentationResult result) =>
            Delivered = presentations.PublishDeliveryOutcome(result);
    }

    /// <summary>
    /// The learning observer is a Windows process reading the field through UI Automation; this records the
    /// observations learning opens and opens none.
    /// </summary>
    private sealed class LearningObservations : IDictionaryLearningObserverFactory
    {
        public ConcurrentQueue<DictionaryObservationIdentity> Opened { get; } = new();

        public Task<IDictionaryLearningObserver> OpenAsync(DictionaryObservationIdentity identity, DictionaryLearningTarget target,
            CancellationToken cancellationToken)
        {
            // Record the identity first: the open then fails, so learning never gets an observer.
            Opened.Enqueue(identity);
            return Task.FromException<IDictionaryLearningObserver>(new NotSupportedException());
        }
    }

    /// <summary>The desktop shows auto-added entries on the island; nothing here shows them.</summary>
    private sealed class NoLearningPresentation : IDictionaryLearningPresentationSink
    {
        public bool TryPublishAutoAdded(AuthenticationAccountBinding account, IReadOnlyList<DictionaryAutomaticEntry> entries,
            Func<CancellationToken, Task<DictionaryUndoResult>> undo) => false;
    }

    /// <summary>Copy to the clipboard and the WAV save dialog are the Windows host's; no test here uses them.</summary>
    private sealed class HostOnlyHistoryCommands : IHistoryCopyCoordinator, IHistoryWavExportCoordinator
    {
        public Task<HistoryCommandResult> CopyAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<HistoryCommandResult> ExportAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
