/*
 * Builds the settings view and applies settings changes for the desktop app. GetAsync loads stored
 * preferences, the microphone selection, launch-at-login status and current environment readiness,
 * and merges them into one snapshot. Loading also pushes the stored indicator position and taskbar
 * visibility into the running UI. UpdateAsync records a local diagnostic and, for known
 * categories, analytics events. It then sends the request to a handler for that preference, which
 * checks the input, persists the change and then applies runtime effects. The class keeps no
 * mutable state beyond its injected services.
 */
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

internal sealed class DesktopSettingsService : ISettingsService
{
    /// <summary>
    /// Expression-bodied, so each read builds a new array. "system" comes first with a localized
    /// label, and the fixed locales after it are labeled with their native names.
    /// </summary>
    private static SettingsOption[] InterfaceLanguages =>
    [
        new("system", MivatroStrings.App.Desktop.Settings.InterfaceLanguage.FollowSystem),
        new("en-US", NativeLocaleNameOrEllipsis("en-US")),
        new("zh-CN", NativeLocaleNameOrEllipsis("zh-CN")),
        new("de-DE", NativeLocaleNameOrEllipsis("de-DE")),
        new("ja-JP", NativeLocaleNameOrEllipsis("ja-JP")),
        new("ar-SA", NativeLocaleNameOrEllipsis("ar-SA"))
    ];
    /// <summary>
    /// "auto" always comes first, followed by each selectable input language keyed by its Id.
    /// CreateVariants looks up variant language Ids here with Single, which throws if an Id is
    /// missing from this list or appears more than once.
    /// </summary>
    private static SettingsOption[] SpokenLanguages =>
    [new("auto", MivatroStrings.App.Desktop.Settings.AutoDetectLanguage),
        .. VoiceInputLanguageCatalog.SelectableInputLanguages.Select(language =>
            new SettingsOption(language.Id, NativeLocaleNameOrEllipsis(language.DefaultLocale)))];
    /// <summary>
    /// Maps each configurable language Id to its supported locales, where each option uses the raw
    /// locale string as both Id and label. ToDictionary throws on a duplicate language Id. The
    /// ordinal comparer makes the lookups in UpdateLanguageVariantAsync case-sensitive.
    /// </summary>
    private static IReadOnlyDictionary<string, SettingsOption[]> Variants =>
        VoiceInputLanguageCatalog.ConfigurableVariantLanguages.ToDictionary(
            language => language.Id,
            language => language.SupportedVariantLocales
                .Select(locale => new SettingsOption(locale, locale))
                .ToArray(),
            StringComparer.Ordinal);
    /// <summary>
    /// App preferences and the microphone selection live in separate stores. The microphone store
    /// is written directly only when the system default is chosen.
    /// </summary>
    private readonly ISettingsPreferencesStore _preferencesStore; private readonly IMicrophonePreferenceStore _microphonePreferences;
    private readonly IEnvironmentReadinessStateSource _readiness; private readonly IMicrophoneReadinessActions _microphoneActions;
    private readonly ISettingsIslandPositionPreferenceController _islandPosition;
    private readonly ILaunchAtLoginService _launchAtLogin;
    private readonly IAnalyticsClient _analytics;
    private readonly ILocalDiagnostics _localDiagnostics;
    /// <summary>
    /// Receives the development voice shortcut state, but only after that state has been persisted.
    /// </summary>
    private readonly KeyboardRuntimeEligibilityCoordinator _runtimeEligibility;
    private readonly IMainWindowTaskbarVisibilityController _taskbarVisibility;

