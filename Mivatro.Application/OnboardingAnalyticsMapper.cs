/*
 * Turns an onboarding analytics record into a named AnalyticsEvent, or returns false with no event
 * when the id, the record or any enum it carries has no mapping. Fact records take a short path
 * that merges their own fields with id, stage and page properties. Every other record type goes
 * through one switch: its arm, guarded by the small Try* enum-to-text helpers, adds
 * platform-spelled string properties to a shared dictionary and yields the event name. That
 * dictionary is then lifted into AnalyticsProperties and overlaid with typed values and
 * shared-vocabulary stage names, with the platform spellings kept under platform_-prefixed keys.
 */
using System.Globalization;

namespace Mivatro.Application;

public static class OnboardingAnalyticsMapper
{
    /// <summary>
    /// Returns false with analyticsEvent null in these cases: onboardingId is not a GUID in
    /// hyphenated "D" form, the record is null, or its Stage is not one of the four mapped steps.
    /// It also returns false for a record whose type has no arm or whose arm guard rejects it.
    /// </summary>
    public static bool TryCreate(string onboardingId, OnboardingAnalyticsRecord analyticsRecord, out AnalyticsEvent? analyticsEvent)
    {
        // Set first so that every false return leaves the out value null.
        analyticsEvent = null;

        // The "D" format needs the 8-4-4-4-12 hyphenated layout, so braced or unhyphenated ids
        // return false here.
        if (!Guid.TryParseExact(onboardingId, "D", out var id)
            || analyticsRecord is null
            || !TryStage(analyticsRecord.Stage, out var platformStage))
        {
            return false;
        }

        // Keys compare ordinally. onboarding_id is rewritten from the parsed Guid, so an uppercase
        // input comes out lowercase, while flow_id later carries the caller's string unchanged.
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding_id"] = id.ToString("D"),
            ["stage"] = platformStage
        };

        // Fact records bypass the switch and this dictionary entirely; their Fields are merged
        // with id and stage properties and the method returns here.
        if (analyticsRecord is OnboardingFactAnalytics factRecord)
        {
            // An auth-page fact reports both stage and page as "auth". Otherwise stage uses the
            // shared vocabulary and page the page vocabulary, so a Permissions fact gets stage
            // microphone_permission and page permission_setup. Both onboarding_id and flow_id
            // carry the input string as given, not the reformatted Guid.
            analyticsEvent = new(
                factRecord.Name,
                factRecord.Fields.Merge(AnalyticsProperties.Strings(
                    ("onboarding_id", onboardingId),
                    ("flow_id", onboardingId),
                    ("stage", factRecord.AuthPage ? "auth" : SharedStage(factRecord.Stage)),
                    ("platform_stage", platformStage),
                    ("page", factRecord.AuthPage ? "auth" : Page(factRecord.Stage)))));
            return true;
        }

