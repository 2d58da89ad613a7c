using Microsoft.Extensions.Hosting;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Joins the voice-attempt runtime to the island: at start it binds the three
/// Application bridges, then turns each published attempt snapshot into the voice presentation
/// and routes the island's Finish, Cancel and Undo buttons back to the attempt, and the terminal
/// notices' sign-in, upgrade and microphone-settings buttons to the app.
/// </summary>
internal sealed partial class VoiceIslandAttemptAdapter : IVoiceAttemptSnapshotPublisher, IIslandActionHandler, IIslandVoiceRecoveryDeadlineHandler, IHostedService
{
    private readonly IslandPresentationCoordinator _presentations;
    private readonly IVoiceAttemptCommands _commands;
    private readonly VoiceAttemptSnapshotPublisherBridge _snapshots;
    private readonly VoiceDeliveryResultReporterBridge _deliveryResults;
    private readonly IVoiceDeliveryResultSink _deliveryResultSink;
    private readonly VoiceDeliveryPresentationBridge _deliveryPresentations;
    private readonly VoiceDeliveryPresentationAdapter _deliveryPresentation;
    private readonly IDesktopWindowController _windows;
    private readonly IAppNavigationService _navigation;
    private readonly ShellExperienceViewModel _shell;
    private readonly ISystemSettingsLauncher _systemSettings;
    private readonly IVoiceRecoveryHistoryReader _historyReader;
    private readonly IHistoryUserService _history;
    private readonly IVoiceRecoveryClipboard _clipboard;
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    /// <summary>
    /// One capability id per action kind, created on first use and checked in HandleAsync. Clearing
    /// it on release makes invocations for an earlier attempt fail that check.
    /// </summary>
    private readonly Dictionary<IslandActionKind, Guid> _capabilities = [];
    private IslandPresentationIdentity? _identity;
    private IslandActionRegistrationLease? _registration;
    private VoiceAttemptId _attemptId;
    /// <summary>
    /// Reset to 0 whenever the identity changes, so a new attempt's first revision is always
    /// accepted.
    /// </summary>
    private long _revision;
    private AuthenticationAccountBinding? _account;
    private IslandPresentationContent? _content;
    // Set once the coordinator has turned this attempt's presentation into its delivery result.
    private bool _deliveryFinalized;

    public VoiceIslandAttemptAdapter(
        IslandPresentationCoordinator presentations,
        IVoiceAttemptCommands commands,
        VoiceAttemptSnapshotPublisherBridge snapshots,
        VoiceDeliveryResultReporterBridge deliveryResults,
        IVoiceDeliveryResultSink deliveryResultSink,
        VoiceDeliveryPresentationBridge deliveryPresentations,
        VoiceDeliveryPresentationAdapter deliveryPresentation,
        IDesktopWindowController windows,
        IAppNavigationService navigation,
        ShellExperienceViewModel shell,
        ISystemSettingsLauncher systemSettings,
        IVoiceRecoveryHistoryReader historyReader,
        IHistoryUserService history,
        IVoiceRecoveryClipboard clipboard,
        TimeProvider timeProvider)
    {
        _presentations = presentations ?? throw new ArgumentNullException(nameof(presentations));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _deliveryResults = deliveryResults ?? throw new ArgumentNullException(nameof(deliveryResults));
        _deliveryResultSink = deliveryResultSink ?? throw new ArgumentNullException(nameof(deliveryResultSink));
        _deliveryPresentations = deliveryPresentations ?? throw new ArgumentNullException(nameof(deliveryPresentations));
        _deliveryPresentation = deliveryPresentation ?? throw new ArgumentNullException(nameof(deliveryPresentation));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _systemSettings = systemSettings ?? throw new ArgumentNullException(nameof(systemSettings));
        _historyReader = historyReader ?? throw new ArgumentNullException(nameof(historyReader));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Binds before the voice runtime starts (it is registered ahead of it), so no snapshot or
    /// delivery result is dropped by an unbound bridge.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _snapshots.Bind(this);
        _deliveryResults.Bind(_deliveryResultSink);
        _deliveryPresentations.Bind(_deliveryPresentation);
        // Subscribed after the bridges are bound. StopAsync unsubscribes before releasing the
        // presentation.
        _deliveryPresentation.Finalized += OnDeliveryFinalized;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _deliveryPresentation.Finalized -= OnDeliveryFinalized;
        lock (_sync)
            ReleaseLocked();
        return Task.CompletedTask;
    }

