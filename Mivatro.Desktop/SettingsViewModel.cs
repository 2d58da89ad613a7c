using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Desktop;

/// <summary>
/// Settings screen state over ISettingsService: languages and their variants, microphone picker
/// with live levels, voice input mode and shortcut capture, indicator position, the on/off
/// settings and diagnostics export. Every choice is written through the service and then re-read.
/// </summary>
internal sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly SettingsMicrophonePreview _microphonePreview;
    private readonly IKeyboardCapabilityStateSource _keyboard;
    private readonly IKeyboardBindingDisplayService _bindingDisplay;
    private readonly IKeyboardInteractionSessionService _keyboardSessions;
    private readonly IKeyboardConfigurationActions _keyboardActions;
    private readonly ILocalDiagnosticExportService _diagnosticsExport;
    private readonly DiagnosticFeatureAccessStore _diagnosticFeatureAccess;
    private readonly IUiCultureController? _uiCulture;
    private readonly IAppToastService? _toasts;
    /// <summary>
    /// Fixed for the life of this view model; every capture request carries it together with a
    /// fresh request id.
    /// </summary>
    private readonly Guid _keyboardContextId = Guid.NewGuid();
    /// <summary>
    /// Handle of the capture in progress, or null when none. CancelKeyboardCapture and the
    /// capture's finally block both compare against it, so only the current owner resets the
    /// capturing state.
    /// </summary>
    private KeyboardSessionHandle? _captureHandle;
    /// <summary>
    /// Remembered so that opening the microphone dialog starts live levels only while the page is
    /// also on screen.
    /// </summary>
    private bool _microphonePreviewVisible;

    /// <summary>
    /// SelectedRecordingIndicatorPositionId is derived from the snapshot, so a new snapshot must
    /// raise it as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRecordingIndicatorPositionId))]
    private SettingsSnapshot? _snapshot;
    [ObservableProperty] private IReadOnlyList<LanguageVariantGroupViewModel> _languageVariantGroups = [];
    [ObservableProperty] private string _voiceShortcutText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingsModalOpen))]
    private bool _isMicrophoneDialogOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingsModalOpen))]
    private bool _isLanguageVariantDialogOpen;
    [ObservableProperty] private bool _isVoiceShortcutCapturing;
    [ObservableProperty] private bool _isDiagnosticExportRunning;
    [ObservableProperty] private bool _isDiagnosticsUnlocked;

    public SettingsViewModel(
        ISettingsService settings,
        SettingsMicrophonePreview microphonePreview,
        IKeyboardCapabilityStateSource keyboard,
        IKeyboardBindingDisplayService bindingDisplay,
        IKeyboardInteractionSessionService keyboardSessions,
        IKeyboardConfigurationActions keyboardActions,
        ILocalDiagnosticExportService diagnosticsExport,
        DiagnosticFeatureAccessStore diagnosticFeatureAccess,
        DictionaryLearningDisclosureViewModel learningDisclosure,
        IUiCultureController? uiCulture = null,
        IAppToastService? toasts = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _microphonePreview = microphonePreview ?? throw new ArgumentNullException(nameof(microphonePreview));
        _keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
        _bindingDisplay = bindingDisplay ?? throw new ArgumentNullException(nameof(bindingDisplay));
        _keyboardSessions = keyboardSessions ?? throw new ArgumentNullException(nameof(keyboardSessions));
        _keyboardActions = keyboardActions ?? throw new ArgumentNullException(nameof(keyboardActions));
        _diagnosticsExport = diagnosticsExport ?? throw new ArgumentNullException(nameof(diagnosticsExport));
        _diagnosticFeatureAccess = diagnosticFeatureAccess ?? throw new ArgumentNullException(nameof(diagnosticFeatureAccess));
        LearningDisclosure = learningDisclosure ?? throw new ArgumentNullException(nameof(learningDisclosure));
        _uiCulture = uiCulture;
        _toasts = toasts;
    }

    /// <summary>
    /// Both dialog flags notify this property, so the view sees a change whenever either dialog
    /// opens or closes.
    /// </summary>
    public bool IsSettingsModalOpen => IsMicrophoneDialogOpen || IsLanguageVariantDialogOpen;

    public ObservableCollection<MicrophonePickerOption> MicrophoneOptions => _microphonePreview.Options;

    /// <summary>
    /// The option ids are enum member names, which is how SelectVoiceInputModeAsync parses them
    /// back with Enum.TryParse.
    /// </summary>
    public IReadOnlyList<SettingsOption> VoiceInputModes =>
    [
        new(nameof(VoiceShortcutTriggerMode.HoldToTalk), MivatroStrings.App.Desktop.Settings.VoiceInputHold),
        new(nameof(VoiceShortcutTriggerMode.PressToggle), MivatroStrings.App.Desktop.Settings.VoiceInputPressToggle)
    ];

    /// <summary>
    /// A missing trusted binding set, or any mode other than PressToggle, shows as HoldToTalk.
    /// </summary>
    public string SelectedVoiceInputModeId =>
        _keyboard.Current.Configuration.TrustedBindingSet?.TriggerMode is VoiceShortcutTriggerMode.PressToggle
            ? nameof(VoiceShortcutTriggerMode.PressToggle)
            : nameof(VoiceShortcutTriggerMode.HoldToTalk);

    public IReadOnlyList<SettingsOption> RecordingIndicatorPositions =>
    [
        new(nameof(RecordingIndicatorPosition.Automatic), MivatroStrings.App.Desktop.Settings.RecordingIndicatorPositionAutomatic),
        new(nameof(RecordingIndicatorPosition.Top), MivatroStrings.App.Desktop.Settings.RecordingIndicatorPositionTop),
        new(nameof(RecordingIndicatorPosition.Bottom), MivatroStrings.App.Desktop.Settings.RecordingIndicatorPositionBottom)
    ];

    /// <summary>
    /// Null until the first reload. Otherwise the enum name matches the ids of
    /// RecordingIndicatorPositions.
    /// </summary>
    public string? SelectedRecordingIndicatorPositionId => Snapshot?.RecordingIndicatorPosition.ToString();

    public string AudioText => MivatroStrings.App.Desktop.Settings.Audio;
    public string InteractionSoundsText => MivatroStrings.App.Desktop.Settings.InteractionSounds;
    public string InteractionSoundsDescriptionText => MivatroStrings.App.Desktop.Settings.InteractionSoundsDescription;
    public string MuteDuringVoiceInputText => MivatroStrings.App.Desktop.Settings.MuteDuringVoiceInput;
    public string MuteDuringVoiceInputDescriptionText => MivatroStrings.App.Desktop.Settings.MuteDuringVoiceInputDescription;
    public string AppBehaviorText => MivatroStrings.App.Desktop.Settings.AppBehavior;
    public string LaunchAtLoginText => MivatroStrings.App.Desktop.Settings.LaunchAtLogin;
    public string LaunchAtLoginDescriptionText => MivatroStrings.App.Desktop.Settings.LaunchAtLoginDescription;
    public string ShowInTaskbarText => MivatroStrings.App.Desktop.Settings.ShowInTaskbar;
    public string ShowInTaskbarDescriptionText => MivatroStrings.App.Desktop.Settings.ShowInTaskbarDescription;
    public string OnText => MivatroStrings.App.Desktop.Settings.On;
    public string OffText => MivatroStrings.App.Desktop.Settings.Off;
    public string LocalDiagnosticsOpenFolderText => MivatroStrings.App.Desktop.Settings.LocalDiagnosticsOpenFolder;

    /// <summary>
    /// These ids are passed unchanged to ExportAsync.
    /// </summary>
    public IReadOnlyList<DiagnosticWindowOption> DiagnosticWindows =>
    [
        new("last24Hours", MivatroStrings.App.Desktop.Settings.DiagnosticLast24Hours),
        new("last7Days", MivatroStrings.App.Desktop.Settings.DiagnosticLast7Days)
    ];

    /// <summary>
    /// Saved settings load first. The shortcut text comes from the keyboard state, not from the
    /// snapshot.
    /// </summary>
    internal async Task InitializeAsync()
    {
        await ReloadAsync();
        IsDiagnosticsUnlocked = await _diagnosticFeatureAccess.IsUnlockedAsync();
        RefreshShortcut();
        await LearningDisclosure.LoadAsync();
    }

    /// <summary>The live microphone levels run only while the settings page is on screen.</summary>
    internal void SetMicrophonePreviewVisible(bool visible)
    {
        _microphonePreviewVisible = visible;
        // Levels run only while the page is visible and the dialog is open, so hiding the page
        // stops them even with the dialog still open.
        _microphonePreview.SetActive(visible && IsMicrophoneDialogOpen);
    }

    /// <summary>Leaving the page or the window ends a running shortcut capture.</summary>
    internal void DeactivateKeyboardContext() => CancelKeyboardCapture();

    internal void RefreshLocalization()
    {
        foreach (var group in LanguageVariantGroups)
            group.RefreshLocalization();
        RefreshShortcut();
        // An empty property name tells bindings that every property changed, so all the localized
        // text properties are re-read.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private Task SelectInterfaceLanguageAsync(SettingsOption? option) =>
        UpdateAsync(option, SettingsPreference.InterfaceLanguage, option => _uiCulture?.Apply(option.Id));

    [RelayCommand]
    private Task SelectSpokenLanguageAsync(SettingsOption? option) =>
        UpdateAsync(option, SettingsPreference.SpokenLanguage);

    [RelayCommand]
    private async Task SelectLanguageVariantAsync(SettingsVariantSelection? selection)
    {
        if (selection is null)
            return;
        // A variant is written together with the id of the language it belongs to.
        await ApplyAsync(new SettingsUpdate(SettingsPreference.LanguageVariant, selection.Variant.Id, selection.LanguageId));
    }

    [RelayCommand]
    private async Task SelectMicrophoneAsync(SettingsOption? option)
    {
        if (option is null)
            return;
        // The preview follows the choice at once. ReloadAsync then resets it to the saved id, so a
        // refused write reverts the selection.
        _microphonePreview.SetSelection(option.Id);
        await ApplyAsync(new SettingsUpdate(SettingsPreference.Microphone, option.Id));
    }

    [RelayCommand]
    private Task SelectRecordingIndicatorPositionAsync(SettingsOption? option) =>
        UpdateAsync(option, SettingsPreference.RecordingIndicatorPosition);

    [RelayCommand]
    private Task SetInteractionSoundsAsync(bool? enabled) =>
        ApplyAsync(new SettingsUpdate(SettingsPreference.InteractionSounds, IsEnabled: enabled));

    [RelayCommand]
    private Task SetMuteDuringVoiceInputAsync(bool? enabled) =>
        ApplyAsync(new SettingsUpdate(SettingsPreference.MuteDuringVoiceInput, IsEnabled: enabled));

    [RelayCommand]
    private Task SetLaunchAtLoginAsync(bool? enabled) =>
        ApplyAsync(new SettingsUpdate(SettingsPreference.LaunchAtLogin, IsEnabled: enabled), failure: enabled == true
            ? MivatroStrings.App.Desktop.Settings.EnableLaunchAtLoginFailed
            : MivatroStrings.App.Desktop.Settings.DisableLaunchAtLoginFailed);

    [RelayCommand]
    private Task SetShowInTaskbarAsync(bool? enabled) =>
        ApplyAsync(new SettingsUpdate(SettingsPreference.ShowInTaskbar, IsEnabled: enabled));

    [RelayCommand]
    private Task SetDevelopmentVoiceShortcutListeningAsync(bool? enabled) =>
        ApplyAsync(new SettingsUpdate(SettingsPreference.DevelopmentVoiceShortcutListening, IsEnabled: enabled));

    [RelayCommand]
    private async Task SelectVoiceInputModeAsync(SettingsOption? option)
    {
        // Nothing is written when the option is null, its id is not a mode name, or the keyboard
        // configuration has no document revision. Otherwise the revision read here is sent with
        // the change.
        if (option is null ||
            !Enum.TryParse<VoiceShortcutTriggerMode>(option.Id, out var mode) ||
            _keyboard.Current.Configuration.DocumentRevision is not { } revision)
            return;
        await _keyboardActions.UpdateVoiceShortcutTriggerModeAsync(mode, revision, CancellationToken.None);
        // Re-reads the shortcut text and the selected mode from the updated keyboard state.
        RefreshShortcut();
    }

    [RelayCommand]
    private async Task SelectDiagnosticWindowAsync(DiagnosticWindowOption? option)
    {
        // Only one export runs at a time; a selection made while one is running is ignored. The
        // flag is cleared in finally, even when the export throws.
        if (option is null || IsDiagnosticExportRunning)
            return;
        IsDiagnosticExportRunning = true;
        try
        {
            var result = await _diagnosticsExport.ExportAsync(option.Id, CancellationToken.None);
            // A cancelled export (the save dialog closed) shows nothing.
            var message = result.Status switch
            {
                LocalDiagnosticExportStatus.SavedComplete => MivatroStrings.App.Desktop.Settings.LocalDiagnosticsSavedComplete,
                LocalDiagnosticExportStatus.SavedPartial => MivatroStrings.App.Desktop.Settings.LocalDiagnosticsSavedPartial,
                LocalDiagnosticExportStatus.SavedUnknown => MivatroStrings.App.Desktop.Settings.LocalDiagnosticsSavedUnknown,
                LocalDiagnosticExportStatus.Failed => MivatroStrings.App.Desktop.Settings.LocalDiagnosticsFailed,
                _ => null
            };
            // The toast service is optional, so without it the outcome is silent.
            if (message is not null)
                _toasts?.Show(message, result.Status == LocalDiagnosticExportStatus.Failed ? AppToastKind.Error : AppToastKind.Success);
        }
        finally
        {
            IsDiagnosticExportRunning = false;
        }
    }

    [RelayCommand]
    private void OpenDiagnosticsFolder()
    {
        // A false return shows the same failure text as a failed export.
        if (!_diagnosticsExport.OpenDirectory())
            _toasts?.Show(MivatroStrings.App.Desktop.Settings.LocalDiagnosticsFailed, AppToastKind.Error);
    }

    [RelayCommand]
    private void OpenMicrophone()
    {
        // Falls back to the "system" id when no snapshot has loaded yet.
        _microphonePreview.SetSelection(Snapshot?.MicrophoneId ?? "system");
        IsMicrophoneDialogOpen = true;
        // The dialog opens even while the page is hidden, but levels start only if the page is
        // visible.
        _microphonePreview.SetActive(_microphonePreviewVisible);
    }

    [RelayCommand]
    private void CloseMicrophone()
    {
        // Levels stop before the dialog flag clears.
        _microphonePreview.SetActive(false);
        IsMicrophoneDialogOpen = false;
    }

    [RelayCommand]
    private void OpenLanguageVariant() => IsLanguageVariantDialogOpen = true;

    [RelayCommand]
    private void CloseLanguageVariant() => IsLanguageVariantDialogOpen = false;

    /// <summary>
    /// Listens for a new voice shortcut; the button shows the capture prompt, or the invalid prompt
    /// after a rejected candidate, the first confirmable candidate is committed and the capture
    /// ends with the session.
    /// </summary>
    [RelayCommand]
    private async Task BeginVoiceShortcutCaptureAsync()
    {
        // Only one capture runs at a time; a second request while capturing does nothing.
        if (IsVoiceShortcutCapturing)
            return;
        var begin = await _keyboardSessions.BeginVoiceShortcutCaptureAsync(
            new VoiceShortcutCaptureRequest(_keyboardContextId, Guid.NewGuid()), CancellationToken.None);
        // If no session starts, the capture state and the text stay unchanged.
        if (begin is not KeyboardSessionStarted { Session: var session })
            return;
        // The handle is stored before the flag is set, so a cancel arriving during the capture can
        // find it.
        _captureHandle = session.Handle;
        IsVoiceShortcutCapturing = true;
        VoiceShortcutText = WindowsShortcutPromptLocalizer.CapturePrompt(UiCultureState.CurrentUICulture);
        try
        {
            await foreach (var progress in session.WatchProgressAsync(CancellationToken.None))
            {
                if (progress.Kind == KeyboardSessionProgressKind.CandidateRejected)
                    VoiceShortcutText = WindowsShortcutPromptLocalizer.InvalidPrompt(UiCultureState.CurrentUICulture);
                else if (progress.Kind == KeyboardSessionProgressKind.CandidateReady && progress.Candidate is { } candidate)
                {
                    // The first ready candidate is confirmed and listening stops. A rejected
                    // candidate only changes the prompt.
                    await session.ConfirmCaptureAsync(candidate, CancellationToken.None);
                    break;
                }
            }

            // Cancellation and invalid-operation exceptions from the session end the capture
            // silently; any other exception propagates after the finally block runs.
            await session.Completion;
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
        {
        }
        finally
        {
            // After a cancel, or once a newer capture owns the handle, this session must not clear
            // the other capture's state.
            if (_captureHandle == session.Handle)
            {
                _captureHandle = null;
                IsVoiceShortcutCapturing = false;
            }

            // Always runs, replacing any prompt with the binding now in effect.
            RefreshShortcut();
        }
    }

    [RelayCommand]
    private void CancelKeyboardCapture()
    {
        if (_captureHandle is not { } handle)
            return;
        // Cleared before the session is cancelled, so the capture's finally block sees a different
        // handle and skips its reset. A second cancel finds null and does nothing.
        _captureHandle = null;
        IsVoiceShortcutCapturing = false;
        _keyboardSessions.CancelSession(handle);
    }

    /// <summary>
    /// Automatic dictionary learning: the row shows the signed-in account's answer to the learning
    /// notice and, unless learning is allowed, opens the notice (LearningDisclosure.OpenCommand).
    /// </summary>
    public DictionaryLearningDisclosureViewModel LearningDisclosure { get; }

    /// <summary>
    /// A null option writes nothing. The optional callback receives the chosen option only after a
    /// successful write.
    /// </summary>
    private Task UpdateAsync(SettingsOption? option, SettingsPreference preference, Action<SettingsOption>? applied = null) =>
        option is null ? Task.CompletedTask : ApplyAsync(new SettingsUpdate(preference, option.Id), () => applied?.Invoke(option));

    /// <summary>
    /// The callback runs only on success. The failure toast appears only when failure text is given
    /// and a toast service exists.
    /// </summary>
    private async Task ApplyAsync(SettingsUpdate update, Action? applied = null, string? failure = null)
    {
        var result = await _settings.UpdateAsync(update, CancellationToken.None);
        // A refused write is shown by re-reading the saved state, and by its failure text where
        // one is given.
        if (result.Succeeded)
            applied?.Invoke();
        else if (failure is not null)
            _toasts?.Show(failure, AppToastKind.Error);
        // Reloads after every write, successful or not, so the screen shows what was actually
        // saved.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var snapshot = await _settings.GetAsync(CancellationToken.None);
        Snapshot = snapshot;
        // The group view models are rebuilt on every reload; RefreshLocalization reaches only the
        // current ones.
        LanguageVariantGroups = snapshot.LanguageVariants.Select(group => new LanguageVariantGroupViewModel(group)).ToArray();
        // Keeps the microphone preview on the saved device.
        _microphonePreview.SetSelection(snapshot.MicrophoneId);
    }

    private void RefreshShortcut()
    {
        var bindingSet = _keyboard.Current.Configuration.TrustedBindingSet;
        // Empty when there is no trusted binding set.
        VoiceShortcutText = bindingSet is null
            ? string.Empty
            : OnboardingShortcutDisplayLocalizer.Localize(
                bindingSet.Binding,
                _bindingDisplay.Project(bindingSet.Binding),
                UiCultureState.CurrentUICulture).DisplayName;
        // The selected mode is read from the same configuration, so it is refreshed together with
        // the text.
        OnPropertyChanged(nameof(SelectedVoiceInputModeId));
    }
}