    /// <summary>
    /// Every dependency except local diagnostics is required, and a null one throws
    /// ArgumentNullException.
    /// </summary>
    public DesktopSettingsService(ISettingsPreferencesStore preferencesStore, IMicrophonePreferenceStore microphonePreferences,
        IEnvironmentReadinessStateSource readiness, IMicrophoneReadinessActions microphoneActions, ISettingsIslandPositionPreferenceController islandPosition,
        ILaunchAtLoginService launchAtLogin, IAnalyticsClient analytics, KeyboardRuntimeEligibilityCoordinator runtimeEligibility,
        IMainWindowTaskbarVisibilityController taskbarVisibility, ILocalDiagnostics? localDiagnostics = null)
    {
        _preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
        _microphonePreferences = microphonePreferences ?? throw new ArgumentNullException(nameof(microphonePreferences));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _microphoneActions = microphoneActions ?? throw new ArgumentNullException(nameof(microphoneActions));
        _islandPosition = islandPosition ?? throw new ArgumentNullException(nameof(islandPosition));
        _launchAtLogin = launchAtLogin ?? throw new ArgumentNullException(nameof(launchAtLogin));
        _analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
        // Missing diagnostics fall back to a no-op instance, so the rest of the class never
        // null-checks _localDiagnostics.
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        _runtimeEligibility = runtimeEligibility ?? throw new ArgumentNullException(nameof(runtimeEligibility));
        _taskbarVisibility = taskbarVisibility ?? throw new ArgumentNullException(nameof(taskbarVisibility));
    }

    /// <summary>
    /// Runs the load under the SettingsLoad diagnostic stage, so failures and timing are attributed
    /// to settings loading.
    /// </summary>
    public Task<SettingsSnapshot> GetAsync(CancellationToken cancellationToken) => LocalDiagnosticRunner.RunAsync(_localDiagnostics,
        DiagnosticFeature.Settings, DiagnosticStage.SettingsLoad, () => GetCoreAsync(cancellationToken));

