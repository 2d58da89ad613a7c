/*
 * Projects snapshots from an onboarding coordinator onto bindable state for the
 * privacy-permission, microphone-test and shortcut-binding steps, and turns user commands back
 * into coordinator calls. ApplySnapshot is the main entry point. It stores the snapshot, maps
 * readiness to the privacy and microphone displays, starts or stops the microphone level meter,
 * projects the saved shortcut and any capture session, and then refreshes CanExecute and recovery
 * notifications. The shortcut dialog keeps local request flags (open, reset-to-default, start,
 * commit) that outlive single snapshots and are cleared only when a later snapshot shows the
 * coordinator has settled. A DispatcherTimer polls the preview meter and animates 14 level bars
 * with hysteresis, and analytics pair page_shown and page_finished events around a per-page
 * session id.
 */
using System.Collections.ObjectModel;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Mivatro.Desktop;

internal sealed partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Levels at or below this count as silence: CalculateMicrophoneLevelBars returns 0 for them,
    /// and MicrophoneLevelThreshold never returns anything lower.
    /// </summary>
    private const double MicrophoneMinimumVisibleLevel = 0.045d;
    /// <summary>
    /// Level that fills all 14 bars. For example, 0.21 normalizes to 0.5; 0.5^0.95 ≈ 0.518, and
    /// 0.518 × 14 ≈ 7.25, which floors to 7 bars.
    /// </summary>
    private const double MicrophoneVisualFullScaleLevel = 0.42d;
    /// <summary>
    /// Margin added to the next bar's threshold before growing and subtracted from the current
    /// bar's threshold before shrinking, so a level hovering on a boundary does not make the bar
    /// count flicker.
    /// </summary>
    private const double MicrophoneLevelHysteresis = 0.030d;
    /// <summary>
    /// Number of consecutive timer ticks (about 110 ms at the 55 ms interval) that the same lower
    /// bar count must persist before it is committed.
    /// </summary>
    private const int MicrophoneReleaseHoldTicks = 2;
    /// <summary>
    /// Largest rise of the displayed bar count per tick; see OnMicrophoneLevelTimerTick.
    /// </summary>
    private const int MicrophoneAttackBarStep = 4;
    /// <summary>
    /// Largest fall per tick. It is smaller than the attack step, so the bars decay more slowly
    /// than they rise.
    /// </summary>
    private const int MicrophoneReleaseBarStep = 2;

    /// <summary>
    /// Owns the flow state. Every command forwards to it, and the results come back only through
    /// later ApplySnapshot calls.
    /// </summary>
    private readonly IOnboardingCoordinator _coordinator;
    private readonly IKeyboardBindingDisplayService _keyboardDisplay;
    /// <summary>
    /// Optional. When null, UpdateMicrophoneLevelMeter always stops the meter and the tick handler
    /// returns immediately.
    /// </summary>
    private readonly IOnboardingMicrophonePreviewMeter? _microphonePreviewMeter;
    /// <summary>
    /// Started by UpdateMicrophoneLevelMeter and stopped by StopMicrophoneLevelMeter. Each tick
    /// reads the meter level on the dispatcher thread.
    /// </summary>
    private readonly DispatcherTimer _microphoneLevelTimer;
    /// <summary>
    /// Last snapshot given to ApplySnapshot. It is null before the first snapshot and after
    /// ClearProjection; every recovery-action check then reports false.
    /// </summary>
    private OnboardingFlowSnapshot? _snapshot;
    private readonly IOnboardingAnalytics? _analytics;
    /// <summary>
    /// The analytics page currently open: its step, a random page session id, its start instant and
    /// the context frozen when it was shown. It is non-null between page_shown and page_finished.
    /// </summary>
    private (
        OnboardingStep Step,
        string PageSessionId,
        AnalyticsInstant StartedAt,
        Mivatro.Application.AnalyticsContext? Context
    )? _analyticsPage;
    /// <summary>
    /// End reason for the next page_finished event. When set, it takes precedence over the reason
    /// passed to NotifyAnalyticsVisible, and it is cleared once the page closes.
    /// </summary>
    private string? _analyticsPageEnd;
    /// <summary>
    /// Trigger mode copied from the binding set in ApplyKeyboard. It has no generated property, so
    /// ApplyKeyboard raises change events for every text derived from it.
    /// </summary>
    private VoiceShortcutTriggerMode _shortcutTriggerMode;
    /// <summary>
    /// The user's request to keep the dialog open. It persists across snapshots, and
    /// IsShortcutDialogOpen is recomputed from it and the Binding step on every ApplySnapshot.
    /// </summary>
    private bool _shortcutDialogRequestedOpen;
    /// <summary>
    /// Set by the reset command. The dialog then shows the default binding, and confirming calls
    /// ResetKeyboardSettingsAsync instead of ConfirmCaptureAsync.
    /// </summary>
    private bool _shortcutCaptureResetToDefault;
    /// <summary>
    /// True while a confirm or reset is being committed. It blocks closing the dialog, and it is
    /// cleared either by a non-accepted result or by a snapshot with no capture session that is not
    /// busy.
    /// </summary>
    private bool _shortcutCaptureCommitRequested;
    /// <summary>
    /// True from the moment StartCaptureAsync is called until a snapshot shows the capture session
    /// or an idle coordinator. While set, closing the dialog also cancels the keyboard session.
    /// </summary>
    private bool _shortcutCaptureStartRequested;
    /// <summary>
    /// Bar count that the displayed count animates toward. It only changes together with the stable
    /// count, through CommitStableTargetMicrophoneLevelBars.
    /// </summary>
    private int _targetMicrophoneLevelBars;
    /// <summary>
    /// Last bar count accepted by the hysteresis rules; new candidates are compared against it.
    /// </summary>
    private int _stableTargetMicrophoneLevelBars;
    /// <summary>
    /// A lower bar count waiting to be committed, paired with the number of consecutive ticks it
    /// has been seen.
    /// </summary>
    private int? _releaseCandidateMicrophoneLevelBars;
    private int _releaseCandidateTicks;
    /// <summary>
    /// Request last applied to the meter. When a new request compares unequal to it, the bars
    /// restart from zero.
    /// </summary>
    private OnboardingMicrophonePreviewRequest? _displayedMicrophoneRequest;

    /// <summary>
    /// Requires the coordinator and the display service; the preview meter and analytics may be
    /// absent. Creates the timer and the fixed set of bar objects once for the lifetime of the view
    /// model.
    /// </summary>
    public OnboardingViewModel(
        IOnboardingCoordinator coordinator,
        IKeyboardBindingDisplayService keyboardDisplay,
        IDesktopWindowController windowController,
        IOnboardingMicrophonePreviewMeter? microphonePreviewMeter = null,
        IOnboardingAnalytics? analytics = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _keyboardDisplay = keyboardDisplay ?? throw new ArgumentNullException(nameof(keyboardDisplay));
        ArgumentNullException.ThrowIfNull(windowController);
        _microphonePreviewMeter = microphonePreviewMeter;
        _analytics = analytics;
        // The 55 ms interval is also the unit for MicrophoneReleaseHoldTicks and for the attack
        // and release steps.
        _microphoneLevelTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(55)
        };
        _microphoneLevelTimer.Tick += OnMicrophoneLevelTimerTick;
        // The 14 bars must match the literal 14 in CalculateMicrophoneLevelBars and
        // MicrophoneLevelThreshold; SetActiveMicrophoneLevelBars clamps to this count.
        for (var index = 0; index < 14; index++)
        {
            MicrophoneLevelBars.Add(new OnboardingMicrophoneLevelBar());
        }
    }

    /// <summary>
    /// Copied from the snapshot on every ApplySnapshot. The step gates each continue command and
    /// trigger-mode selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AllowMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(ContinuePrivacyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ContinueMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(ContinueShortcutCommand))]
    [NotifyPropertyChangedFor(nameof(CanSelectShortcutTriggerMode))]
    public partial OnboardingStep Step { get; set; }

    /// <summary>
    /// Set by ApplyReadiness or ApplyReadinessSnapshot. Allowed enables continuing, while
    /// NeedsPermission or Denied enables the allow command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrivacyStatusText))]
    [NotifyCanExecuteChangedFor(nameof(ContinuePrivacyCommand))]
    [NotifyCanExecuteChangedFor(nameof(AllowMicrophoneCommand))]
    public partial OnboardingPrivacyDisplay PrivacyDisplay { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueMicrophoneCommand))]
    public partial OnboardingMicrophoneDisplay MicrophoneDisplay { get; set; }

    /// <summary>
    /// True only when access is not observed because a device must be chosen and at least one
    /// active capture device exists.
    /// </summary>
    [ObservableProperty] public partial bool CanSelectMicrophoneCandidate { get; set; }
    /// <summary>
    /// Turned on in ApplyReadiness when the snapshot offers OpenPrivacySettings, and turned off
    /// only by ResetReadinessProjection. AllowMicrophoneAsync tries it first.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenPrivacySettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AllowMicrophoneCommand))]
    public partial bool CanOpenPrivacySettings { get; set; }
    /// <summary>
    /// Turned on the same way for OpenSoundSettings. AllowMicrophoneAsync tries it second.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenSoundSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AllowMicrophoneCommand))]
    public partial bool CanOpenSoundSettings { get; set; }
    /// <summary>
    /// True when the blocker reports that opening privacy or sound settings failed. It switches
    /// MicrophoneFailedText to the generic error text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicrophoneFailedText))]
    [NotifyPropertyChangedFor(nameof(PrivacyDeniedText))]
    public partial bool IsSettingsLaunchFailed { get; set; }
    /// <summary>
    /// Derived from the tutorial phase, capture progress and blocker in ApplyKeyboard; Pressed
    /// drives IsShortcutPressed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueShortcutCommand))]
    [NotifyPropertyChangedFor(nameof(IsShortcutPressed))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialCardPromptText))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialStatusText))]
    public partial OnboardingShortcutDisplay ShortcutDisplay { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialCardPromptText))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialStatusText))]
    public partial OnboardingVoiceTutorialFailureKind? ShortcutTutorialFailure { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialDisplay))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialStatusText))]
    public partial OnboardingVoiceTutorialPhase ShortcutTutorialPhase { get; set; }

    /// <summary>
    /// Resolved from Devices by id in ApplyReadinessSnapshot. When null, the test command falls
    /// back to a Retry recovery.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestMicrophoneCommand))]
    public partial MicrophoneDevice? SelectedDevice { get; set; }
    /// <summary>
    /// Number of lit bars. SetActiveMicrophoneLevelBars keeps it within 0 and the bar count.
    /// </summary>
    [ObservableProperty] public partial int ActiveMicrophoneLevelBars { get; set; }

    /// <summary>
    /// Localized display of the frozen or trusted binding. It is null when the snapshot has
    /// neither, and most shortcut texts then fall back to empty or an invalid prompt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFunctionShortcut))]
    [NotifyPropertyChangedFor(nameof(ShortcutHeroGroupWidth))]
    [NotifyPropertyChangedFor(nameof(ShortcutHeroKeyParts))]
    [NotifyPropertyChangedFor(nameof(ShortcutInstructionSegments))]
    [NotifyPropertyChangedFor(nameof(ShortcutRecommendationText))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialEditorPlaceholderText))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialCardPromptText))]
    [NotifyPropertyChangedFor(nameof(ShortcutTutorialStatusText))]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureKeyParts))]
    [NotifyPropertyChangedFor(nameof(ShortcutCapturePromptVisible))]
    [NotifyPropertyChangedFor(nameof(CanResetShortcutCapture))]
    public partial KeyboardBindingDisplay? Shortcut { get; set; }
    /// <summary>
    /// Non-null only when the snapshot blocker belongs to Stage4. Any non-blank value marks the
    /// capture as invalid and disables confirming.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureInvalid))]
    [NotifyPropertyChangedFor(nameof(HasShortcutCaptureWarning))]
    [NotifyPropertyChangedFor(nameof(ShortcutCapturePromptVisible))]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureFeedbackText))]
    [NotifyPropertyChangedFor(nameof(CanResetShortcutCapture))]
    public partial string? ShortcutError { get; set; }
    [ObservableProperty] public partial int ShortcutTutorialEditorTextRevision { get; set; }
    [ObservableProperty] public partial string ShortcutTutorialEditorText { get; set; } = string.Empty;

    /// <summary>
    /// Mirrors snapshot.IsBusy. Most commands are disabled while it is true; ContinueShortcut,
    /// OpenShortcutDialog and CloseShortcutDialog do not check it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinuePrivacyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ContinueMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(ContinueShortcutCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPrivacySettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSoundSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryPrivacyCommand))]
    [NotifyCanExecuteChangedFor(nameof(AllowMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeMicrophoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(BeginShortcutCaptureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetShortcutCaptureCommand))]
    [NotifyPropertyChangedFor(nameof(CanResetShortcutCapture))]
    [NotifyCanExecuteChangedFor(nameof(OpenShortcutDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecoverCommand))]
    [NotifyPropertyChangedFor(nameof(CanSelectShortcutTriggerMode))]
    public partial bool IsBusy { get; set; }
    /// <summary>
    /// Recomputed in ApplySnapshot; OpenShortcutDialog and the close paths set it directly between
    /// snapshots.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenShortcutDialogCommand))]
    [NotifyPropertyChangedFor(nameof(CanResetShortcutCapture))]
    [NotifyCanExecuteChangedFor(nameof(BeginShortcutCaptureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetShortcutCaptureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmShortcutDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseShortcutDialogCommand))]
    [NotifyPropertyChangedFor(nameof(CanSelectShortcutTriggerMode))]
    public partial bool IsShortcutDialogOpen { get; set; }
    /// <summary>
    /// True when there is something to confirm, such as a confirmable candidate, a pending reset to
    /// default, or no capture session in an idle dialog.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmShortcutDialogCommand))]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureFeedbackText))]
    [NotifyPropertyChangedFor(nameof(ShortcutCapturePromptVisible))]
    public partial bool CanChangeShortcutCapture { get; set; }
    /// <summary>
    /// Text shown in the recorder. When it is blank, ShortcutCaptureKeyParts falls back to the
    /// saved shortcut's display name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureKeyParts))]
    [NotifyPropertyChangedFor(nameof(ShortcutCapturePromptVisible))]
    public partial string ShortcutCaptureDisplayText { get; set; } = string.Empty;
    /// <summary>
    /// Null whenever no capture-binding session is active; otherwise it is copied from
    /// snapshot.KeyboardProgress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BeginShortcutCaptureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetShortcutCaptureCommand))]
    [NotifyPropertyChangedFor(nameof(IsShortcutCaptureListening))]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureInvalid))]
    [NotifyPropertyChangedFor(nameof(HasShortcutCaptureWarning))]
    [NotifyPropertyChangedFor(nameof(ShortcutCapturePromptVisible))]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureFeedbackText))]
    [NotifyPropertyChangedFor(nameof(CanResetShortcutCapture))]
    public partial KeyboardSessionProgressKind? ShortcutCaptureProgress { get; set; }
    /// <summary>
    /// Backing field for the generated ShortcutCaptureWarnings property. It holds either the saved
    /// binding's warnings or the current candidate's.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortcutCaptureWarningText))]
    [NotifyPropertyChangedFor(nameof(HasShortcutCaptureWarning))]
    private IReadOnlyList<ShortcutWarningCode> _shortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
    /// <summary>
    /// Devices are kept in step with the snapshot's active devices, and entries for devices that
    /// stay active are reused rather than replaced.
    /// </summary>
    public ObservableCollection<MicrophoneDevice> Devices { get; } = [];
    public ObservableCollection<OnboardingMicrophoneLevelBar> MicrophoneLevelBars { get; } = [];

    public string CancelText => MivatroStrings.Common.Action.Cancel;
    public string ChangeMicrophoneText => MivatroStrings.App.Desktop.Onboarding.ChangeMicrophone;
    public string ChangeText => MivatroStrings.App.Desktop.Onboarding.Change;
    public string CloseText => MivatroStrings.Common.Action.Close;
    public string ConfirmActionText => MivatroStrings.App.Desktop.Onboarding.YesContinue;
    public string ContinueText => MivatroStrings.Common.Action.Continue_;
    /// <summary>
    /// Binds tighter than it reads: the step test is evaluated first. The result is true on Binding
    /// or Completing when the snapshot offers any exposed recovery action; on Binding, Retry alone
    /// does not count.
    /// </summary>
    public bool HasShortcutRecovery => Step is OnboardingStep.Binding or OnboardingStep.Completing &&
                                       _snapshot?.RecoveryActions.Any(action =>
                                           IsExposedRecoveryAction(action) &&
                                           (Step != OnboardingStep.Binding ||
                                            action != OnboardingRecoveryAction.Retry)) == true;
    public bool CanResetKeyboardSettings => HasRecoveryAction(OnboardingRecoveryAction.KeyboardReset);
    public bool CanRestartKeyboardListener => HasRecoveryAction(OnboardingRecoveryAction.KeyboardRestart);
    /// <summary>
    /// Excludes the Binding step for the same reason HasShortcutRecovery ignores Retry there.
    /// </summary>
    public bool CanRetry => Step != OnboardingStep.Binding && HasRecoveryAction(OnboardingRecoveryAction.Retry);
    public bool IsCompleting => Step == OnboardingStep.Completing;
    /// <summary>
    /// Compares the keycap text with "Fn" ignoring case; a null Shortcut gives false.
    /// </summary>
    public bool IsFunctionShortcut =>
        string.Equals(Shortcut?.KeycapText, "Fn", StringComparison.OrdinalIgnoreCase);
    public bool IsShortcutPressed => ShortcutDisplay == OnboardingShortcutDisplay.Pressed;
    /// <summary>
    /// Capturing and Conflicting count as listening, so Begin stays disabled and reset stays hidden
    /// until the session settles.
    /// </summary>
    public bool IsShortcutCaptureListening =>
        ShortcutCaptureProgress is KeyboardSessionProgressKind.Listening or KeyboardSessionProgressKind.Capturing or
            KeyboardSessionProgressKind.Conflicting;
    public bool ShortcutCaptureInvalid =>
        ShortcutCaptureProgress == KeyboardSessionProgressKind.Invalid || !string.IsNullOrWhiteSpace(ShortcutError);
    /// <summary>
    /// The prompt also shows when there are no key parts to render, for example with no saved
    /// shortcut and empty capture text.
    /// </summary>
    public bool ShortcutCapturePromptVisible =>
        IsShortcutCaptureListening || ShortcutCaptureInvalid || ShortcutCaptureKeyParts.Count == 0;
    /// <summary>
    /// Reset is offered only in an open, idle dialog with no listening session, no invalid state
    /// and a saved shortcut to replace.
    /// </summary>
    public bool CanResetShortcutCapture =>
        IsShortcutDialogOpen && !IsBusy && !IsShortcutCaptureListening && !ShortcutCaptureInvalid &&
        Shortcut is not null;
    public string MicrophoneDescriptionText => MivatroStrings.App.Desktop.Onboarding.MicrophoneTestDescription;
    /// <summary>
    /// Switches to the generic error text when launching a settings page failed; otherwise it
    /// reports the microphone as unavailable.
    /// </summary>
    public string MicrophoneFailedText => IsSettingsLaunchFailed
        ? MivatroStrings.App.Desktop.VoiceIsland.Error
        : MivatroStrings.App.Desktop.VoiceIsland.MicrophoneUnavailable;
    public string MicrophoneQuestionText => MivatroStrings.App.Desktop.Onboarding.MicrophoneTestQuestion;
    public string MicrophoneTitleText => MivatroStrings.App.Desktop.Onboarding.MicrophoneTestTitle;
    public string OpenSettingsText => MivatroStrings.App.Desktop.VoiceIsland.OpenSystemSettings;
    public string AllowText => MivatroStrings.App.Desktop.Onboarding.Allow;
    public string PrivacyAllowedText => MivatroStrings.App.Desktop.Onboarding.AccessObtained;
    public string PrivacyDeniedText => MivatroStrings.Common.Error.AudioPermissionDenied;
    public string PrivacyMicrophoneText => MivatroStrings.App.Desktop.Onboarding.MicrophonePermissionTitle;
    /// <summary>
    /// Only the Checking and NeedsPermission displays have a status line; every other display shows
    /// an empty string.
    /// </summary>
    public string PrivacyStatusText => PrivacyDisplay switch
    {
        OnboardingPrivacyDisplay.Checking => MivatroStrings.App.Desktop.Onboarding.AccessibilityWaitingAuthorization,
        OnboardingPrivacyDisplay.NeedsPermission => MivatroStrings.App.Desktop.VoiceIsland.MicrophoneRequired,
        _ => string.Empty
    };
    public string PrivacyTitleText => MivatroStrings.App.Desktop.Onboarding.SetupTitle;
    public string PrivacyUnavailableText => MivatroStrings.App.Desktop.VoiceIsland.Error;
    public string RetryText => MivatroStrings.Common.Action.Retry;
    public string ResetKeyboardText => MivatroStrings.App.Desktop.Onboarding.ChangeKeyboardShortcut;
    public string RestartKeyboardText => MivatroStrings.Common.Action.Retry;
    public string ShortcutChangeText => MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialChangeKey;
    public string ShortcutDialogInstructionText => MivatroStrings.App.Desktop.Onboarding.VoiceInputShortcutInstruction;
    public string ShortcutDialogTitleText => MivatroStrings.App.Desktop.Onboarding.ChangeKeyboardShortcut;
    public string ShortcutCapturePromptText =>
        WindowsShortcutPromptLocalizer.CapturePrompt(UiCultureState.CurrentUICulture);
    public string ShortcutResetText => MivatroStrings.App.Desktop.Onboarding.ChangeKey;
    /// <summary>
    /// Precedence order: an explicit error, then the invalid prompt, then the capture prompt. The
    /// listening branch and the final branch produce the same capture prompt.
    /// </summary>
    public string ShortcutCaptureFeedbackText => ShortcutError is { } error
        ? error
        : ShortcutCaptureInvalid
            ? WindowsShortcutPromptLocalizer.InvalidPrompt(UiCultureState.CurrentUICulture)
            : IsShortcutCaptureListening
                ? WindowsShortcutPromptLocalizer.CapturePrompt(UiCultureState.CurrentUICulture)
                : ShortcutCapturePromptText;
    /// <summary>
    /// Warnings are hidden while the capture is invalid, so only the invalid feedback is shown.
    /// </summary>
    public bool HasShortcutCaptureWarning => !ShortcutCaptureInvalid && ShortcutCaptureWarnings.Count > 0;
    public string ShortcutCaptureWarningText =>
        WindowsShortcutWarningLocalizer.Localize(ShortcutCaptureWarnings, UiCultureState.CurrentUICulture);
    public string ShortcutExternalKeyboardUnavailableText =>
        MivatroStrings.App.Desktop.Onboarding.ExternalKeyboardUnavailable;
    /// <summary>
    /// Uses the wider 306 group when the saved shortcut splits into more than one key cap, for
    /// example a combination with "+".
    /// </summary>
    public double ShortcutHeroGroupWidth => ShortcutHeroKeyParts.Count > 1 ? 306d : 240d;
    public IReadOnlyList<OnboardingShortcutKeyPart> ShortcutHeroKeyParts =>
        CreateShortcutHeroKeyParts(Shortcut);
    /// <summary>
    /// Uses the capture text while one is set, otherwise the saved shortcut's display name. Both go
    /// through the same "+" splitting.
    /// </summary>
    public IReadOnlyList<OnboardingShortcutKeyPart> ShortcutCaptureKeyParts =>
        CreateShortcutKeyParts(string.IsNullOrWhiteSpace(ShortcutCaptureDisplayText) ? Shortcut?.DisplayName : ShortcutCaptureDisplayText);
    /// <summary>
    /// Builds the prefix title, one key-cap segment per key, and then the suffix words. The suffix
    /// depends on whether the mode is hold-to-talk.
    /// </summary>
    public IReadOnlyList<OnboardingShortcutInstructionSegment> ShortcutInstructionSegments =>
        CreateShortcutInstructionSegments(
            ShortcutTriggerModeTitle,
            _shortcutTriggerMode == VoiceShortcutTriggerMode.HoldToTalk
                ? MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialInstructionSuffix
                : MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialInstructionMiddle,
            ShortcutHeroKeyParts);
    public VoiceShortcutTriggerMode ShortcutTriggerMode => _shortcutTriggerMode;
    public string ShortcutTriggerModeTitle =>
        _shortcutTriggerMode == VoiceShortcutTriggerMode.HoldToTalk
            ? ShortcutHoldTitle
            : MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialInstructionPrefix;
    /// <summary>
    /// Builds a new list on each read, with exactly one option marked selected. ApplyKeyboard
    /// raises a change for it when the mode changes.
    /// </summary>
    public IReadOnlyList<OnboardingShortcutTriggerOption> ShortcutTriggerModes =>
    [
        new(VoiceShortcutTriggerMode.PressOnce,
            MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialInstructionPrefix,
            _shortcutTriggerMode == VoiceShortcutTriggerMode.PressOnce),
        new(VoiceShortcutTriggerMode.HoldToTalk, ShortcutHoldTitle,
            _shortcutTriggerMode == VoiceShortcutTriggerMode.HoldToTalk)
    ];
    /// <summary>
    /// Also requires a trusted binding set in the snapshot, since the coordinator changes the mode
    /// on that saved binding.
    /// </summary>
    public bool CanSelectShortcutTriggerMode =>
        Step == OnboardingStep.Binding && !IsBusy && !IsShortcutDialogOpen &&
        _snapshot?.KeyboardCapability.Configuration.TrustedBindingSet is not null;
    /// <summary>
    /// Turns the localized hold prefix into a standalone title. If the text starts with "Or ", the
    /// rest is joined to the press-once prefix with " and ", so prefix P and hold text "Or X"
    /// become "P and X". A leading "或" is stripped, and any other text is returned unchanged.
    /// </summary>
    private static string ShortcutHoldTitle
    {
        get
        {
            var hold = MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialHoldInstructionPrefix;
            if (hold.StartsWith("Or ", StringComparison.Ordinal))
            {
                return MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialInstructionPrefix + " and " +
                       hold["Or ".Length..];
            }

            return hold.StartsWith("或", StringComparison.Ordinal)
                ? hold["或".Length..]
                : hold;
        }
    }
    /// <summary>
    /// In hold-to-talk mode, replaces everything before the first ordinal occurrence of the
    /// shortcut name with the hold title. For example, "Press Ctrl+Space to talk" with shortcut
    /// "Ctrl+Space" becomes title + " Ctrl+Space to talk". The prompt is unchanged in press-once
    /// mode, with no shortcut, or when the name is not found.
    /// </summary>
    private string ProjectShortcutPrompt(string prompt)
    {
        if (_shortcutTriggerMode != VoiceShortcutTriggerMode.HoldToTalk || Shortcut is null) return prompt;
        var index = prompt.IndexOf(Shortcut.DisplayName, StringComparison.Ordinal);
        return index < 0 ? prompt : ShortcutHoldTitle + " " + prompt[index..];
    }

    /// <summary>
    /// Ignores null options, the current mode, and calls made while selection is not allowed. The
    /// new mode shows up only when a later snapshot's binding set carries it.
    /// </summary>
    [RelayCommand]
    private async Task SelectShortcutTriggerModeAsync(OnboardingShortcutTriggerOption? option)
    {
        if (CanSelectShortcutTriggerMode && option is not null && option.Mode != _shortcutTriggerMode)
            await _coordinator.SelectShortcutTriggerModeAsync(option.Mode);
    }
    public string ShortcutModifyHereText => MivatroStrings.App.Desktop.Onboarding.ModifyHere;
    /// <summary>
    /// Empty without a saved shortcut; otherwise formats the recommendation with its display name.
    /// </summary>
    public string ShortcutRecommendationText => Shortcut is null
        ? string.Empty
        : MivatroStrings.App.Desktop.Onboarding.ShortcutRecommendation(Shortcut.DisplayName);
    /// <summary>
    /// Hold-to-talk mode rewrites the placeholder through ProjectShortcutPrompt so that it starts
    /// with the hold title.
    /// </summary>
    public string ShortcutTutorialEditorPlaceholderText => Shortcut is null
        ? string.Empty
        : ProjectShortcutPrompt(
            MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialEditorPlaceholder(Shortcut.DisplayName));
    public string ShortcutTutorialExampleText => MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialExample;
    public string ShortcutTutorialReferenceText => ShortcutTutorialExampleText;
    /// <summary>
    /// Without a saved shortcut, the card shows the invalid-shortcut prompt instead of a tutorial
    /// prompt.
    /// </summary>
    public string ShortcutTutorialCardPromptText => Shortcut is null
        ? WindowsShortcutPromptLocalizer.InvalidPrompt(UiCultureState.CurrentUICulture)
        : ProjectShortcutPrompt(
            MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialCardPrompt(Shortcut.DisplayName));
    /// <summary>
    /// Maps the tutorial phase the same way as the phase cases in ApplyKeyboard, but without the
    /// snapshot-based fallbacks; every other phase shows Ready.
    /// </summary>
    public OnboardingShortcutDisplay ShortcutTutorialDisplay => ShortcutTutorialPhase switch
    {
        OnboardingVoiceTutorialPhase.Holding or OnboardingVoiceTutorialPhase.Hands => OnboardingShortcutDisplay.Pressed,
        OnboardingVoiceTutorialPhase.Processing => OnboardingShortcutDisplay.Processing,
        OnboardingVoiceTutorialPhase.Success => OnboardingShortcutDisplay.Success,
        OnboardingVoiceTutorialPhase.Failure => OnboardingShortcutDisplay.Invalid,
        OnboardingVoiceTutorialPhase.QuotaExceeded => OnboardingShortcutDisplay.QuotaExceeded,
        _ => OnboardingShortcutDisplay.Ready,
    };
    /// <summary>
    /// The NoSpeech arm must stay before the plain Failure arm, or its more specific retry text
    /// would never be chosen. Idle phases fall back to the card prompt.
    /// </summary>
    public string ShortcutTutorialStatusText => ShortcutTutorialPhase switch
    {
        OnboardingVoiceTutorialPhase.Holding or OnboardingVoiceTutorialPhase.Hands => MivatroStrings.App.Desktop.VoiceIsland.Recording,
        OnboardingVoiceTutorialPhase.Processing => MivatroStrings.App.Desktop.VoiceIsland.Recognizing,
        OnboardingVoiceTutorialPhase.Success => MivatroStrings.App.Desktop.VoiceIsland.TextInserted,
        OnboardingVoiceTutorialPhase.QuotaExceeded => MivatroStrings.App.Desktop.VoiceIsland.QuotaExceeded,
        OnboardingVoiceTutorialPhase.Failure when ShortcutTutorialFailure == OnboardingVoiceTutorialFailureKind.NoSpeech =>
            MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialNoSpeechRetry(Shortcut?.DisplayName ?? string.Empty),
        OnboardingVoiceTutorialPhase.Failure =>
            MivatroStrings.App.Desktop.Onboarding.VoiceInputTutorialFailureRetry(Shortcut?.DisplayName ?? string.Empty),
        _ => ShortcutTutorialCardPromptText
    };
    public string ShortcutVoiceInputText => MivatroStrings.App.Desktop.Settings.VoiceInput;

    /// <summary>
    /// Shortcut and the capture display text are stored strings localized with the culture current
    /// at the time, so they are rebuilt from the last snapshot first. OnPropertyChanged with an
    /// empty name then tells bindings that every property changed, so all string getters are read
    /// again.
    /// </summary>
    internal void RefreshLocalization()
    {
        if (_snapshot is not null)
        {
            ApplyKeyboard(_snapshot);
            ApplyShortcutCapture(_snapshot);
        }
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanContinuePrivacy))]
    private Task ContinuePrivacyAsync() => ContinueWithAnalyticsAsync();

    [RelayCommand(CanExecute = nameof(CanExecuteOpenPrivacySettings))]
    private Task OpenPrivacySettingsAsync() => _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.OpenPrivacySettings);

    /// <summary>
    /// Records the tap, then uses the first available route: privacy settings, sound settings, a
    /// Retry recovery, and finally opening the microphone privacy page directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAllowMicrophone))]
    private Task AllowMicrophoneAsync()
    {
        AnalyticsAction("mivatro.onboarding.permission_cta_tapped");
        if (CanOpenPrivacySettings)
        {
            return _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.OpenPrivacySettings);
        }

        if (CanOpenSoundSettings)
        {
            return _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.OpenSoundSettings);
        }

        if (HasRecoveryAction(OnboardingRecoveryAction.Retry))
        {
            return _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.Retry);
        }

        return _coordinator.OpenSystemSettingsAsync(SettingsDestination.MicrophonePrivacy);
    }

    /// <summary>
    /// Enabled only on the Privacy step when the snapshot offers Retry.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRetryPrivacy))]
    private Task RetryPrivacyAsync() => _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.Retry);

    [RelayCommand(CanExecute = nameof(CanExecuteOpenSoundSettings))]
    private Task OpenSoundSettingsAsync() => _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.OpenSoundSettings);

    /// <summary>
    /// Probes the selected endpoint. Without a selection, CanTestMicrophone has ensured that Retry
    /// is available, and that recovery is requested instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestMicrophone))]
    private Task TestMicrophoneAsync() => SelectedDevice is not null
        ? _coordinator.ProbeMicrophoneCandidateAsync(MicrophoneProbeTarget.Endpoint(SelectedDevice.Id))
        : _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.Retry);

    /// <summary>
    /// Stops the meter and its preview before sending the user to sound settings; a later snapshot
    /// on the Microphone step starts it again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeMicrophone))]
    private Task ChangeMicrophoneAsync()
    {
        StopMicrophoneLevelMeter();
        return _coordinator.OpenSystemSettingsAsync(SettingsDestination.Sound);
    }

    [RelayCommand(CanExecute = nameof(CanContinueMicrophone))]
    private Task ContinueMicrophoneAsync() => ContinueWithAnalyticsAsync();

    /// <summary>
    /// Purely local: clears every leftover request flag and capture projection, then shows the
    /// saved binding's warnings. The dialog commands are refreshed explicitly because the flags
    /// they read are plain fields that raise no notifications.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenShortcutDialog))]
    private Task OpenShortcutDialogAsync()
    {
        _shortcutDialogRequestedOpen = true;
        _shortcutCaptureResetToDefault = false;
        _shortcutCaptureCommitRequested = false;
        _shortcutCaptureStartRequested = false;
        IsShortcutDialogOpen = true;
        ShortcutCaptureProgress = null;
        ShortcutCaptureDisplayText = string.Empty;
        ShortcutCaptureWarnings = GetSavedShortcutWarnings();
        CanChangeShortcutCapture = true;
        BeginShortcutCaptureCommand.NotifyCanExecuteChanged();
        ResetShortcutCaptureCommand.NotifyCanExecuteChanged();
        ConfirmShortcutDialogCommand.NotifyCanExecuteChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The guard is checked again because a bound command can be invoked after its CanExecute went
    /// stale. The start flag is set before the await so that a snapshot or Close arriving meanwhile
    /// sees a capture in progress.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBeginShortcutCapture))]
    private async Task BeginShortcutCaptureAsync()
    {
        if (!CanBeginShortcutCapture()) return;
        _shortcutCaptureResetToDefault = false;
        _shortcutCaptureStartRequested = true;
        var result = await _coordinator.StartCaptureAsync();
        // On rejection, restores the idle projection with saved warnings. On acceptance, shows the
        // listening state and disables confirming until a confirmable candidate arrives.
        if (result != OnboardingCommandResult.Accepted)
        {
            _shortcutCaptureStartRequested = false;
            ShortcutCaptureProgress = null;
            ShortcutCaptureDisplayText = string.Empty;
            ShortcutCaptureWarnings = GetSavedShortcutWarnings();
            CanChangeShortcutCapture = true;
            return;
        }
        ShortcutCaptureProgress = KeyboardSessionProgressKind.Listening;
        ShortcutCaptureDisplayText = string.Empty;
        ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
        CanChangeShortcutCapture = false;
    }

    /// <summary>
    /// Only changes the projection to the default binding. Nothing is sent until confirm, which
    /// then calls ResetKeyboardSettingsAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetShortcutCapture))]
    private Task ResetShortcutCaptureAsync()
    {
        _shortcutCaptureResetToDefault = true;
        CanChangeShortcutCapture = true;
        ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
        ShortcutCaptureDisplayText = GetLocalizedShortcutDisplay(ShortcutBindingSet.Default.Binding).DisplayName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The cancel decision must be taken before the flags are cleared. The session is cancelled
    /// after the UI has closed, so the dialog does not wait on the coordinator.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCloseShortcutDialog))]
    private async Task CloseShortcutDialogAsync()
    {
        if (!CanCloseShortcutDialog()) return;
        var shouldCancelCapture = HasActiveShortcutCapture || _shortcutCaptureStartRequested;
        _shortcutDialogRequestedOpen = false;
        _shortcutCaptureCommitRequested = false;
        _shortcutCaptureStartRequested = false;
        IsShortcutDialogOpen = false;
        ResetShortcutCaptureProjection();
        if (shouldCancelCapture) await _coordinator.CancelKeyboardSessionAsync();
    }

    /// <summary>
    /// Has three paths. A pending reset commits through ResetKeyboardSettingsAsync. With no capture
    /// session, the dialog simply closes. Otherwise the candidate is confirmed through
    /// ConfirmCaptureAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteConfirmShortcutDialog))]
    private async Task ConfirmShortcutDialogAsync()
    {
        if (!CanExecuteConfirmShortcutDialog()) return;
        if (_shortcutCaptureResetToDefault)
        {
            // The dialog stays open with Close disabled until ApplySnapshot sees the coordinator
            // settle; a non-accepted result re-enables Close immediately.
            _shortcutCaptureCommitRequested = true;
            CloseShortcutDialogCommand.NotifyCanExecuteChanged();
            var result = await _coordinator.ResetKeyboardSettingsAsync();
            if (result != OnboardingCommandResult.Accepted)
            {
                _shortcutCaptureCommitRequested = false;
                CloseShortcutDialogCommand.NotifyCanExecuteChanged();
            }
            return;
        }
        if (!HasActiveShortcutCapture)
        {
            _shortcutDialogRequestedOpen = false;
            IsShortcutDialogOpen = false;
            ResetShortcutCaptureProjection();
            return;
        }
        // Same commit handshake for a captured candidate: the dialog closes in ApplySnapshot once
        // the capture session ends and the coordinator is idle.
        _shortcutCaptureCommitRequested = true;
        CloseShortcutDialogCommand.NotifyCanExecuteChanged();
        var confirmResult = await _coordinator.ConfirmCaptureAsync();
        if (confirmResult != OnboardingCommandResult.Accepted)
        {
            _shortcutCaptureCommitRequested = false;
            CloseShortcutDialogCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Reuses the Retry recovery to run the shortcut test again; no CanExecute guard applies.
    /// </summary>
    [RelayCommand]
    private Task TestShortcutAsync() => _coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.Retry);

    [RelayCommand(CanExecute = nameof(CanContinueShortcut))]
    private Task ContinueShortcutAsync() => ContinueWithAnalyticsAsync();

    /// <summary>
    /// Checked again inside the command because the action parameter can differ from the one
    /// CanExecute last evaluated. Only Retry, KeyboardRestart and KeyboardReset pass.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecover))]
    private async Task RecoverAsync(OnboardingRecoveryAction action)
    {
        if (!CanRecover(action)) return;
        await _coordinator.RecoverOnboardingAsync(action);
    }

    /// <summary>
    /// Closes the open page when the view is hidden or the step changed, except a change into
    /// Completing, which stays part of the current page. It then opens a new page if the view is
    /// visible, so one call on a step change emits page_finished for the old step and page_shown
    /// for the new one.
    /// </summary>
    internal void NotifyAnalyticsVisible(bool visible, string reason = "disappeared")
    {
        // The duration comes from the monotonic start instant, so wall-clock changes do not affect
        // it; a stored "continued" reason overrides the reason passed in.
        if (_analyticsPage is { } page && (!visible || page.Step != Step && Step != OnboardingStep.Completing))
        {
            _analytics?.Capture(new OnboardingFactAnalytics(
                page.Step,
                "mivatro.onboarding.page_finished",
                AnalyticsProperties.Strings([
                    new("page_session_id", page.PageSessionId),
                    new("end_reason", _analyticsPageEnd ?? reason)
                ]).Set(
                    AnalyticsKeys.Duration,
                    AnalyticsClock.System.Elapsed(page.StartedAt.Monotonic, AnalyticsClock.System.Now().Monotonic))
            ) { Context = page.Context });
            _analyticsPage = null;
            _analyticsPageEnd = null;
        }
        if (visible && _analyticsPage is null)
        {
            // The analytics context is frozen once per page, so every action and the finish event
            // for that page share it.
            var next = (Step, Guid.NewGuid().ToString("D"), AnalyticsClock.System.Now(), _analytics?.FreezeContext());
            _analyticsPage = next;
            _analytics?.Capture(new OnboardingFactAnalytics(
                Step,
                "mivatro.onboarding.page_shown",
                AnalyticsProperties.Strings([new("page_session_id", next.Item2)])
            ) { Context = next.Item4 });
        }
    }

    /// <summary>
    /// Actions are dropped when no page is open; each one gets a fresh action id under the page's
    /// session id.
    /// </summary>
    private void AnalyticsAction(string name)
    {
        if (_analyticsPage is not { } page) return;
        _analytics?.Capture(new OnboardingFactAnalytics(
            page.Step,
            name,
            AnalyticsProperties.Strings([
                new("page_session_id", page.PageSessionId), new("action_id", Guid.NewGuid().ToString("D"))
            ])
        ) { Context = page.Context });
    }

    /// <summary>
    /// Marks the page end as "continued" before asking the coordinator to advance, so the
    /// page_finished that follows the step change reports that reason.
    /// </summary>
    private Task ContinueWithAnalyticsAsync()
    {
        AnalyticsAction("mivatro.onboarding.continue_tapped");
        _analyticsPageEnd = "continued";
        return _coordinator.ContinueAsync();
    }

    /// <summary>
    /// Order matters here. _snapshot is stored first because the readiness, recovery and capture
    /// helpers read it. Step and busy state are set before the displays that depend on them, and
    /// the dialog state is settled before ApplyShortcutCapture reads it.
    /// </summary>
    internal void ApplySnapshot(OnboardingFlowSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _snapshot = snapshot;
        Step = snapshot.Step;
        // IsCompleting is derived from Step without a generated notification, so it is raised here
        // by hand.
        OnPropertyChanged(nameof(IsCompleting));
        IsBusy = snapshot.IsBusy;
        ApplyReadiness(snapshot.Readiness);
        UpdateMicrophoneLevelMeter(snapshot);
        ApplyKeyboard(snapshot);
        // Start is considered finished once the session is in capture mode or the coordinator is
        // idle again, whether or not capture began.
        if (_shortcutCaptureStartRequested &&
            ((snapshot.ActiveSessionHandle?.Mode == KeyboardInteractionMode.CaptureBinding) ||
             !snapshot.IsBusy)) _shortcutCaptureStartRequested = false;
        // A commit is settled once no capture session remains and the coordinator is idle. The
        // dialog request is then dropped, so the next line closes the dialog.
        if (_shortcutCaptureCommitRequested &&
            snapshot.ActiveSessionHandle?.Mode != KeyboardInteractionMode.CaptureBinding && !snapshot.IsBusy)
        {
            _shortcutDialogRequestedOpen = false;
            _shortcutCaptureResetToDefault = false;
            _shortcutCaptureCommitRequested = false;
        }
        // Leaving the Binding step hides the dialog without clearing the request flag, so
        // returning to Binding shows it again.
        IsShortcutDialogOpen = Step == OnboardingStep.Binding && _shortcutDialogRequestedOpen;
        ApplyShortcutCapture(snapshot);
        // These refreshes are needed because many CanExecute checks read _snapshot fields, such as
        // HasPassed, recovery actions and the active session, that raise no notifications.
        ContinuePrivacyCommand.NotifyCanExecuteChanged();
        ContinueMicrophoneCommand.NotifyCanExecuteChanged();
        ContinueShortcutCommand.NotifyCanExecuteChanged();
        RetryPrivacyCommand.NotifyCanExecuteChanged();
        TestMicrophoneCommand.NotifyCanExecuteChanged();
        ChangeMicrophoneCommand.NotifyCanExecuteChanged();
        OpenShortcutDialogCommand.NotifyCanExecuteChanged();
        BeginShortcutCaptureCommand.NotifyCanExecuteChanged();
        ResetShortcutCaptureCommand.NotifyCanExecuteChanged();
        ConfirmShortcutDialogCommand.NotifyCanExecuteChanged();
        CloseShortcutDialogCommand.NotifyCanExecuteChanged();
        RecoverCommand.NotifyCanExecuteChanged();
        NotifyRecoveryPropertiesChanged();
        OnPropertyChanged(nameof(CanSelectShortcutTriggerMode));
    }

    /// <summary>
    /// Drops the snapshot and all local dialog, capture and tutorial state, and stops the meter.
    /// Step, the readiness displays, Devices and Shortcut keep their values.
    /// </summary>
    internal void ClearProjection()
    {
        _snapshot = null;
        _shortcutDialogRequestedOpen = false;
        _shortcutCaptureResetToDefault = false;
        _shortcutCaptureCommitRequested = false;
        _shortcutCaptureStartRequested = false;
        IsBusy = false;
        IsShortcutDialogOpen = false;
        ShortcutDisplay = OnboardingShortcutDisplay.Ready;
        ShortcutTutorialPhase = OnboardingVoiceTutorialPhase.Ready;
        ShortcutTutorialFailure = null;
        ShortcutError = null;
        CanChangeShortcutCapture = false;
        ShortcutCaptureDisplayText = string.Empty;
        ShortcutCaptureProgress = null;
        ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
        ShortcutTutorialEditorText = string.Empty;
        StopMicrophoneLevelMeter();
        NotifyRecoveryPropertiesChanged();
    }

    /// <summary>
    /// Stops the meter before reporting the lifecycle event, so no ticks run for a page that was
    /// replaced.
    /// </summary>
    internal Task NotifyPageReplacedAsync()
    {
        StopMicrophoneLevelMeter();
        return _coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.OnboardingPageReplaced);
    }

    /// <summary>
    /// Continuing past privacy requires an idle coordinator, the Privacy step and microphone access
    /// shown as allowed.
    /// </summary>
    private bool CanContinuePrivacy() =>
        !IsBusy && Step == OnboardingStep.Privacy &&
        PrivacyDisplay == OnboardingPrivacyDisplay.Allowed;

    private bool CanContinueMicrophone() =>
        !IsBusy && Step == OnboardingStep.Microphone &&
        MicrophoneDisplay == OnboardingMicrophoneDisplay.Success;

    /// <summary>
    /// Does not check IsBusy; it depends on the snapshot reporting that the tutorial has passed and
    /// on the flow not already completing.
    /// </summary>
    private bool CanContinueShortcut() => Step == OnboardingStep.Binding &&
                                          _snapshot?.HasPassed == true && !IsCompleting;

    private bool CanExecuteOpenPrivacySettings()
        => !IsBusy && CanOpenPrivacySettings;

    /// <summary>
    /// Allow is available on the Privacy step when permission is still needed or was denied.
    /// </summary>
    private bool CanAllowMicrophone()
        => !IsBusy && Step == OnboardingStep.Privacy &&
           PrivacyDisplay is OnboardingPrivacyDisplay.NeedsPermission or OnboardingPrivacyDisplay.Denied;

    private bool CanExecuteOpenSoundSettings()
        => !IsBusy && CanOpenSoundSettings;

    private bool CanRetryPrivacy()
        => !IsBusy && Step == OnboardingStep.Privacy &&
           HasRecoveryAction(OnboardingRecoveryAction.Retry);

    private bool CanTestMicrophone() => !IsBusy && Step == OnboardingStep.Microphone &&
                                        (SelectedDevice is not null ||
                                         HasRecoveryAction(OnboardingRecoveryAction.Retry));

    private bool CanChangeMicrophone() => !IsBusy && Step == OnboardingStep.Microphone;

    /// <summary>
    /// Does not check IsBusy, so the dialog can be opened while the coordinator works; the capture
    /// commands inside it check IsBusy.
    /// </summary>
    private bool CanOpenShortcutDialog() =>
        Step == OnboardingStep.Binding && !IsShortcutDialogOpen;

    private bool CanBeginShortcutCapture() =>
        !IsBusy && Step == OnboardingStep.Binding && IsShortcutDialogOpen && !IsShortcutCaptureListening;

    /// <summary>
    /// Closing is blocked only while a confirm or reset is being committed.
    /// </summary>
    private bool CanCloseShortcutDialog() => IsShortcutDialogOpen && !_shortcutCaptureCommitRequested;

    /// <summary>
    /// Requires no error and either something to confirm or no capture session. In the second case,
    /// confirming just closes the dialog.
    /// </summary>
    private bool CanExecuteConfirmShortcutDialog() => !IsBusy && IsShortcutDialogOpen &&
        ShortcutError is null && (CanChangeShortcutCapture || !HasActiveShortcutCapture);

    private bool CanRecover(OnboardingRecoveryAction action) =>
        !IsBusy && IsExposedRecoveryAction(action) && HasRecoveryAction(action);

    /// <summary>
    /// The actions surfaced through the generic recovery command; the settings-opening actions have
    /// their own commands.
    /// </summary>
    private static bool IsExposedRecoveryAction(OnboardingRecoveryAction action) =>
        action is OnboardingRecoveryAction.Retry or OnboardingRecoveryAction.KeyboardRestart or
            OnboardingRecoveryAction.KeyboardReset;

    /// <summary>
    /// Uses a null-safe comparison, so a missing snapshot reports false.
    /// </summary>
    private bool HasRecoveryAction(OnboardingRecoveryAction action) =>
        _snapshot?.RecoveryActions.Contains(action) == true;

    /// <summary>
    /// These getters read _snapshot directly, so every new snapshot or cleared projection must
    /// raise them by hand.
    /// </summary>
    private void NotifyRecoveryPropertiesChanged()
    {
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanRestartKeyboardListener));
        OnPropertyChanged(nameof(CanResetKeyboardSettings));
        OnPropertyChanged(nameof(HasShortcutRecovery));
    }

    /// <summary>
    /// While a refresh is checking or has failed, the previous readiness snapshot is reapplied
    /// without clearing, so devices and displays stay in place. An exception is a RestoredReady
    /// entry during checking, which shows the plain checking state.
    /// </summary>
    private void ApplyReadiness(EnvironmentReadinessState state)
    {
        var restoredReadiness = _snapshot?.Completion.EntryKind == DeviceOnboardingEntryKind.RestoredReady;
        var previousSnapshot = restoredReadiness && state is EnvironmentReadinessState.CheckingState
                ? null
                : state is EnvironmentReadinessState.CheckingState checking
                    ? checking.PreviousSnapshot
                    : state is EnvironmentReadinessState.RefreshFailedState failed
                        ? failed.PreviousSnapshot
                        : null;
        if (previousSnapshot is not null)
        {
            ApplyReadinessSnapshot(previousSnapshot, resetProjection: false);
        }
        else
        {
        // Cleared before the switch, so the ReadyState case passes resetProjection false to avoid
        // clearing twice.
        ResetReadinessProjection();
            switch (state)
            {
            case EnvironmentReadinessState.NotCheckedState:
                PrivacyDisplay = OnboardingPrivacyDisplay.Checking;
                break;
            case EnvironmentReadinessState.CheckingState:
                PrivacyDisplay = OnboardingPrivacyDisplay.Checking;
                MicrophoneDisplay = OnboardingMicrophoneDisplay.Testing;
                break;
            case EnvironmentReadinessState.RefreshFailedState:
                PrivacyDisplay = OnboardingPrivacyDisplay.Unavailable;
                MicrophoneDisplay = OnboardingMicrophoneDisplay.Failed;
                break;
            case EnvironmentReadinessState.ReadyState ready:
                ApplyReadinessSnapshot(ready.Snapshot, resetProjection: false);
                break;
            default:
                // Any readiness state not handled here is rejected with an exception rather than
                // left unprojected.
                throw new ArgumentOutOfRangeException(nameof(state));
            }
        }
        // Recovery actions can only turn these flags on here; they go back to false only through
        // ResetReadinessProjection, which runs when no previous snapshot is reused.
        if (_snapshot?.RecoveryActions.Contains(OnboardingRecoveryAction.OpenPrivacySettings) == true)
            CanOpenPrivacySettings = true;
        if (_snapshot?.RecoveryActions.Contains(OnboardingRecoveryAction.OpenSoundSettings) == true)
            CanOpenSoundSettings = true;
        var failureCode = _snapshot?.Blocker?.FailureCode;
        // Recomputed on every call from the current blocker, after the settings flags.
        IsSettingsLaunchFailed = failureCode is OnboardingFailureCode.OpenPrivacySettingsFailed or OnboardingFailureCode.OpenSoundSettingsFailed;
    }

    /// <summary>
    /// Picks the explicitly requested endpoint if there is one, otherwise the effective capture
    /// target. It then syncs Devices by ordinal id and resolves the selection against the synced
    /// list.
    /// </summary>
    private void ApplyReadinessSnapshot(EnvironmentReadinessSnapshot snapshot, bool resetProjection = true)
    {
        if (resetProjection) ResetReadinessProjection();
        var selectedId = snapshot.RequestedTarget.Kind == MicrophoneProbeTargetKind.Endpoint ? snapshot.RequestedTarget.EndpointId : snapshot.EffectiveCaptureTarget?.EndpointId;
        // Without a reset, devices that are no longer active are removed, so existing entries keep
        // their objects and order.
        if (!resetProjection)
        {
            var activeIds = snapshot.CaptureDevices.ActiveDevices
                .Select(device => device.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Iterates backwards so each RemoveAt does not shift the indices still to be visited.
            for (var index = Devices.Count - 1; index >= 0; index--)
            {
                if (!activeIds.Contains(Devices[index].Id)) Devices.RemoveAt(index);
            }
        }
        // Appends only ids not already listed; new devices go to the end.
        foreach (var device in snapshot.CaptureDevices.ActiveDevices)
        {
            if (!Devices.Any(existing => string.Equals(existing.Id, device.Id, StringComparison.Ordinal)))
                Devices.Add(device);
        }
        // Selection is null when the chosen id is not among the active devices.
        SelectedDevice = selectedId is null ? null : Devices.FirstOrDefault(device => string.Equals(device.Id, selectedId, StringComparison.Ordinal));
        CanSelectMicrophoneCandidate = snapshot.MicrophoneAccess.Kind == MicrophoneAccessKind.NotObserved &&
                          snapshot.MicrophoneAccess.NotObservedReason == MicrophoneAccessNotObservedReason.DeviceSelectionRequired &&
                          snapshot.CaptureDevices.Kind == CaptureDevicesKind.Devices &&
                          snapshot.CaptureDevices.ActiveDevices.Count > 0;
        // Any access kind not listed here maps to Unavailable.
        PrivacyDisplay = snapshot.MicrophoneAccess.Kind switch
        {
            MicrophoneAccessKind.Allowed => OnboardingPrivacyDisplay.Allowed,
            MicrophoneAccessKind.Denied => OnboardingPrivacyDisplay.Denied,
            MicrophoneAccessKind.NotObserved => OnboardingPrivacyDisplay.NeedsPermission,
            _ => OnboardingPrivacyDisplay.Unavailable
        };
        // A failed check with no devices or unavailable devices shows Disabled instead of Failed;
        // every other non-success shows Failed.
        MicrophoneDisplay = snapshot.LocalProbe.Kind switch
        {
            LocalProbeKind.Succeeded => OnboardingMicrophoneDisplay.Success,
            LocalProbeKind.CheckFailed when snapshot.CaptureDevices.Kind is CaptureDevicesKind.Empty or CaptureDevicesKind.Unavailable => OnboardingMicrophoneDisplay.Disabled,
            _ => OnboardingMicrophoneDisplay.Failed
        };
    }

    /// <summary>
    /// Clears devices, selection and the settings-related flags; the privacy and microphone
    /// displays are set afterwards by the caller.
    /// </summary>
    private void ResetReadinessProjection()
    {
        Devices.Clear();
        SelectedDevice = null;
        CanSelectMicrophoneCandidate = false;
        CanOpenPrivacySettings = false;
        CanOpenSoundSettings = false;
        IsSettingsLaunchFailed = false;
    }

    /// <summary>
    /// Runs the meter only on the Microphone step, when readiness is Ready with access allowed and
    /// an effective capture target exists; otherwise it stops everything. The request's second
    /// argument is true when the snapshot is busy or the tutorial phase is Holding, Hands or
    /// Processing.
    /// </summary>
    private void UpdateMicrophoneLevelMeter(OnboardingFlowSnapshot snapshot)
    {
        if (_microphonePreviewMeter is null ||
            snapshot.Step != OnboardingStep.Microphone ||
            snapshot.Readiness is not EnvironmentReadinessState.ReadyState { Snapshot.MicrophoneAccess.Kind: MicrophoneAccessKind.Allowed } ready ||
            ready.Snapshot.EffectiveCaptureTarget is not { } target)
        {
            StopMicrophoneLevelMeter();
            return;
        }

        var request = new OnboardingMicrophonePreviewRequest(
            true,
            snapshot.IsBusy || snapshot.VoiceTutorial.Phase is OnboardingVoiceTutorialPhase.Holding or
                OnboardingVoiceTutorialPhase.Hands or OnboardingVoiceTutorialPhase.Processing,
            target,
            ready.Snapshot.Revision);
        // When the request changes (for example a new target or revision), the bars restart from
        // zero so stale levels are not animated into the new device.
        if (_displayedMicrophoneRequest != request)
        {
            ResetMicrophoneLevelDisplay();
            _displayedMicrophoneRequest = request;
        }
        // The meter is updated on every snapshot, and the timer is started if it is not running
        // yet.
        _microphonePreviewMeter.Update(request);
        _microphoneLevelTimer.Start();
    }

    /// <summary>
    /// Stops polling before stopping the meter, then clears the request and the bars, so no tick
    /// can run against a stopped meter.
    /// </summary>
    private void StopMicrophoneLevelMeter()
    {
        _microphoneLevelTimer.Stop();
        _microphonePreviewMeter?.Stop();
        _displayedMicrophoneRequest = null;
        ResetMicrophoneLevelDisplay();
    }

    /// <summary>
    /// Resets all hysteresis state together with the lit bars, so the next level starts from
    /// silence.
    /// </summary>
    private void ResetMicrophoneLevelDisplay()
    {
        _targetMicrophoneLevelBars = 0;
        _stableTargetMicrophoneLevelBars = 0;
        _releaseCandidateMicrophoneLevelBars = null;
        _releaseCandidateTicks = 0;
        SetActiveMicrophoneLevelBars(0);
    }

    /// <summary>
    /// Each tick updates the stable target from the meter level, then moves the display toward it
    /// by at most 4 bars up or 2 down. Rising from 3 to a target of 10 takes two ticks (7, then
    /// 10); falling from 10 to 3 takes four ticks (8, 6, 4, 3).
    /// </summary>
    private void OnMicrophoneLevelTimerTick(object? sender, EventArgs eventArgs)
    {
        if (_microphonePreviewMeter is null) return;
        UpdateStableTargetMicrophoneLevelBars(_microphonePreviewMeter.Level);
        var delta = _targetMicrophoneLevelBars - ActiveMicrophoneLevelBars;
        if (delta > 0) SetActiveMicrophoneLevelBars(ActiveMicrophoneLevelBars + Math.Min(delta, MicrophoneAttackBarStep));
        else if (delta < 0) SetActiveMicrophoneLevelBars(ActiveMicrophoneLevelBars - Math.Min(-delta, MicrophoneReleaseBarStep));
    }

    /// <summary>
    /// Applies the hysteresis rules. From a stable count of 0, any level above 0.045 commits
    /// immediately. Growing from N requires the level to reach the threshold for N+1 plus 0.03.
    /// Shrinking requires the level to be at or below max(0.045, threshold(N) − 0.03) with the same
    /// lower candidate on two consecutive ticks. From 7 bars, growing needs about 0.263 and
    /// dropping needs about 0.173 or less.
    /// </summary>
    private void UpdateStableTargetMicrophoneLevelBars(double level)
    {
        var stableBars = _stableTargetMicrophoneLevelBars;
        // Silence while already at zero: the target stays 0 and any pending release is cleared.
        if (stableBars == 0 && level <= MicrophoneMinimumVisibleLevel)
        {
            CommitStableTargetMicrophoneLevelBars(0);
            _releaseCandidateMicrophoneLevelBars = null;
            _releaseCandidateTicks = 0;
            return;
        }
        var candidateBars = CalculateMicrophoneLevelBars(level);
        if (candidateBars > stableBars)
        {
            _releaseCandidateMicrophoneLevelBars = null;
            _releaseCandidateTicks = 0;
            // A higher candidate that does not clear the raised threshold leaves the target
            // unchanged for this tick.
            if (stableBars == 0 ||
                level >= Math.Min(MicrophoneLevelThreshold(stableBars + 1) + MicrophoneLevelHysteresis, 0.5))
            {
                CommitStableTargetMicrophoneLevelBars(candidateBars);
            }
        }
        else if (candidateBars < stableBars)
        {
            var releaseThreshold = Math.Max(MicrophoneMinimumVisibleLevel,
                MicrophoneLevelThreshold(stableBars) - MicrophoneLevelHysteresis);
            if (level <= releaseThreshold)
            {
                // A different lower candidate restarts the count at 1, so the release waits for
                // two matching ticks in a row.
                if (_releaseCandidateMicrophoneLevelBars == candidateBars) _releaseCandidateTicks++;
                else
                {
                    _releaseCandidateMicrophoneLevelBars = candidateBars;
                    _releaseCandidateTicks = 1;
                }
                if (_releaseCandidateTicks >= MicrophoneReleaseHoldTicks)
                {
                    CommitStableTargetMicrophoneLevelBars(candidateBars);
                    _releaseCandidateMicrophoneLevelBars = null;
                    _releaseCandidateTicks = 0;
                }
            }
            else
            {
                // A level back above the release threshold cancels the pending release.
                _releaseCandidateMicrophoneLevelBars = null;
                _releaseCandidateTicks = 0;
            }
        }
        else
        {
            _releaseCandidateMicrophoneLevelBars = null;
            _releaseCandidateTicks = 0;
        }
    }

    /// <summary>
    /// Sets the stable and target counts together; the displayed count follows on later ticks.
    /// </summary>
    private void CommitStableTargetMicrophoneLevelBars(int activeBars)
    {
        _stableTargetMicrophoneLevelBars = activeBars;
        _targetMicrophoneLevelBars = activeBars;
    }

    /// <summary>
    /// Lights the bars from the start of the collection up to the clamped count and turns off the
    /// rest.
    /// </summary>
    private void SetActiveMicrophoneLevelBars(int activeBars)
    {
        ActiveMicrophoneLevelBars = Math.Clamp(activeBars, 0, MicrophoneLevelBars.Count);
        for (var index = 0; index < MicrophoneLevelBars.Count; index++)
            MicrophoneLevelBars[index].IsActive = index < ActiveMicrophoneLevelBars;
    }

    /// <summary>
    /// Maps a level to a bar count with a 0.95 power curve over 0–0.42. Just above the silence
    /// floor, 0.05 gives 1.85, which floors to 1; the lower clamp ensures any visible level lights
    /// at least one bar. Levels of 0.42 or more give 14.
    /// </summary>
    private static int CalculateMicrophoneLevelBars(double level)
    {
        if (level <= MicrophoneMinimumVisibleLevel) return 0;
        var normalizedLevel = Math.Clamp(level / MicrophoneVisualFullScaleLevel, 0d, 1d);
        var compressedLevel = Math.Pow(normalizedLevel, 0.95);
        return Math.Clamp((int)Math.Floor(compressedLevel * 14d), 1, 14);
    }

    /// <summary>
    /// Inverse of CalculateMicrophoneLevelBars: the level at which a given bar count starts. It is
    /// clamped to the silence floor, so threshold(1) ≈ 0.026 becomes 0.045.
    /// </summary>
    private static double MicrophoneLevelThreshold(int activeBars)
    {
        if (activeBars <= 0) return MicrophoneMinimumVisibleLevel;
        var compressedLevel = activeBars / 14d;
        return Math.Clamp(Math.Pow(compressedLevel, 1 / 0.95) * MicrophoneVisualFullScaleLevel,
            MicrophoneMinimumVisibleLevel, 1d);
    }

    /// <summary>
    /// Prefers the frozen binding snapshot over the trusted binding set. When neither exists, the
    /// mode defaults to PressOnce and Shortcut becomes null.
    /// </summary>
    private void ApplyKeyboard(OnboardingFlowSnapshot snapshot)
    {
        ShortcutTutorialFailure = snapshot.VoiceTutorial.Failure;
        ShortcutTutorialPhase = snapshot.VoiceTutorial.Phase;
        var frozenSnapshot = snapshot.FrozenBindingSnapshot ?? snapshot.KeyboardCapability.Configuration.TrustedBindingSet;
        var triggerMode = frozenSnapshot?.TriggerMode ?? VoiceShortcutTriggerMode.PressOnce;
        if (_shortcutTriggerMode != triggerMode)
        {
            _shortcutTriggerMode = triggerMode;
            OnPropertyChanged(nameof(ShortcutInstructionSegments));
            OnPropertyChanged(nameof(ShortcutTriggerMode));
            OnPropertyChanged(nameof(ShortcutTriggerModeTitle));
            OnPropertyChanged(nameof(ShortcutTriggerModes));
            OnPropertyChanged(nameof(ShortcutTutorialCardPromptText));
            OnPropertyChanged(nameof(ShortcutTutorialStatusText));
            OnPropertyChanged(nameof(ShortcutTutorialEditorPlaceholderText));
        }
        Shortcut = frozenSnapshot is null
            ? null
            : OnboardingShortcutDisplayLocalizer.Localize(
                frozenSnapshot.Binding,
                _keyboardDisplay.Project(frozenSnapshot.Binding),
                UiCultureState.CurrentUICulture);
        // Only a blocker owned by Stage4 produces a shortcut error; any other blocker leaves it
        // null.
        ShortcutError = snapshot.Blocker?.Owner == OnboardingBlockerOwner.Stage4
            ? MivatroStrings.App.Desktop.VoiceIsland.Error
            : null;
        // Tutorial phases take precedence. Next, an active attempt or a passed tutorial shows
        // Ready even while a capture is Capturing or Conflicting. Only after those does keyboard
        // progress choose Pressed or Invalid.
        ShortcutDisplay = snapshot.VoiceTutorial.Phase switch
        {
            OnboardingVoiceTutorialPhase.Holding or
            OnboardingVoiceTutorialPhase.Hands => OnboardingShortcutDisplay.Pressed,
            OnboardingVoiceTutorialPhase.Processing => OnboardingShortcutDisplay.Processing,
            OnboardingVoiceTutorialPhase.Success => OnboardingShortcutDisplay.Success,
            OnboardingVoiceTutorialPhase.QuotaExceeded => OnboardingShortcutDisplay.QuotaExceeded,
            OnboardingVoiceTutorialPhase.Failure => OnboardingShortcutDisplay.Invalid,
            _ when snapshot.VoiceTutorial.AttemptId is not null => OnboardingShortcutDisplay.Ready,
            _ when snapshot.HasPassed => OnboardingShortcutDisplay.Ready,
            _ when snapshot.KeyboardProgress is KeyboardSessionProgressKind.Capturing or
                KeyboardSessionProgressKind.Conflicting => OnboardingShortcutDisplay.Pressed,
            _ when snapshot.Blocker?.Owner == OnboardingBlockerOwner.Stage4 ||
                   snapshot.KeyboardProgress == KeyboardSessionProgressKind.Invalid =>
                OnboardingShortcutDisplay.Invalid,
            _ => OnboardingShortcutDisplay.Ready
        };
    }

    /// <summary>
    /// With no capture session, confirming is allowed in an open, idle dialog without a blocker,
    /// and the recorder shows the default binding if a reset is pending or blank otherwise. During
    /// capture, a pending reset overrides the candidate. A confirmable candidate enables
    /// confirming; any other candidate is shown with confirming disabled.
    /// </summary>
    private void ApplyShortcutCapture(OnboardingFlowSnapshot snapshot)
    {
        if (snapshot.ActiveSessionHandle?.Mode != KeyboardInteractionMode.CaptureBinding)
        {
            ShortcutCaptureProgress = null;
            CanChangeShortcutCapture = IsShortcutDialogOpen && !_shortcutCaptureCommitRequested && snapshot.Blocker is null;
            ShortcutCaptureWarnings = _shortcutCaptureResetToDefault
                ? Array.Empty<ShortcutWarningCode>()
                : GetSavedShortcutWarnings();
            ShortcutCaptureDisplayText = _shortcutCaptureResetToDefault
                ? GetLocalizedShortcutDisplay(ShortcutBindingSet.Default.Binding).DisplayName
                : string.Empty;
            return;
        }
        ShortcutCaptureProgress = snapshot.KeyboardProgress;
        if (_shortcutCaptureResetToDefault)
        {
            CanChangeShortcutCapture = true;
            ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
            ShortcutCaptureDisplayText = GetLocalizedShortcutDisplay(ShortcutBindingSet.Default.Binding).DisplayName;
            return;
        }
        if (snapshot.CaptureCandidate is { } candidate && snapshot.KeyboardProgress == KeyboardSessionProgressKind.Confirmable)
        {
            var display = GetLocalizedShortcutDisplay(candidate);
            CanChangeShortcutCapture = true;
            ShortcutCaptureWarnings = display.Warnings;
            ShortcutCaptureDisplayText = display.DisplayName;
            return;
        }
        CanChangeShortcutCapture = false;
        if (snapshot.CaptureCandidate is { } invalidCandidate)
        {
            var display = GetLocalizedShortcutDisplay(invalidCandidate);
            ShortcutCaptureWarnings = display.Warnings;
            ShortcutCaptureDisplayText = display.DisplayName;
            return;
        }
        ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
        ShortcutCaptureDisplayText = string.Empty;
    }

    /// <summary>
    /// True only while the last snapshot's active session is in capture-binding mode.
    /// </summary>
    private bool HasActiveShortcutCapture => _snapshot?.ActiveSessionHandle?.Mode == KeyboardInteractionMode.CaptureBinding;
    /// <summary>
    /// Also drops a pending reset to default, so reopening the dialog starts from the saved
    /// binding.
    /// </summary>
    private void ResetShortcutCaptureProjection()
    {
        _shortcutCaptureResetToDefault = false;
        ShortcutCaptureProgress = null;
        CanChangeShortcutCapture = false;
        ShortcutCaptureDisplayText = string.Empty;
        ShortcutCaptureWarnings = Array.Empty<ShortcutWarningCode>();
    }

    /// <summary>
    /// Combines the stored warning codes with those from localizing the binding, removing
    /// duplicates; the stored codes come first.
    /// </summary>
    private IReadOnlyList<ShortcutWarningCode> GetSavedShortcutWarnings()
    {
        var binding = _snapshot?.FrozenBindingSnapshot ?? _snapshot?.KeyboardCapability.Configuration.TrustedBindingSet;
        if (binding is null) return Array.Empty<ShortcutWarningCode>();
        var display = GetLocalizedShortcutDisplay(binding.Binding);
        return binding.Warnings.Select(warning => warning.Code).Concat(display.Warnings).Distinct().ToArray();
    }
    private KeyboardBindingDisplay GetLocalizedShortcutDisplay(Mivatro.Domain.Keyboard.ShortcutBinding binding) =>
        OnboardingShortcutDisplayLocalizer.Localize(
            binding,
            _keyboardDisplay.Project(binding),
            UiCultureState.CurrentUICulture);
    private static IReadOnlyList<OnboardingShortcutKeyPart> CreateShortcutHeroKeyParts(KeyboardBindingDisplay? shortcut) =>
        shortcut is null ? [] : CreateShortcutKeyParts(shortcut.DisplayName, shortcut.KeycapText);
    /// <summary>
    /// Splits the name on "+" and trims each part. For example, "Left Control + A" becomes "Ctrl"
    /// and "A", while a lone "Left Control" is kept as written. A name made only of separators
    /// falls back to the keycap text, or to the name itself.
    /// </summary>
    private static IReadOnlyList<OnboardingShortcutKeyPart> CreateShortcutKeyParts(string? displayName, string? fallbackKeycapText = null)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            if (string.IsNullOrWhiteSpace(fallbackKeycapText)) return [];
            displayName = fallbackKeycapText;
        }
        var parts = displayName.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) parts = [fallbackKeycapText ?? displayName];
        var isCombination = parts.Length > 1;
        return parts.Select(part => NormalizeShortcutHeroPart(part, isCombination))
            .Select(text => new OnboardingShortcutKeyPart(text, GetShortcutHeroKeyWidth(text), GetShortcutRecorderKeyWidth(text))).ToArray();
    }
    /// <summary>
    /// The prefix becomes a single non-key segment, the keys become key caps sized with recorder
    /// widths, and the suffix is split into one segment per space-separated word.
    /// </summary>
    private static IReadOnlyList<OnboardingShortcutInstructionSegment> CreateShortcutInstructionSegments(
        string prefix,
        string suffix,
        IReadOnlyList<OnboardingShortcutKeyPart> keyParts)
    {
        var segments = new List<OnboardingShortcutInstructionSegment>
            { new(prefix, IsKeyCap: false, Width: 0d, AppendPreviousToken: true) };
        AddShortcutSegments(segments, keyParts);
        foreach (var unit in SplitInstructionUnits(suffix))
        {
            segments.Add(new OnboardingShortcutInstructionSegment(unit));
        }
        return segments;
    }
    private static void AddShortcutSegments(ICollection<OnboardingShortcutInstructionSegment> segments, IEnumerable<OnboardingShortcutKeyPart> keyParts)
    {
        foreach (var part in keyParts)
        {
            segments.Add(new OnboardingShortcutInstructionSegment(part.Text, IsKeyCap: true, Width: part.RecorderWidth));
        }
    }
    /// <summary>
    /// Empty or blank text yields no units; runs of spaces produce no empty words.
    /// </summary>
    private static IEnumerable<string> SplitInstructionUnits(string text) =>
        string.IsNullOrWhiteSpace(text) ? [] : text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Side-specific modifier names collapse to Ctrl, Alt or Shift only inside combinations, where
    /// the shorter caps fit beside other keys.
    /// </summary>
    private static string NormalizeShortcutHeroPart(string text, bool isCombination) => isCombination ? text switch
    {
        "Left Control" or "Right Control" or "左 Control" or "右 Control" or "Left Ctrl" or
            "Control" or "Right Ctrl" or "左 Ctrl" or "右 Ctrl" or "Ctrl" => "Ctrl",
        "Right Option" or "Right Alt" or "Option" or "Left Alt" or "左 Option" or "右 Option" or
            "左 Alt" or "右 Alt" or "Alt" or "Left Option" => "Alt",
        "左 Shift" or "右 Shift" or "Left Shift" or "Shift" or "Right Shift" => "Shift",
        _ => text
    } : text;
    /// <summary>
    /// Other keys grow 15 per character from a base of 32, within 77 to 212. "Space" gets 5 × 15 +
    /// 32 = 107, while "A" gets 47, which is raised to 77.
    /// </summary>
    private static double GetShortcutHeroKeyWidth(string text) => text switch
    {
        "Ctrl" or "Alt" => 77d,
        "Shift" => 91d,
        _ => Math.Clamp(text.Length * 15d + 32d, 77d, 212d)
    };
    /// <summary>
    /// Recorder caps are narrower: other keys take 7.5 per character plus 20, at least 36. "Space"
    /// gets 57.5, while "A" gets 27.5, which is raised to 36.
    /// </summary>
    private static double GetShortcutRecorderKeyWidth(string text) => text switch
    {
        "Fn" or "Ctrl" or "Alt" => 36d, "Shift" => 52d, _ => Math.Max(36d, text.Length * 7.5d + 20d)
    };
}