        // Each arm's when clause runs before Add, so properties only grows for the arm that
        // matches. A record whose guard fails moves on to later arms and, failing those, reaches
        // the discard, which yields null. Because Add throws on a repeated key, no arm may add
        // onboarding_id or stage again. Guards limit stage_shown to StageIndex 1 to 3, reject an
        // Unknown permission check state, require a non-empty ExternalStepId for external steps
        // and a non-null Blocker for stage_blocked.
        var eventName = analyticsRecord switch
        {
            OnboardingStartedAnalytics startedRecord when
                TryEntrypoint(startedRecord.Entrypoint, out var platformEntrypoint) &&
                TryResumeKind(startedRecord.ResumeKind, out var platformResumeKind) => Add(
                    properties,
                    "mivatro.onboarding.started",
                    ("entrypoint", platformEntrypoint),
                    ("resume_kind", platformResumeKind),
                    ("is_first_run", startedRecord.IsFirstRun ? "true" : "false")),

            OnboardingStageShownAnalytics { StageIndex: >= 1 and <= 3 } shownStage when
                TryStageStatus(shownStage.Status, out var stageStatus) => Add(
                    properties,
                    "mivatro.onboarding.stage_shown",
                    ("stage_index", shownStage.StageIndex.ToString(CultureInfo.InvariantCulture)),
                    ("stage_status", stageStatus)),
            OnboardingStageTransitionAnalytics transition when
                TryStage(transition.PreviousStage, out var previousStage) &&
                TryStage(transition.NextStage, out var nextStage) &&
                TryTransitionReason(transition.Reason, out var transitionReason) => Add(
                    properties,
                    "mivatro.onboarding.stage_transition",
                    ("previous_stage", previousStage),
                    ("next_stage", nextStage),
                    ("transition_reason", transitionReason)),
            OnboardingPermissionStateCheckedAnalytics permissionCheck when
                TryObservedPermissionState(permissionCheck.PermissionState, out var permissionState) &&
                TryCheckTrigger(permissionCheck.Trigger, out var checkTrigger) => Add(
                    properties,
                    "mivatro.onboarding.permission_state_checked",
                    ("permission_kind", "microphone"),
                    ("permission_state", permissionState),
                    ("check_trigger", checkTrigger)),
            OnboardingExternalStepOpenedAnalytics external when
                external.ExternalStepId != Guid.Empty &&
                TrySettingsDestination(external.Destination, out var destination) &&
                TryPermissionState(external.StateBeforeOpen, out var stateBeforeOpen) => Add(
                    properties,
                    "mivatro.onboarding.external_step_opened",
                    ("external_step_id", external.ExternalStepId.ToString("D")),
                    ("external_destination", destination),
                    ("state_before_open", stateBeforeOpen)),
            OnboardingExternalStepReturnedAnalytics external when
                external.ExternalStepId != Guid.Empty &&
                TrySettingsDestination(external.Destination, out var destination) &&
                TryExternalReturnResult(external.ReturnResult, out var returnResult) &&
                TryPermissionState(external.StateBeforeReturn, out var stateBeforeReturn) &&
                TryPermissionState(external.StateAfterReturn, out var stateAfterReturn) &&
                TryElapsedBucket(external.ElapsedBucket, out var elapsedBucket) => Add(
                    properties,
                    "mivatro.onboarding.external_step_returned",
                    ("external_step_id", external.ExternalStepId.ToString("D")),
                    ("external_destination", destination),
                    ("return_result", returnResult),
                    ("return_source", "application_activation"),
                    ("return_trigger", "settings_return"),
                    ("state_before_return", stateBeforeReturn),
                    ("state_after_return", stateAfterReturn),
                    ("elapsed_bucket", elapsedBucket)),
            OnboardingStageBlockedAnalytics { Blocker: { } blocker } when
                TryBlockerOwner(blocker.Owner, out var blockerOwner) &&
                TryFailureCode(blocker.FailureCode, out var failureCode) &&
                TryRecoveryAction(blocker.RecoveryAction, out var recoveryKind) => Add(
                    properties,
                    "mivatro.onboarding.stage_blocked",
                    ("owner", blockerOwner),
                    ("failure_code", failureCode),
                    ("recovery_kind", recoveryKind)),
            OnboardingRecoveryActionAnalytics recoveryAction when
                TryRecoveryAction(recoveryAction.Action, out var action) &&
                TryRecoveryResult(recoveryAction.Result, out var actionResult) => Add(
                    properties,
                    "mivatro.onboarding.recovery_action",
                    ("action", action),
                    ("action_result", actionResult)),
            OnboardingShortcutCaptureAnalytics capture when
                TryShortcutCaptureAction(capture.Action, out var captureAction) => Add(
                    properties,
                    "mivatro.onboarding.shortcut_capture",
                    ("capture_action", captureAction)),
            OnboardingSetupCompletedAnalytics {
                // setup_completed is produced only for a record at Completing whose last stage was
                // ShortcutCheck. The permission, test and shortcut states are written as fixed
                // success values instead of being read from the record. last_stage is therefore
                // always "shortcut_check" before the translation loop below.
                Stage: OnboardingStep.Completing,
                LastStage: OnboardingStep.ShortcutCheck } completion when
                    TryCompletionReason(completion.CompletionReason, out var completionReason) &&
                    TryStage(completion.LastStage, out var lastStage) => Add(
                        properties,
                        "mivatro.onboarding.setup_completed",
                        ("setup_outcome", "completed"),
                        ("completion_reason", completionReason),
                        ("microphone_permission_state", "allowed"),
                        ("microphone_test_state", "succeeded"),
                        ("shortcut_state", "passed"),
                        ("last_stage", lastStage)),
            _ => null
        };

        // Null means no arm matched; the base entries already in properties are discarded with it.
        if (eventName is null)
        {
            return false;
        }