    /// <summary>
    /// Reading settings has side effects. The loaded indicator position and taskbar visibility are
    /// applied to the UI before the remaining data is fetched.
    /// </summary>
    private async Task<SettingsSnapshot> GetCoreAsync(CancellationToken cancellationToken)
    {
        var preferences = await _preferencesStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        _islandPosition.Apply(preferences.Preferences.RecordingIndicatorPosition);
        _taskbarVisibility.Apply(preferences.Preferences.ShowInTaskbar);
        var microphone = await _microphonePreferences.LoadAsync(cancellationToken).ConfigureAwait(false);
        var launchAtLogin = await _launchAtLogin.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // First-run default: if launch at login was never initialized and the platform allows
        // changing it, the code tries to enable it. The preferences are marked initialized only
        // when the change is applied and reported enabled. Otherwise the flag stays false and the
        // next GetAsync tries again.
        if (!preferences.Preferences.LaunchAtLoginInitialized && launchAtLogin.CanChange)
        {
            var result = await _launchAtLogin.SetEnabledAsync(true, cancellationToken).ConfigureAwait(false);
            if (result.Kind == LaunchAtLoginUpdateKind.Applied && result.Status.IsEnabled)
            {
                // The snapshot reports the freshly applied status. The local preferences object is
                // not reloaded, so it still shows the old values.
                launchAtLogin = result.Status;
                await _preferencesStore.UpdateAsync(current => current with
                {
                    LaunchAtLogin = true,
                    LaunchAtLoginInitialized = true
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        // Own preferences count as changeable unless the load reported that platform storage is
        // unavailable.
        return CreateSnapshot(preferences.Preferences, microphone, _readiness.Current, launchAtLogin,
            preferences.Kind != SettingsPreferencesLoadKind.PlatformStorageUnavailable);
    }

    /// <summary>
    /// Validation and persistence happen in UpdateCoreAsync. This wrapper only records the outcome
    /// in local diagnostics and analytics, and it rethrows every exception.
    /// </summary>
    public async Task<SettingsUpdateResult> UpdateAsync(SettingsUpdate update, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        using var local = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.Settings, DiagnosticStage.SettingsSave, setting: update.Preference);
        // Maps each preference to an analytics category. DevelopmentVoiceShortcutListening and
        // unknown values map to null, so they still get local diagnostics but no analytics events.
        var category = update.Preference switch { SettingsPreference.InterfaceLanguage => "interface_language",
            SettingsPreference.SpokenLanguage => "spoken_language", SettingsPreference.LanguageVariant => "language_variant",
            SettingsPreference.InteractionSounds => "interaction_sounds", SettingsPreference.MuteDuringVoiceInput => "mute_during_voice_input",
            SettingsPreference.Microphone => "microphone", SettingsPreference.RecordingIndicatorPosition => "recording_indicator_position",
            SettingsPreference.LaunchAtLogin => "launch_at_login", SettingsPreference.ShowInTaskbar => "show_in_taskbar", _ => null };
        // When category is null, operation stays null and every later operation?. call is skipped.
        var operation = category is null ? null : AnalyticsTelemetry.Begin(_analytics, "mivatro.settings.change_started",
            AnalyticsProperties.Strings(("setting_category", category)));
        try
        {
            var result = await UpdateCoreAsync(local, update, cancellationToken).ConfigureAwait(false);
            // A failure result is turned into a diagnostic reason through its error code. A
            // success result uses DiagnosticReason.None.
            local.Finish(result.Succeeded ? DiagnosticKind.Succeeded : DiagnosticKind.Failed,
                result.Succeeded ? DiagnosticReason.None : DiagnosticReasons.FromCode(result.ErrorCode));
            operation?.Finish("mivatro.settings.change_finished", result.Succeeded ? "success" : "failed",
                result.Succeeded ? null : AnalyticsTelemetry.Failure(result.ErrorCode, "settings"));
            // The "changed" event is captured only after a successful finish, never after a
            // failure.
            if (result.Succeeded) operation?.Capture("mivatro.settings.changed", null);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as cancelled rather than failed before it is rethrown.
            local.Finish(DiagnosticKind.Cancelled, DiagnosticReason.Cancelled);
            operation?.Finish("mivatro.settings.change_finished", "cancelled");
            throw;
        }
        catch (Exception exception)
        {
            // Other exceptions carry no error code, so analytics records a failure with a null
            // code.
            local.Fail(exception);
            operation?.Finish("mivatro.settings.change_finished", "failed", AnalyticsTelemetry.Failure(null, "settings"));
            throw;
        }
    }

    /// <summary>
    /// Dispatches on the preference. The two language cases store a null Value as an empty string
    /// without further checks. The boolean cases dereference IsEnabled inside mutate, which only
    /// runs after UpdateBooleanAsync has rejected a null IsEnabled. Only ShowInTaskbar passes an
    /// afterApply hook, and that hook applies taskbar visibility from the persisted preferences.
    /// </summary>
    private async Task<SettingsUpdateResult> UpdateCoreAsync(LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        return update.Preference switch
        {
            SettingsPreference.InterfaceLanguage => await UpdatePreferencesAsync(local, update,
                preferences => preferences with { InterfaceLanguageId = update.Value ?? string.Empty }, "interface_language", cancellationToken).ConfigureAwait(false),
            SettingsPreference.SpokenLanguage => await UpdatePreferencesAsync(local, update,
                preferences => preferences with { SpokenLanguageId = update.Value ?? string.Empty }, "spoken_language", cancellationToken).ConfigureAwait(false),
            SettingsPreference.LanguageVariant => await UpdateLanguageVariantAsync(local, update, cancellationToken).ConfigureAwait(false),
            SettingsPreference.InteractionSounds => await UpdateBooleanAsync(local, update,
                preferences => preferences with { InteractionSoundsEnabled = update.IsEnabled!.Value }, "interaction_sounds", null, cancellationToken).ConfigureAwait(false),
            SettingsPreference.MuteDuringVoiceInput => await UpdateBooleanAsync(local, update,
                preferences => preferences with { MuteDuringVoiceInput = update.IsEnabled!.Value }, "mute_during_voice_input", null, cancellationToken).ConfigureAwait(false),
            SettingsPreference.RecordingIndicatorPosition => await UpdatePositionAsync(local, update, cancellationToken).ConfigureAwait(false),
            SettingsPreference.Microphone => await UpdateMicrophoneAsync(local, update, cancellationToken).ConfigureAwait(false),
            SettingsPreference.LaunchAtLogin => await UpdateLaunchAtLoginAsync(local, update, cancellationToken).ConfigureAwait(false),
            SettingsPreference.ShowInTaskbar => await UpdateBooleanAsync(local, update,
                preferences => preferences with { ShowInTaskbar = update.IsEnabled!.Value }, "show_in_taskbar", preferences =>
                    _taskbarVisibility.Apply(preferences.ShowInTaskbar), cancellationToken).ConfigureAwait(false),
            SettingsPreference.DevelopmentVoiceShortcutListening => await UpdateDevelopmentVoiceShortcutListeningAsync(local, update, cancellationToken).ConfigureAwait(false),
            _ => SettingsUpdateResult.Failure("settings_unknown_preference")
        };
    }

    /// <summary>
    /// Fails when the feature is unavailable, before the value is even inspected. Enabling or
    /// disabling always marks the setting as initialized.
    /// </summary>
    private async Task<SettingsUpdateResult> UpdateDevelopmentVoiceShortcutListeningAsync(
        LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        if (!DevelopmentVoiceShortcutListeningSettings.IsAvailable)
        {
            return SettingsUpdateResult.Failure("settings_development_voice_shortcut_unavailable");
        }
        if (update.IsEnabled is not bool requested)
        {
            return SettingsUpdateResult.Failure("settings_invalid_boolean");
        }

        var result = await local.StepAsync(DiagnosticStage.Commit, () => _preferencesStore.UpdateAsync(preferences => preferences with
        {
            DevelopmentVoiceShortcutListeningEnabled = requested,
            DevelopmentVoiceShortcutListeningInitialized = true
        }, cancellationToken), value => value.Succeeded
            ? (DiagnosticKind.Succeeded, DiagnosticReason.None)
            : (DiagnosticKind.Failed, DiagnosticReason.PersistenceFailed)).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return SettingsUpdateResult.Failure("settings_persistence_failed");
        }
        // The coordinator is given the persisted value from the store result rather than the
        // requested value.
        _runtimeEligibility.SetDevelopmentVoiceShortcutListening(
            isAvailable: true,
            isEnabled: result.Preferences.DevelopmentVoiceShortcutListeningEnabled);
        return SettingsUpdateResult.Success();
    }

    private async Task<SettingsUpdateResult> UpdateLanguageVariantAsync(
        LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        // Four conditions must hold: both the scope and the value are non-blank, the scope is a
        // configurable language, and the value is one of that language's supported locales under
        // ordinal comparison. For example, a scope that is absent from Variants fails here without
        // touching the store.
        if (string.IsNullOrWhiteSpace(update.ScopeId) || string.IsNullOrWhiteSpace(update.Value) ||
            !Variants.TryGetValue(update.ScopeId, out var options) || options.All(option => option.Id != update.Value))
        {
            return SettingsUpdateResult.Failure("settings_invalid_language_variant");
        }
        // Copies the existing map and then sets one key. This keeps the variants saved for other
        // scopes and leaves the previous preferences record's dictionary unchanged.
        return await UpdatePreferencesAsync(local, update, preferences => preferences with
        {
            LanguageVariants = new Dictionary<string, string>(preferences.LanguageVariants, StringComparer.Ordinal)
            {
                [update.ScopeId] = update.Value
            }
        }, "language_variant", cancellationToken).ConfigureAwait(false);
    }

    private Task<SettingsUpdateResult> UpdateBooleanAsync(LocalDiagnosticOperation local, SettingsUpdate update, Func<SettingsPreferences, SettingsPreferences> mutate,
        string category, Action<SettingsPreferences>? afterApply, CancellationToken cancellationToken)
    {
        // A null IsEnabled fails synchronously, so mutate never runs and the store is never
        // touched.
        return update.IsEnabled is null ? Task.FromResult(SettingsUpdateResult.Failure("settings_invalid_boolean")) : UpdatePreferencesAsync(local, update, mutate, category, cancellationToken, afterApply);
    }

    private async Task<SettingsUpdateResult> UpdatePositionAsync(LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        // Enum.TryParse also accepts numeric strings such as "42", which yield undefined values.
        // Enum.IsDefined rejects those, so only named positions, matched case-insensitively, are
        // stored.
        if (update.Value is null || !Enum.TryParse(update.Value, ignoreCase: true, out RecordingIndicatorPosition position) || !Enum.IsDefined(position))
        {
            return SettingsUpdateResult.Failure("settings_invalid_recording_indicator_position");
        }

        return await UpdatePreferencesAsync(local, update,
            preferences => preferences with { RecordingIndicatorPosition = position },
            "recording_indicator_position", cancellationToken).ConfigureAwait(false);
    }

    private async Task<SettingsUpdateResult> UpdateLaunchAtLoginAsync(LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        if (update.IsEnabled is not bool enabled)
        {
            return SettingsUpdateResult.Failure("settings_invalid_boolean");
        }

        // The platform change happens before persistence, so a preference is stored only for a
        // state the platform actually applied.
        var launchResult = await local.StepAsync(DiagnosticStage.RuntimeApply,
            () => _launchAtLogin.SetEnabledAsync(enabled, cancellationToken),
            value => value.Kind == LaunchAtLoginUpdateKind.Applied && value.Status.IsEnabled == enabled
                ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.OperationFailed)).ConfigureAwait(false);
        // "Applied" with a status that differs from the request still counts as a failure. The
        // Unavailable kind gets its own error code, and every other outcome is reported as a
        // general failure.
        if (launchResult.Kind != LaunchAtLoginUpdateKind.Applied || launchResult.Status.IsEnabled != enabled)
        {
            return SettingsUpdateResult.Failure(launchResult.Kind == LaunchAtLoginUpdateKind.Unavailable
                ? "settings_launch_at_login_unavailable" : "settings_launch_at_login_failed");
        }
        // Stores the new value and marks the setting initialized, which stops GetCoreAsync from
        // applying its first-run default later.
        await local.StepAsync(DiagnosticStage.Commit, () => _preferencesStore.UpdateAsync(
            current => current with { LaunchAtLogin = enabled, LaunchAtLoginInitialized = true }, cancellationToken),
            value => value.Succeeded ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.PersistenceFailed)).ConfigureAwait(false);
        return SettingsUpdateResult.Success();
    }