    public bool TryPublish(VoiceAttemptSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_sync)
        {
            var identity = new IslandPresentationIdentity(
                IslandPresentationOwnerKind.Voice, snapshot.AttemptId.Value, snapshot.OwnerGeneration);
            // A new attempt id or owner generation releases the previous registration,
            // capabilities and recovery before the new identity is adopted.
            if (_identity != identity)
            {
                ReleaseLocked();
                _identity = identity;
                _attemptId = snapshot.AttemptId;
            }

            // The account and final text are kept even from snapshots that the checks below drop.
            _account = snapshot.AccountBinding;
            if (snapshot.Outcome is VoiceAttemptCompleted completed)
                _finalText = completed.FinalText;
            // The coordinator owns the delivered notice and its auto-hide, and the presenter the
            // recovery card; later snapshots leave them.
            if (_deliveryFinalized || _recovery is not null)
                return true;

            // Snapshots may arrive out of order; an older revision changes nothing.
            if (snapshot.Revision < _revision)
                return false;
            // An equal revision passes through; the coordinator's Duplicate result still counts as
            // success.
            _revision = snapshot.Revision;
            // A dismissed presentation yields no content, which leads to a withdrawal below.
            var content = snapshot.PresentationDismissed ? null : ContentFor(snapshot);
            if (content is null)
            {
                // Null content outside the terminal phase and without dismissal leaves the current
                // presentation in place, as in cancellation recovery with a blank preview.
                if (snapshot.Phase is VoiceAttemptPhase.Terminal || snapshot.PresentationDismissed)
                    _presentations.Withdraw(identity, snapshot.Revision);
                return true;
            }

            var actions = ActionsFor(snapshot, content);
            // A failure whose notice offers no action of its own shows the presenter's recovery
            // card instead, following history as after a delivery; outcomes the presenter gives
            // no card (no speech, cancelled transcription, denied access) keep the notice.
            if (content is IslandTerminalContent && actions.Count == 0)
            {
                // A presenter that offers no card is disposed, and the notice is submitted as
                // usual.
                var recovery = new VoiceRecoveryPresenter(snapshot.Outcome, timeProvider: _timeProvider);
                if (recovery.CurrentPresentation is VoiceRecoveryDesiredPresentation)
                {
                    StartRecoveryLocked(recovery, snapshot.AccountBinding, snapshot.Revision);
                    // Not awaited; TryPublish must return while still holding the lock.
                    _ = FollowHistoryAsync(recovery);
                    return true;
                }
                recovery.Dispose();
            }

            // If registration fails, the content is still shown, but without buttons.
            if (actions.Count > 0 && !EnsureRegisteredLocked(identity))
                actions.Clear();

            // Stored before submitting, so HandleAsync routes buttons by what was last shown.
            _content = content;
            var result = _presentations.Submit(new IslandPresentationRequest(
                identity,
                snapshot.Revision,
                snapshot.AccountBinding,
                IslandPresentationPriority.Voice,
                content,
                AutoHideFor(content),
                actions));
            // Any other submission kind reports the snapshot as not published.
            return result.Kind is IslandSubmissionKind.Accepted or IslandSubmissionKind.Updated
                or IslandSubmissionKind.Duplicate or IslandSubmissionKind.Replaced;
        }
    }

    public async ValueTask HandleAsync(IslandActionInvocation invocation, CancellationToken registrationLifetimeCancellation)
    {
        VoiceAttemptId attemptId;
        VoiceRecoveryPresenter? recovery;
        bool terminal;
        lock (_sync)
        {
            // Ignores invocations for another identity, or those whose capability id is not the
            // current one for that kind.
            if (_identity != invocation.PresentationIdentity ||
                !_capabilities.TryGetValue(invocation.Kind, out var capability) || capability != invocation.CapabilityId)
                return;
            attemptId = _attemptId;
            recovery = _recovery;
            // State is copied under the lock; every await below runs outside it.
            terminal = _content is IslandTerminalContent;
        }

        // A live recovery card handles the buttons ahead of the notice or the attempt commands.
        if (recovery is not null)
        {
            await HandleRecoveryAsync(recovery, invocation.Kind, registrationLifetimeCancellation).ConfigureAwait(false);
            return;
        }

        if (terminal)
        {
            await HandleTerminalAsync(invocation.Kind, registrationLifetimeCancellation).ConfigureAwait(false);
            return;
        }

        // The command results are discarded, and kinds other than these three do nothing.
        _ = invocation.Kind switch
        {
            IslandActionKind.Finish => await _commands.RequestFinishAsync(attemptId, registrationLifetimeCancellation).ConfigureAwait(false),
            IslandActionKind.Cancel => await _commands.RequestCancelAsync(attemptId, registrationLifetimeCancellation).ConfigureAwait(false),
            IslandActionKind.Undo => await _commands.RequestUndoAsync(attemptId, registrationLifetimeCancellation).ConfigureAwait(false),
            _ => false
        };
    }

    /// <summary>
    /// Sign-in shows the main window, Upgrade its upgrade surface, Open Settings the microphone
    /// privacy settings; the island's button calls these on the UI thread, before any await. Close
    /// withdraws the notice; the quota notice's Cancel was dismissed by the coordinator already.
    /// </summary>
    private async Task HandleTerminalAsync(IslandActionKind kind, CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case IslandActionKind.GoToLogin:
                _windows.ShowMainWindow();
                break;
            case IslandActionKind.Upgrade:
                _windows.ShowMainWindow();
                await _shell.OpenUpgradeCommand.ExecuteAsync("quota");
                break;
            case IslandActionKind.OpenSettings:
                await _systemSettings.OpenAsync(SettingsDestination.MicrophonePrivacy, cancellationToken).ConfigureAwait(false);
                break;
            case IslandActionKind.Close:
                Withdraw();
                break;
        }
    }

    private void Withdraw()
    {
        lock (_sync)
        {
            if (_identity is { } identity)
                _presentations.Withdraw(identity, Math.Max(_revision, _recoveryRevision));
        }
    }

    private bool EnsureRegisteredLocked(IslandPresentationIdentity identity)
    {
        // Registers once per identity. A null lease counts as failure, and the next snapshot that
        // needs buttons tries again.
        if (_registration is null)
            _registration = _presentations.RegisterActionHandler(identity, this).Lease;
        return _registration is not null;
    }

    private IslandActionRequest ActionRequest(IslandActionKind kind)
    {
        // The id stays stable per kind while the identity lasts, so buttons resubmitted on later
        // revisions keep matching.
        if (!_capabilities.TryGetValue(kind, out var capability))
            _capabilities[kind] = capability = Guid.NewGuid();
        return new IslandActionRequest(capability, kind);
    }

    private List<IslandActionRequest> ActionsFor(VoiceAttemptSnapshot snapshot, IslandPresentationContent content)
    {
        var actions = new List<IslandActionRequest>();
        void Add(IslandActionKind kind, bool allowed)
        {
            if (allowed)
                actions.Add(ActionRequest(kind));
        }

        if (content is IslandListeningContent or IslandRecordingTranscriptContent)
        {
            Add(IslandActionKind.Cancel, snapshot.CanCancel);
            Add(IslandActionKind.Finish, snapshot.CanFinish);
        }
        else if (content is IslandCancellationRecoveryContent)
        {
            Add(IslandActionKind.Undo, snapshot.CanUndo);
        }
        else if (content is IslandTerminalContent { State: var state })
        {
            Add(IslandActionKind.GoToLogin, state is IslandTerminalState.AuthenticationRequired);
            // The quota notice offers both Cancel and Upgrade.
            Add(IslandActionKind.Cancel, state is IslandTerminalState.QuotaExceeded);
            Add(IslandActionKind.Upgrade, state is IslandTerminalState.QuotaExceeded);
            Add(IslandActionKind.Close, state is IslandTerminalState.MicrophoneDenied);
            Add(IslandActionKind.OpenSettings, state is IslandTerminalState.MicrophoneDenied);
        }

        return actions;
    }

    private static IslandPresentationContent? ContentFor(VoiceAttemptSnapshot snapshot)
    {
        // NaN or infinity becomes 0, and finite levels are clamped; for example 1.4 becomes 1 and
        // -0.2 becomes 0.
        var level = double.IsFinite(snapshot.NormalizedVoiceLevel) ? Math.Clamp(snapshot.NormalizedVoiceLevel, 0, 1) : 0;
        return snapshot.Phase switch
        {
            VoiceAttemptPhase.Starting or VoiceAttemptPhase.Listening or VoiceAttemptPhase.Priming or
                VoiceAttemptPhase.Recording or VoiceAttemptPhase.RecordingCandidate or VoiceAttemptPhase.RecordingHold =>
                string.IsNullOrWhiteSpace(snapshot.PreviewText)
                    ? new IslandListeningContent(level, snapshot.CanFinish)
                    : new IslandRecordingTranscriptContent(snapshot.PreviewText, level, snapshot.CanFinish),
            VoiceAttemptPhase.Processing or VoiceAttemptPhase.Finishing or VoiceAttemptPhase.Stopping or
                VoiceAttemptPhase.EndingCapture or VoiceAttemptPhase.EndingActionCapture =>
                new IslandProcessingContent(snapshot.DeliveryPending ? IslandProcessingStage.Delivering : IslandProcessingStage.Rewriting),
            VoiceAttemptPhase.CancellationRecovery when !string.IsNullOrWhiteSpace(snapshot.PreviewText) =>
                new IslandCancellationRecoveryContent(snapshot.PreviewText),
            VoiceAttemptPhase.Terminal => TerminalContentFor(snapshot),
            _ => null
        };
    }

    /// <summary>
    /// A completed attempt stays in processing while its text is delivered; the coordinator
    /// finalizes it from the delivery outcome. Cancelled or superseded attempts leave the island.
    /// </summary>
    private static IslandPresentationContent? TerminalContentFor(VoiceAttemptSnapshot snapshot) => snapshot.Outcome switch
    {
        VoiceAttemptCompleted when snapshot.DeliveryPending => new IslandProcessingContent(IslandProcessingStage.Delivering),
        VoiceAttemptCompleted => null,
        VoiceAttemptCancelled => null,
        VoiceAttemptMicrophoneUnavailable microphone => new IslandTerminalContent(microphone.Reason switch
        {
            VoiceMicrophoneUnavailableReason.AccessDenied => IslandTerminalState.MicrophoneDenied,
            VoiceMicrophoneUnavailableReason.NoDevice => IslandTerminalState.NoMicrophoneDetected,
            _ => IslandTerminalState.MicrophoneUnavailable
        }),
        VoiceAttemptFailed failed => failed.Reason switch
        {
            VoiceAttemptFailureReason.AuthenticationRequired => new IslandTerminalContent(IslandTerminalState.AuthenticationRequired),
            VoiceAttemptFailureReason.MembershipQuotaExceeded => new IslandTerminalContent(IslandTerminalState.QuotaExceeded),
            VoiceAttemptFailureReason.StreamFailed => new IslandTerminalContent(IslandTerminalState.StreamFailed),
            VoiceAttemptFailureReason.TranscriptionFinishTimeout => new IslandTerminalContent(IslandTerminalState.TranscriptionTimedOut),
            VoiceAttemptFailureReason.TranscriptionRewriteFailed => new IslandTerminalContent(IslandTerminalState.RewriteServiceError),
            VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup => new IslandTerminalContent(IslandTerminalState.NoAudioInput),
            VoiceAttemptFailureReason.NoAccurateSpeechStarted or VoiceAttemptFailureReason.NoSpeech =>
                new IslandTerminalContent(IslandTerminalState.EmptyTranscript),
            VoiceAttemptFailureReason.AudioChanged => new IslandTerminalContent(IslandTerminalState.MicrophoneUnavailable),
            VoiceAttemptFailureReason.TranscriptionCancelled or VoiceAttemptFailureReason.SessionSuperseded => null,
            _ => new IslandTerminalContent(IslandTerminalState.Error)
        },
        _ => null
    };

    /// <summary>The auto-hide policy the coordinator expects for each kind of voice content.</summary>
    private static IslandAutoHidePolicy AutoHideFor(IslandPresentationContent content) => content switch
    {
        IslandCompletedContent => IslandAutoHidePolicy.Completed,
        IslandTerminalContent { State: IslandTerminalState.EmptyTranscript or IslandTerminalState.ActivationRaceSuppressed
            or IslandTerminalState.CopiedToClipboard or IslandTerminalState.QuotaExceeded } => IslandAutoHidePolicy.None,
        IslandTerminalContent => IslandAutoHidePolicy.OrdinaryTerminal,
        _ => IslandAutoHidePolicy.None
    };

    private void ReleaseLocked()
    {
        // Disposing the lease ends action routing for the old identity before its state is
        // cleared.
        _registration?.Dispose();
        _registration = null;
        _identity = null;
        _capabilities.Clear();
        _revision = 0;
        _content = null;
        _deliveryFinalized = false;
        _finalText = null;
        ReleaseRecoveryLocked();
    }
}