        // FromLegacy lifts the string dictionary into AnalyticsProperties. The Set calls then
        // write flow_id, platform_stage, and stage in the shared vocabulary, except for
        // setup_completed, which reports "main_app". For example, a MicrophoneCheck record ends
        // with platform_stage microphone_check and stage microphone_test.
        var mappedProperties = AnalyticsProperties.FromLegacy(properties)
            .Set("flow_id", AnalyticsValue.Text(onboardingId))
            .Set("platform_stage", AnalyticsValue.Text(platformStage))
            .Set("stage", AnalyticsValue.Text(
                eventName == "mivatro.onboarding.setup_completed"
                    ? "main_app"
                    : SharedStage(analyticsRecord.Stage)));
        // Only the stage_shown arm adds stage_status. The platform status is kept under
        // platform_stage_status, and stage_status collapses to three values: satisfied when the
        // record's Satisfied is true, blocked when the platform status was blocked, otherwise
        // shown. For example, Ready with Satisfied false becomes shown.
        if (properties.TryGetValue("stage_status", out var platformStageStatus))
        {
            mappedProperties = mappedProperties.Set(
                    "platform_stage_status",
                    AnalyticsValue.Text(platformStageStatus))
                .Set(
                    "stage_status",
                    AnalyticsValue.Text(
                        analyticsRecord is OnboardingStageShownAnalytics { Satisfied: true }
                            ? "satisfied"
                            : platformStageStatus == "blocked" ? "blocked" : "shown"));
        }
        // Opened steps expose their id as a typed identifier under settings_open_id. They also get
        // accepted as a Boolean and open_result as accepted or failed, both from the same flag.
        if (analyticsRecord is OnboardingExternalStepOpenedAnalytics openedExternal)
        {
            mappedProperties = mappedProperties.Set(
                    "settings_open_id",
                    AnalyticsValue.Identifier(openedExternal.ExternalStepId))
                .Set("accepted", AnalyticsValue.Boolean(openedExternal.Accepted))
                .Set("open_result", AnalyticsValue.Text(openedExternal.Accepted ? "accepted" : "failed"));
        }
        // The indexer always finds return_result because the returned-step arm added it. The
        // shared return_result is then decided in order: Superseded first, then an explicit
        // Satisfied value, then, for the microphone privacy destination only, the state after
        // return (Allowed gives satisfied, Denied or SystemRestricted gives not_satisfied).
        // Everything else is state_unknown, so SoundInput with Satisfied null gives state_unknown.
        if (analyticsRecord is OnboardingExternalStepReturnedAnalytics returnedExternal)
        {
            mappedProperties = mappedProperties.Set(
                    "settings_open_id",
                    AnalyticsValue.Identifier(returnedExternal.ExternalStepId))
                .Set("platform_return_result", AnalyticsValue.Text(properties["return_result"]))
                .Set("settings_return_source", AnalyticsValue.Text("application_activation"))
                .Set(
                    "return_result",
                    AnalyticsValue.Text(
                        returnedExternal.ReturnResult == OnboardingExternalReturnResult.Superseded
                            ? "superseded"
                            : returnedExternal.Satisfied == true
                                ? "satisfied"
                                : returnedExternal.Satisfied == false
                                    ? "not_satisfied"
                                    : returnedExternal.Destination == SettingsDestination.MicrophonePrivacy &&
                                        returnedExternal.StateAfterReturn == OnboardingPermissionState.Allowed
                                            ? "satisfied"
                                            : returnedExternal.Destination == SettingsDestination.MicrophonePrivacy &&
                                                returnedExternal.StateAfterReturn is
                                                    OnboardingPermissionState.Denied or OnboardingPermissionState.SystemRestricted
                                                ? "not_satisfied"
                                                : "state_unknown"));
        }
        // Writes is_first_run again as a Boolean value; the switch had stored it as the text true
        // or false.
        if (analyticsRecord is OnboardingStartedAnalytics started)
        {
            mappedProperties = mappedProperties.Set("is_first_run", AnalyticsValue.Boolean(started.IsFirstRun));
        }
        // Writes stage_index as an integer value; the switch had stored it as invariant-culture
        // text.
        if (analyticsRecord is OnboardingStageShownAnalytics stageShown)
        {
            mappedProperties = mappedProperties.Set("stage_index", AnalyticsValue.Integer(stageShown.StageIndex));
        }
        // Only transition and completion records add these keys. Each one present is copied under
        // a platform_ prefix, and its own key is translated to the shared vocabulary.
        foreach (var platformStageKey in new[] { "previous_stage", "next_stage", "last_stage" })
        {
            if (properties.TryGetValue(platformStageKey, out var platformStageValue))
            {
                mappedProperties = mappedProperties.Set(
                    $"platform_{platformStageKey}",
                    AnalyticsValue.Text(platformStageValue));
                // Same mapping as SharedStage, but on text: permissions becomes
                // microphone_permission, microphone_check becomes microphone_test, and any other
                // value, including shortcut_check and completing, becomes shortcut_education. A
                // move from microphone_check to shortcut_check becomes previous_stage
                // microphone_test and next_stage shortcut_education.
                mappedProperties = mappedProperties.Set(
                    platformStageKey,
                    AnalyticsValue.Text(platformStageValue switch
                    {
                        "permissions" => "microphone_permission",
                        "microphone_check" => "microphone_test",
                        _ => "shortcut_education"
                    }));
            }
        }