    private async Task<SettingsUpdateResult> UpdatePreferencesAsync(LocalDiagnosticOperation local, SettingsUpdate update, Func<SettingsPreferences, SettingsPreferences> mutate,
        string category, CancellationToken cancellationToken, Action<SettingsPreferences>? afterApply = null)
    {
        // The store applies mutate to its current preferences and returns the resulting record.
        // That record drives the runtime effects below.
        var result = await local.StepAsync(DiagnosticStage.Commit, () => _preferencesStore.UpdateAsync(mutate, cancellationToken),
            value => value.Succeeded ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.PersistenceFailed)).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return SettingsUpdateResult.Failure("settings_persistence_failed");
        }
        // Every successful preference write reapplies the indicator position, whichever setting
        // changed. The optional hook runs after it.
        _islandPosition.Apply(result.Preferences.RecordingIndicatorPosition);
        afterApply?.Invoke(result.Preferences);
        return SettingsUpdateResult.Success();
    }

    private async Task<SettingsUpdateResult> UpdateMicrophoneAsync(LocalDiagnosticOperation local, SettingsUpdate update, CancellationToken cancellationToken)
    {
        // Resolution uses the current readiness snapshot. An unknown endpoint, or device data that
        // has not loaded, fails with the "unavailable" code.
        if (string.IsNullOrWhiteSpace(update.Value) || !TryResolveMicrophone(update.Value, _readiness.Current, out var target))
        {
            return SettingsUpdateResult.Failure("settings_microphone_unavailable");
        }
        // The system default is saved straight to the microphone store without any probe.
        if (target.Kind == MicrophoneProbeTargetKind.SystemDefault)
        {
            var result = await local.StepAsync(DiagnosticStage.Commit,
                () => _microphonePreferences.SaveAsync(MicrophoneSelection.SystemDefault(), cancellationToken),
                value => value.Kind == MicrophonePreferenceWriteResultKind.Written ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.PersistenceFailed)).ConfigureAwait(false);
            return result.Kind == MicrophonePreferenceWriteResultKind.Written
                ? SettingsUpdateResult.Success()
                : SettingsUpdateResult.Failure("settings_microphone_write_failed");
        }
        // A specific endpoint must pass a full check first. The check has to report Started and
        // return a revision.
        var check = await local.StepAsync(DiagnosticStage.LocalProbe,
            () => _microphoneActions.RunFullCheckAsync(FullCheckReason.CandidateSelection, target, cancellationToken),
            value => value.Kind == RunFullCheckResultKind.Started ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.OperationFailed)).ConfigureAwait(false);
        if (check.Kind != RunFullCheckResultKind.Started || check.Revision is not { } revision)
        {
            return SettingsUpdateResult.Failure("settings_microphone_reconfiguration_failed");
        }
        // Commits the preference for the probed revision. Any result other than Committed is
        // reported as a reconfiguration failure.
        var commit = await local.StepAsync(DiagnosticStage.Commit,
            () => _microphoneActions.CommitProbedPreferenceAsync(revision, cancellationToken),
            value => value.Kind == CommitProbedPreferenceResultKind.Committed ? (DiagnosticKind.Succeeded, DiagnosticReason.None) : (DiagnosticKind.Failed, DiagnosticReason.PersistenceFailed)).ConfigureAwait(false);
        return commit.Kind == CommitProbedPreferenceResultKind.Committed
            ? SettingsUpdateResult.Success()
            : SettingsUpdateResult.Failure("settings_microphone_reconfiguration_failed");
    }

    /// <summary>
    /// Microphone options are "system" followed by the active devices. A saved endpoint is shown as
    /// selected only while it is still in that list. For example, if the saved endpoint is
    /// unplugged, the snapshot selects "system". Changing the microphone is allowed only when
    /// device data has loaded. The four trailing capability flags all share
    /// canChangeOwnPreferences.
    /// </summary>
    private static SettingsSnapshot CreateSnapshot(SettingsPreferences preferences, MicrophoneSelection microphone, EnvironmentReadinessState readiness,
        LaunchAtLoginStatus launchAtLogin, bool canChangeOwnPreferences)
    {
        var devices = DevicesFrom(readiness);
        var microphoneOptions = new List<SettingsOption> { new("system", MivatroStrings.App.Desktop.Settings.SystemDefault) };
        microphoneOptions.AddRange(devices.Select(device => new SettingsOption(device.Id, device.DisplayName)));
        var options = microphoneOptions.ToArray();
        var selected = microphone.Kind == MicrophoneSelectionKind.Endpoint && microphone.EndpointId is { } endpoint && devices.Any(device => device.Id == endpoint)
            ? endpoint : "system";
        var hasAvailableDevices = HasAvailableDevices(readiness);
        return new SettingsSnapshot(InterfaceLanguages, preferences.InterfaceLanguageId, SpokenLanguages, preferences.SpokenLanguageId, CreateVariants(preferences),
            options, selected, preferences.InteractionSoundsEnabled, preferences.MuteDuringVoiceInput, launchAtLogin.IsEnabled,
            preferences.ShowInTaskbar,
            preferences.RecordingIndicatorPosition, new SettingsCapabilities(CanChangeShortcut: true, CanChangeMicrophone: hasAvailableDevices, CanChangeLaunchAtLogin: launchAtLogin.CanChange,
                canChangeOwnPreferences, canChangeOwnPreferences, canChangeOwnPreferences, canChangeOwnPreferences),
            DevelopmentVoiceShortcutListeningSettings.IsAvailable,
            DevelopmentVoiceShortcutListeningSettings.IsRuntimeShortcutEnabled(
                preferences.DevelopmentVoiceShortcutListeningEnabled),
            MicrophoneLevelFrom(readiness));
    }

    /// <summary>
    /// One group per configurable language, labeled with that language's spoken-language display
    /// name. The selection is the saved variant, or else the first supported locale. pair.Value[0]
    /// requires each such language to list at least one locale.
    /// </summary>
    private static IReadOnlyList<LanguageVariantGroup> CreateVariants(SettingsPreferences preferences) => Variants.Select(pair =>
        new LanguageVariantGroup(pair.Key, SpokenLanguages.Single(option => option.Id == pair.Key).DisplayName, pair.Value,
            preferences.LanguageVariants.TryGetValue(pair.Key, out var saved) ? saved : pair.Value[0].Id)).ToArray();

    /// <summary>
    /// When no native name is known, the label falls back to an ellipsis.
    /// </summary>
    private static string NativeLocaleNameOrEllipsis(string locale) =>
        SharedLocalizationCatalog.GetNativeLocaleName(locale) ?? "…";
    /// <summary>
    /// Returns an empty list when there is no snapshot or when its capture devices have not loaded.
    /// </summary>
    private static IReadOnlyList<MicrophoneDevice> DevicesFrom(EnvironmentReadinessState state) =>
        SnapshotFrom(state)?.CaptureDevices is { Kind: CaptureDevicesKind.Loaded } capture ? capture.ActiveDevices : [];
    /// <summary>
    /// True only when the snapshot's capture devices have loaded, even if that list of active
    /// devices is empty.
    /// </summary>
    private static bool HasAvailableDevices(EnvironmentReadinessState state) =>
        SnapshotFrom(state) is { CaptureDevices.Kind: CaptureDevicesKind.Loaded };
    private static int? MicrophoneLevelFrom(EnvironmentReadinessState state) =>
        SnapshotFrom(state)?.LocalProbe.CoarseMicrophoneLevel;
    /// <summary>
    /// Checking and refresh-failed states reuse the previous snapshot, so the view keeps the last
    /// known devices and level. Any other state yields null.
    /// </summary>
    private static EnvironmentReadinessSnapshot? SnapshotFrom(EnvironmentReadinessState state) => state switch
    {
        EnvironmentReadinessState.ReadyState ready => ready.Snapshot,
        EnvironmentReadinessState.CheckingState checking => checking.PreviousSnapshot,
        EnvironmentReadinessState.RefreshFailedState failed => failed.PreviousSnapshot,
        _ => null
    };
    /// <summary>
    /// The target starts as the system default, but even "system" is rejected when device data has
    /// not loaded. A device Id is accepted only if it is among the active devices.
    /// </summary>
    private static bool TryResolveMicrophone(string value, EnvironmentReadinessState readiness, out MicrophoneProbeTarget target)
    {
        target = MicrophoneProbeTarget.SystemDefault();
        if (!HasAvailableDevices(readiness)) return false;
        if (value == "system") return true;
        var devices = DevicesFrom(readiness);
        if (!devices.Any(device => device.Id == value)) return false;
        target = MicrophoneProbeTarget.Endpoint(value);
        return true;
    }
}