        // Reached only after an arm matched, so eventName is not null here.
        analyticsEvent = new(eventName, mappedProperties);
        return true;
    }

    /// <summary>
    /// Shared stage vocabulary. ShortcutCheck, Completing and any other value all fall to
    /// shortcut_education.
    /// </summary>
    public static string SharedStage(OnboardingStep stage) => stage switch
    {
        OnboardingStep.Permissions => "microphone_permission",
        OnboardingStep.MicrophoneCheck => "microphone_test",
        _ => "shortcut_education"
    };

    /// <summary>
    /// Differs from SharedStage only for Permissions, which becomes permission_setup.
    /// </summary>
    public static string Page(OnboardingStep stage) => stage switch
    {
        OnboardingStep.Permissions => "permission_setup",
        OnboardingStep.MicrophoneCheck => "microphone_test",
        _ => "shortcut_education"
    };

    /// <summary>
    /// Returns eventName unchanged so each switch arm can add its properties and produce the name
    /// in one expression. Dictionary.Add throws ArgumentException on a key that is already present.
    /// </summary>
    private static string Add(
        IDictionary<string, string> properties,
        string eventName,
        params (string Name, string Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            properties.Add(name, value);
        }

        return eventName;
    }

    /// <summary>
    /// Platform stage spellings. A step outside these four makes TryCreate return false before
    /// anything is built.
    /// </summary>
    private static bool TryStage(OnboardingStep value, out string text) => TryMap(value, out text,
        (OnboardingStep.Permissions, "permissions"),
        (OnboardingStep.MicrophoneCheck, "microphone_check"),
        (OnboardingStep.ShortcutCheck, "shortcut_check"),
        (OnboardingStep.Completing, "completing"));

    private static bool TryEntrypoint(OnboardingEntrypoint value, out string text) => TryMap(value, out text,
        (OnboardingEntrypoint.Startup, "startup"),
        (OnboardingEntrypoint.Authentication, "authentication"),
        (OnboardingEntrypoint.ExternalActivation, "external_activation"));

    private static bool TryResumeKind(OnboardingResumeKind value, out string text) => TryMap(value, out text,
        (OnboardingResumeKind.FirstRun, "first_run"),
        (OnboardingResumeKind.Resume, "resume"));

    /// <summary>
    /// The blocked spelling here is what the stage_status collapse in TryCreate compares against,
    /// so changing it changes stage_status for blocked stages.
    /// </summary>
    private static bool TryStageStatus(OnboardingStageStatus value, out string text) => TryMap(value, out text,
        (OnboardingStageStatus.Checking, "checking"),
        (OnboardingStageStatus.Ready, "ready"),
        (OnboardingStageStatus.Blocked, "blocked"),
        (OnboardingStageStatus.Completing, "completing"));

    private static bool TryTransitionReason(OnboardingTransitionReason value, out string text) => TryMap(value, out text,
        (OnboardingTransitionReason.Continue, "continue"),
        (OnboardingTransitionReason.ReadinessChanged, "readiness_changed"),
        (OnboardingTransitionReason.CaptureCommitted, "capture_committed"),
        (OnboardingTransitionReason.CompletionCommitted, "completion_committed"),
        (OnboardingTransitionReason.Recovery, "recovery"));

    /// <summary>
    /// Unlike TryObservedPermissionState, this accepts Unknown, so external-step events can report
    /// unknown before and after states.
    /// </summary>
    private static bool TryPermissionState(OnboardingPermissionState value, out string text) => TryMap(value, out text,
        (OnboardingPermissionState.Unknown, "unknown"),
        (OnboardingPermissionState.Allowed, "allowed"),
        (OnboardingPermissionState.Denied, "denied"),
        (OnboardingPermissionState.SystemRestricted, "system_restricted"),
        (OnboardingPermissionState.NotObserved, "not_observed"),
        (OnboardingPermissionState.CheckFailed, "check_failed"));

    private static bool TryCheckTrigger(OnboardingCheckTrigger value, out string text) => TryMap(value, out text,
        (OnboardingCheckTrigger.FirstUse, "first_use"),
        (OnboardingCheckTrigger.UserRetry, "user_retry"),
        (OnboardingCheckTrigger.SettingsReturn, "settings_return"));

    private static bool TrySettingsDestination(SettingsDestination value, out string text) => TryMap(value, out text,
        (SettingsDestination.MicrophonePrivacy, "microphone_privacy"),
        (SettingsDestination.SoundInput, "sound_input"));

    private static bool TryExternalReturnResult(OnboardingExternalReturnResult value, out string text) => TryMap(value, out text,
        (OnboardingExternalReturnResult.PublishedChanged, "published_changed"),
        (OnboardingExternalReturnResult.PublishedUnchanged, "published_unchanged"),
        (OnboardingExternalReturnResult.Superseded, "superseded"),
        (OnboardingExternalReturnResult.Failed, "failed"));

    private static bool TryElapsedBucket(OnboardingElapsedBucket value, out string text) => TryMap(value, out text,
        (OnboardingElapsedBucket.LessThanFiveSeconds, "lt_5s"),
        (OnboardingElapsedBucket.FiveToThirtySeconds, "5_to_30s"),
        (OnboardingElapsedBucket.AtLeastThirtySeconds, "gte_30s"));

    private static bool TryBlockerOwner(OnboardingBlockerOwner value, out string text) => TryMap(value, out text,
        (OnboardingBlockerOwner.Stage3, "stage3"),
        (OnboardingBlockerOwner.Stage4, "stage4"),
        (OnboardingBlockerOwner.SettingsStore, "settings_store"));

    /// <summary>
    /// Used by both stage_blocked (as recovery_kind) and recovery_action (as action), so one
    /// spelling serves both events.
    /// </summary>
    private static bool TryRecoveryAction(OnboardingRecoveryAction value, out string text) => TryMap(value, out text,
        (OnboardingRecoveryAction.UserRetry, "user_retry"),
        (OnboardingRecoveryAction.OpenPrivacySettings, "open_privacy_settings"),
        (OnboardingRecoveryAction.OpenSoundSettings, "open_sound_settings"),
        (OnboardingRecoveryAction.RestartKeyboardListener, "restart_keyboard_listener"),
        (OnboardingRecoveryAction.ResetKeyboardSettings, "reset_keyboard_settings"),
        (OnboardingRecoveryAction.RestartApplication, "restart_application"),
        (OnboardingRecoveryAction.Logout, "logout"),
        (OnboardingRecoveryAction.CloseApplication, "close_application"));

    private static bool TryRecoveryResult(OnboardingRecoveryActionResult value, out string text) => TryMap(value, out text,
        (OnboardingRecoveryActionResult.Accepted, "accepted"),
        (OnboardingRecoveryActionResult.Succeeded, "succeeded"),
        (OnboardingRecoveryActionResult.Failed, "failed"));

    private static bool TryShortcutCaptureAction(OnboardingShortcutCaptureAction value, out string text) => TryMap(value, out text,
        (OnboardingShortcutCaptureAction.Opened, "opened"),
        (OnboardingShortcutCaptureAction.CandidateReady, "candidate_ready"),
        (OnboardingShortcutCaptureAction.Changed, "changed"),
        (OnboardingShortcutCaptureAction.Cancelled, "cancelled"));

    /// <summary>
    /// Only one completion reason maps, so a record with any other reason gets no setup_completed
    /// event.
    /// </summary>
    private static bool TryCompletionReason(OnboardingCompletionReason value, out string text) => TryMap(value, out text,
        (OnboardingCompletionReason.AllRequiredStagesSatisfied, "all_required_stages_satisfied"));

    /// <summary>
    /// Written as a switch instead of through TryMap. A code without an arm gets the default arm,
    /// and the length check below turns that into false.
    /// </summary>
    private static bool TryFailureCode(OnboardingFailureCode value, out string text)
    {
        text = value switch
        {
            OnboardingFailureCode.SystemRestricted => "system_restricted",
            OnboardingFailureCode.AccessDenied => "access_denied",
            OnboardingFailureCode.DevicesMissing => "devices_missing",
            OnboardingFailureCode.DevicesUnavailable => "devices_unavailable",
            OnboardingFailureCode.DeviceSelectionRequired => "device_selection_required",
            OnboardingFailureCode.ProbeUnavailable => "probe_unavailable",
            OnboardingFailureCode.ProbeTimedOut => "probe_timed_out",
            OnboardingFailureCode.CheckFailed => "check_failed",
            OnboardingFailureCode.StaleRevision => "stale_revision",
            OnboardingFailureCode.NotReady => "not_ready",
            OnboardingFailureCode.PreferenceWriteFailed => "preference_write_failed",
            OnboardingFailureCode.SettingsLaunchUnsupported => "settings_launch_unsupported",
            OnboardingFailureCode.SettingsLaunchFailed => "settings_launch_failed",
            OnboardingFailureCode.KeyboardBusy => "keyboard_busy",
            OnboardingFailureCode.HookThreadStartFailed => "hook_thread_start_failed",
            OnboardingFailureCode.HookThreadStartTimedOut => "hook_thread_start_timed_out",
            OnboardingFailureCode.HookInstallFailed => "hook_install_failed",
            OnboardingFailureCode.MessageLoopUnresponsive => "message_loop_unresponsive",
            OnboardingFailureCode.MessageLoopExited => "message_loop_exited",
            OnboardingFailureCode.HookUninstallFailed => "hook_uninstall_failed",
            OnboardingFailureCode.HookUninstallTimedOut => "hook_uninstall_timed_out",
            OnboardingFailureCode.HookRebuildExhausted => "hook_rebuild_exhausted",
            OnboardingFailureCode.UnexpectedPlatformFailure => "unexpected_platform_failure",
            OnboardingFailureCode.ConfigurationRepairPending => "configuration_repair_pending",
            OnboardingFailureCode.ConfigurationResetRequired => "configuration_reset_required",
            OnboardingFailureCode.UnsupportedDocumentSchema => "unsupported_document_schema",
            OnboardingFailureCode.InvalidSessionRequest => "invalid_session_request",
            OnboardingFailureCode.QueueOverflow => "queue_overflow",
            OnboardingFailureCode.SettingsRevisionConflict => "settings_revision_conflict",
            OnboardingFailureCode.SettingsWriteFailed => "settings_write_failed",
            OnboardingFailureCode.SessionCancelled => "session_cancelled",
            OnboardingFailureCode.SessionInvalidated => "session_invalidated",
            OnboardingFailureCode.ReplaceFailed => "replace_failed",
            OnboardingFailureCode.LockUnavailable => "lock_unavailable",
            OnboardingFailureCode.VoiceTutorialCleanupTimedOut => "voice_tutorial_cleanup_timed_out",
            OnboardingFailureCode.SerializationFailed => "serialization_failed",
            OnboardingFailureCode.TemporaryWriteFailed => "temporary_write_failed",
            OnboardingFailureCode.FlushFailed => "flush_failed",
            OnboardingFailureCode.AtomicReplaceFailed => "atomic_replace_failed",
            OnboardingFailureCode.BackupFailed => "backup_failed",
            OnboardingFailureCode.StorageUnavailable => "storage_unavailable",
            OnboardingFailureCode.UnexpectedStorageFailure => "unexpected_storage_failure",
            OnboardingFailureCode.CompletionLoadFailed => "completion_load_failed",
            OnboardingFailureCode.CompletionCommitFailed => "completion_commit_failed",
            _ => string.Empty
        };

        return text.Length > 0;
    }

    /// <summary>
    /// Searches the pairs in order and returns the first equal value. EqualityComparer is needed
    /// because == is not defined for a type parameter, even one constrained to Enum. A value
    /// missing from the list, such as a cast integer with no named member, yields false with empty
    /// text.
    /// </summary>
    private static bool TryMap<T>(T value, out string text, params (T Value, string Mapped)[] values)
        where T : struct, Enum
    {
        foreach (var (candidate, mapped) in values)
        {
            if (EqualityComparer<T>.Default.Equals(value, candidate))
            {
                text = mapped;
                return true;
            }
        }

        text = string.Empty;
        return false;
    }

    /// <summary>
    /// A permission check event must carry an observed state, so Unknown is rejected here. Every
    /// other value, NotObserved included, goes through TryPermissionState.
    /// </summary>
    private static bool TryObservedPermissionState(OnboardingPermissionState value, out string text)
    {
        if (value == OnboardingPermissionState.Unknown)
        {
            text = string.Empty;
            return false;
        }

        return TryPermissionState(value, out text);
    }
}
