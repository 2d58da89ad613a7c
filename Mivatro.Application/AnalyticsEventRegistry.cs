/*
 * Decides whether a desktop analytics event may be exported and, if so, builds the flat property
 * dictionary sent for it. TryCreateProperties is the only public entry. After an envelope check it
 * sends each event down one of three routes: the typed rule table that BuildNewRules builds once,
 * a legacy string-property path with per-family checks for voice, auth, settings, diagnostics and
 * onboarding events, or an onboarding revision step that rewrites desktop stage fields and then
 * calls TryCreateProperties again. Every accepted route passes through AddEnvelope, and every
 * lookup in the class is ordinal and case-sensitive.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Mivatro.Application;

/// <summary>
/// Desktop X1 governance registry for the non-voice event surface.
///
/// The server still performs the authoritative unknown-event rejection and sensitive-field
/// denylist scan. This registry adds a desktop source boundary and preserves application events
/// that are intentionally outside the eight-family voice product surface.
/// </summary>
public static class AnalyticsEventRegistry
{
    /// <summary>
    /// Validates the closed set of cross-cutting keys listed in ExtensionKeys, and any other key
    /// returns false. A key added to ExtensionKeys without a case here therefore makes every event
    /// carrying it fail. Counts must be non-negative Int64 values and the enums match ordinally, so
    /// "Formal" is rejected for phase while "formal" passes.
    /// </summary>
    private static bool ValidExtension(string name, AnalyticsValue value) => name switch
    {
        "operation_id" => GuidValue(value), "duration_ms" or "flow_elapsed_ms" or "formal_elapsed_ms" or "flow_event_index" => Count(value),
        "phase" => EnumValue(value, "speculative", "formal", "delivery", "cleanup"),
        "flow_context" => EnumValue(value, "runtime", "onboarding"),
        "evidence_source" => EnumValue(value, "first_pcm", "sender_queue_accepted", "send_call_completed", "stop_confirmed", "capture_ready", "capture_adopted"),
        "has_text" => value.Kind == AnalyticsValueKind.Boolean,
        "failure_phase" => Stage(value), "fallback_reason" => EnumValue(value, "timeout", "request_failed", "blank_response"), "cancel_reason" => EnumValue(value, "unknown", "user_cancelled", "account_changed", "runtime_invalidated", "shutdown"), _ => false,
    };

    /// <summary>
    /// Accepts only string values that IsCanonicalGuid approves: lowercase hyphenated GUIDs other
    /// than Guid.Empty. The Kind test runs first, so ToString is only read for strings.
    /// </summary>
    private static bool GuidValue(AnalyticsValue value) => value.Kind == AnalyticsValueKind.String && IsCanonicalGuid(value.ToString()!);
    /// <summary>
    /// Counts must arrive typed as Int64. Any other kind, including a string such as "5", fails.
    /// Zero passes and -1 does not.
    /// </summary>
    private static bool Count(AnalyticsValue value) => value.Kind == AnalyticsValueKind.Int64 && (long)value.Value! >= 0;
    private static bool Symbol(AnalyticsValue value) => value.Kind == AnalyticsValueKind.String && value.ToString() is { Length: > 0 and <= 64 } v && v.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    /// <summary>
    /// Membership is ordinal and case-sensitive. Because the allowed values are a params array,
    /// callers can pass either literals or Enum.GetNames output, and enum-backed fields then accept
    /// exactly the member names as spelled in the enum.
    /// </summary>
    private static bool EnumValue(AnalyticsValue value, params string[] allowed) => value.Kind == AnalyticsValueKind.String && allowed.Contains(value.ToString(), StringComparer.Ordinal);
    /// <summary>
    /// Stage, Outcome and Error are the shared vocabularies that Rule installs as default
    /// validators for failure_stage, outcome and error_code; ValidExtension also uses Stage for
    /// failure_phase.
    /// </summary>
    private static bool Stage(AnalyticsValue v) => EnumValue(v, "startup", "shutdown", "session", "login_context", "browser", "callback", "logout", "settings", "dictionary", "history", "subscription", "update", "admission", "readiness", "capture", "connection", "transcription", "rewrite", "delivery", "cleanup", "voice_pipeline", "attempt");
    private static bool Outcome(AnalyticsValue v) => EnumValue(v, "success", "failed", "cancelled", "rejected", "skipped", "timeout", "authenticated", "no_session", "available", "no_update", "scheduled", "confirmed", "pending");
    private static bool Error(AnalyticsValue v) => EnumValue(v, "invalid_input", "unauthenticated", "permission_denied", "quota_exceeded", "busy", "unsupported", "network", "timeout", "service_rejected", "storage", "unavailable", "unknown");
    /// <summary>
    /// The list is recomputed on every read rather than cached. It joins the typed rule names, the
    /// legacy voice names, the legacy onboarding names and the five names handled inline in
    /// TryCreateProperties, and Distinct removes any name that appears in more than one source.
    /// </summary>
    public static IReadOnlyCollection<string> EventNames => [.. NewRules.Keys.Concat(VoiceEventNames).Concat(OnboardingEventRules.Keys).Concat(["mivatro.auth.started", "mivatro.auth.succeeded", "mivatro.auth.logout", "mivatro.settings.changed", "mivatro.diagnostics.action"]).Distinct()];

    /// <summary>
    /// Builds the typed rule table that NewRules holds. Every registration goes through the local
    /// Rule function, which adds the "mivatro." prefix, installs shared default validators and
    /// appends implied required keys. Dictionary.Add throws on a repeated key, so registering one
    /// name twice fails the static initialization of the whole class.
    /// </summary>
    private static IReadOnlyDictionary<string, EventRule> BuildNewRules()
    {
        var result = new Dictionary<string, EventRule>(StringComparer.Ordinal);
        // Tuples shared by several events. The explicit Func cast gives the tuple a delegate type,
        // so it can be passed where the (Name, Validator) params array is expected.
        var entry = ("entrypoint", (Func<AnalyticsValue, bool>)(v => EnumValue(v, "normal", "protocol")));
        var route = ("initial_route", (Func<AnalyticsValue, bool>)(v => EnumValue(v, "login", "onboarding", "home", "dictionary", "history", "settings", "recovery", "unknown")));
        Rule("app.opened", "entrypoint", entry);
        // This rule lists outcome explicitly, and Rule appends it again because the name ends in
        // _finished. Required is only tested for presence, so the repeated key has no effect.
        Rule("app.startup_finished", "outcome entrypoint", entry, route);
        // shutdown_started only requires reason. Inside Rule, shutdown_prepared also gains a
        // required outcome, narrowed to success, failed or timeout.
        foreach (var name in new[] { "app.shutdown_started", "app.shutdown_prepared" }) Rule(name, "reason", ("reason", v => EnumValue(v, "user_exit", "update", "system", "unknown")));
        Rule("navigation.page_viewed", "page entrypoint", ("page", v => EnumValue(v, "home", "dictionary", "history", "settings")), ("previous_page", v => EnumValue(v, "home", "dictionary", "history", "settings", "none")), ("entrypoint", v => EnumValue(v, "startup", "navigation", "programmatic")));
        // All four auth names require operation_id and outcome. Rule later narrows outcome to
        // success, failed, cancelled or rejected, except for session_restored, which takes
        // authenticated, no_session or failed.
        foreach (var name in new[] { "auth.failed", "auth.cancelled", "auth.session_restored", "auth.logout_finished" }) Rule(name, "operation_id outcome", ("provider", v => EnumValue(v, "google", "apple", "email")), ("entrypoint", v => EnumValue(v, "interactive", "protocol_callback", "startup")));
        // The category set is read inside the lambda, at validation time. So
        // AllowedSettingsCategories, although declared after NewRules, is already initialized
        // whenever an event is validated.
        foreach (var name in new[] { "settings.change_started", "settings.change_finished" }) Rule(name, "operation_id setting_category", ("setting_category", v => v.Kind == AnalyticsValueKind.String && AllowedSettingsCategories.Contains(v.ToString()!)));
        // Dictionary and History X1 family. Failure counts can be zero because duplicates,
        // rejected plaintext, and already-tombstoned mutations are legitimate skipped outcomes.
        var count = new[] { ("requested_count", (Func<AnalyticsValue, bool>)Count), ("succeeded_count", Count), ("failed_count", Count), ("skipped_count", Count), ("result_count", Count), ("retention_days", Count) };
        // Registers the started and finished operation events for the dictionary and history
        // families. Each iteration captures its own family variable, so each operation validator
        // stays bound to its family's list: dictionary accepts create and import, and history
        // accepts copy and export_audio.
        foreach (var family in new[] { "dictionary", "history" })
        {
            // Both phases share the count fields and the operation field. Rule narrows outcome to
            // the five-value dictionary/history set for both phases, but only the _finished
            // variant requires outcome.
            foreach (var phase in new[] { "started", "finished" })
                Rule($"{family}.operation_{phase}", "operation_id operation", count.Append(("operation", v => family == "dictionary"
                    ? EnumValue(v, "load", "search", "load_more", "create", "update", "delete", "import", "auto_capture")
                    : EnumValue(v, "load", "search", "load_more", "copy", "retry", "export_audio", "delete", "retention_change", "storage_retry"))).ToArray());
        }
        // Product/business-owned, desktop-originated Subscription X1 facts.
        foreach (var name in new[] { "screen_viewed", "plan_selected", "prices_load_finished", "purchase_started", "checkout_finished", "membership_refresh_finished", "purchase_succeeded", "purchase_failed" })
            Rule($"subscription.{name}", "operation_id",
                ("plan_code", v => EnumValue(v, "pro_monthly", "pro_yearly")),
                ("billing_period", v => EnumValue(v, "monthly", "yearly", "other")),
                ("plan_price_id", SafeTokenValue),
                ("purchase_operation_id", GuidValue),
                ("interval_unit", v => EnumValue(v, "day", "week", "month", "year")),
                ("interval_count", Count),
                ("entrypoint", v => EnumValue(v, "account", "home", "quota", "external_return", "manual", "startup", "unknown")),
                ("result_count", Count));
        // Dictionary auto-capture submission. Lengths are counts, so the user-edit value
        // stays inspectable without exporting learned plaintext.
        Rule("dictionary.auto_capture_submission", "operation_id outcome original_text_length edited_text_length",
            ("original_text_length", Count), ("edited_text_length", Count), ("matched", BooleanValue),
            ("created_count", Count), ("duplicate_count", Count));
        // User-paced History retry X1 summary.
        Rule("voice.history_retry_finished", "operation_id record_id session_id outcome retry_stage attempt_count origin_correlation",
            ("flow_id", GuidValue), ("record_id", GuidValue), ("session_id", GuidValue), ("attempt_count", Count), ("retry_count", Count),
            ("outcome", v => EnumValue(v, "success", "recovered_success", "empty", "blocked", "failed", "cancelled")), ("commit_outcome", v => EnumValue(v, "success", "failed")),
            ("retry_stage", v => EnumValue(v, "admission", "audio_read", "transcription", "commit")), ("origin_correlation", v => EnumValue(v, "record_id", "unavailable")), ("retry_outcome", v => EnumValue(v, Enum.GetNames<HistoryRetryOutcome>())));
        // The name ends in _failed, so Rule adds no outcome. error_code uses the shared Error
        // vocabulary. An optional session_id must still differ from flow_id, which
        // TryNewProperties enforces.
        Rule("voice.history_persistence_failed", "operation_id flow_id component history_operation error_code", ("flow_id", GuidValue), ("session_id", GuidValue), ("component", v => EnumValue(v, "record", "audio")),
            ("history_operation", v => EnumValue(v, "persist_record", "finalize_audio", "admission")));
        // Business-owned, post-hoc transcript usage from the paste monitor. Length fields
        // are non-negative counts. Usage and observation fields are required only for
        // the result usage summary.
        foreach (var name in new[] { "transcript_edit_started", "transcript_edit_finished", "result_usage_finished" })
            Rule($"voice.{name}", "flow_id manual_edit_state" + (name == "result_usage_finished" ? " usage_outcome observation_confidence observation_end_reason" : string.Empty),
                ("flow_id", GuidValue), ("session_id", GuidValue), ("manual_edit_state", v => EnumValue(v, "edited", "unchanged", "unknown")),
                ("edit_scope", v => EnumValue(v, "focused_field")), ("original_text_length", Count), ("edited_text_length", Count), ("edit_length_delta", Count), ("edit_ratio_bucket", v => EnumValue(v, "none", "0_10", "10_25", "25_50", "50_100", "over_100")),
                ("usage_outcome", v => EnumValue(v, "submitted", "retained_on_screen", "unknown")), ("observation_confidence", v => EnumValue(v, "confirmed", "inferred", "unobservable")),
                ("observation_end_reason", v => EnumValue(v, Enum.GetNames<DictionaryLearningEndReason>())));
        // Monitor/Island lifecycle v1. These deliberately contain closed codes and no
        // stack trace, exception text, Windows API result, window title, or target metadata.
        Rule("shortcut.monitor_state_changed", "incident_id monitor_state expected_unavailability", ("incident_id", GuidValue), ("monitor_state", v => EnumValue(v, "available", "recovering", "unavailable", "stopped")), ("expected_unavailability", BooleanValue), ("platform_reason", v => EnumValue(v, "none", "locked", "suspended", "disconnected", "desktop_unavailable")), ("engine_failure", v => EnumValue(v, Enum.GetNames<Mivatro.Windows.KeyboardProtocol.EngineFailureCode>())));
        // Both island incidents require incident_id, reason and native_visible.
        // dispatcher_delay_ms is optional but must be a non-negative Int64.
        foreach (var name in new[] { "island_stuck_detected", "island_recovered" })
            Rule($"voice.{name}", "incident_id reason native_visible", ("incident_id", GuidValue), ("reason", v => EnumValue(v, "dispatcher_delayed", "presentation_failed")), ("native_visible", BooleanValue), ("dispatcher_delay_ms", Count));
        // Island cleanup summary with the evidence source of its visibility state.
        Rule("voice.island_cleanup_finished", "flow_id session_id outcome island_presented island_hidden ui_end_reason evidence_source",
            ("flow_id", GuidValue), ("session_id", GuidValue), ("flow_context", v => EnumValue(v, "runtime", "onboarding")),
            ("island_presented", BooleanValue), ("island_hidden", BooleanValue), ("ui_end_reason", v => EnumValue(v, "hidden", "replaced", "shutdown", "unexpected_hidden")),
            ("evidence_source", v => EnumValue(v, "native_visibility", "applied_scene")));
        // Desktop update operation only; current==target is a legitimate no-update result.
        foreach (var name in new[] { "operation_started", "operation_finished", "applied" })
            Rule($"update.{name}", "operation_id", ("operation", v => EnumValue(v, "check", "download", "apply")), ("trigger", v => EnumValue(v, "automatic", "manual")), ("current_version", VersionValue), ("target_version", VersionValue));
        // Business-owned quality events with desktop-originated durable coordination.
        foreach (var name in new[] { "start_rejected", "capture_started", "capture_stopped", "stream_connected", "first_audio_send_completed", "cleanup_finished", "history_persistence_finished" })
        {
            // The field list is built per event because capture_started and
            // history_persistence_finished add their own fields. The common part pins platform,
            // source and interaction_mode to single allowed values.
            var fields = new List<(string Name, Func<AnalyticsValue, bool> Validator)>
            {
                ("flow_id", GuidValue), ("session_id", GuidValue), ("flow_context", v => EnumValue(v, "runtime", "onboarding")), ("platform", v => EnumValue(v, "windows")), ("source", v => EnumValue(v, "desktop")),
                ("interaction_mode", v => EnumValue(v, "desktop_panel_then_insert")), ("source_language", LanguageValue), ("target_language", LanguageValue),
            };
            if (name == "capture_started")
                fields.Add(("capture_origin", v => EnumValue(v, "fresh", "prewarmed")));
            // history_persistence_finished carries component as a field, and Rule also makes it a
            // required key.
            if (name == "history_persistence_finished")
            {
                fields.Add(("component", v => EnumValue(v, "record", "audio", "summary")));
                fields.AddRange([
                    ("history_persistence_outcome", v => EnumValue(v, "saved", "not_saved", "failed")),
                    ("history_operation", v => EnumValue(v, "persist_record", "finalize_audio", "admission")),
                    ("audio_persistence_outcome", v => EnumValue(v, "success", "failed", "skipped")),
                    ("record_saved", BooleanValue),
                    ("audio_saved", BooleanValue),
                    ("not_saved_reason", v => EnumValue(v, "do_not_save", "storage_failure", "admission_rejected", "storage_unavailable", "read_only", "low_space", "capacity", "stale", "shutdown", "account_changed")),
                ]);
            }
            // Extension keys are appended last. When Rule copies this list into its dictionary,
            // the ValidExtension checks for flow_context and operation_id replace the earlier
            // entries. ExtensionKeys is enumerated here during static initialization, which works
            // only because its field is declared above NewRules.
            fields.AddRange(ExtensionKeys.Select(key => (key, (Func<AnalyticsValue, bool>)(v => ValidExtension(key, v)))));
            // start_rejected is keyed by operation_id, and Rule adds outcome, failure_stage and
            // error_code to its required keys. The other events are keyed by flow_id.
            // capture_started, capture_stopped and first_audio_send_completed also require
            // evidence_source, and cleanup_finished and history_persistence_finished also require
            // outcome.
            Rule($"voice.{name}", name == "start_rejected" ? "operation_id" : "flow_id", [.. fields]);
        }
        // These field validators check each value on its own. TryNewProperties adds the
        // cross-field rules: flow_id must equal onboarding_id, and first_value_outcome must follow
        // from voice_outcome and delivery_mode.
        Rule("onboarding.first_value_reached", "flow_id onboarding_id first_voice_flow_id stage voice_outcome delivery_mode first_value_outcome flow_context",
            ("flow_id", GuidValue), ("onboarding_id", GuidValue), ("first_voice_flow_id", GuidValue), ("stage", v => EnumValue(v, "first_value")),
            ("voice_outcome", v => EnumValue(v, "success", "recovered_success", "partial_success")),
            ("delivery_mode", v => EnumValue(v, "pasteboard_insert", "clipboard_fallback")),
            ("first_value_outcome", v => EnumValue(v, "full_value", "recovered_value", "partial_value")),
            ("flow_context", v => EnumValue(v, "runtime", "onboarding")), ("time_from_setup_ms", Count),
            ("journey_origin", v => EnumValue(v, "observed_new", "legacy_unknown")));
        // Required keys are assembled per name. For example, page_finished requires onboarding_id,
        // flow_id, stage, page, platform_stage, page_session_id and end_reason.
        // permission_check_finished requires check_id, trigger and probe_reason, plus an outcome
        // that Rule appends for its _finished suffix.
        foreach (var name in new[] { "page_shown", "page_finished", "continue_tapped", "permission_cta_tapped", "permission_check_started", "permission_check_finished" })
        {
            var fields = new List<(string Name, Func<AnalyticsValue, bool> Validator)>
            {
                ("onboarding_id", GuidValue), ("flow_id", GuidValue), ("stage", v => EnumValue(v, "auth", "microphone_permission", "microphone_test", "shortcut_education")),
                ("platform_stage", v => EnumValue(v, "permissions", "microphone_check", "shortcut_check", "completing")),
                ("page", v => EnumValue(v, "auth", "permission_setup", "microphone_test", "shortcut_education")),
            };
            // page_session_id is allowed for page_shown, page_finished and the two tap events,
            // while the permission checks carry check_id instead.
            if (name.StartsWith("page_", StringComparison.Ordinal) || name is "continue_tapped" or "permission_cta_tapped")
                fields.Add(("page_session_id", GuidValue));
            if (name is "continue_tapped" or "permission_cta_tapped") fields.Add(("action_id", GuidValue));
            if (name == "page_finished")
            {
                fields.Add(("end_reason", v => EnumValue(v, "continued", "backgrounded", "disappeared", "replaced", "abandoned_recovered")));
                fields.Add(("interrupted", BooleanValue));
            }
            if (name.StartsWith("permission_check_", StringComparison.Ordinal))
            {
                fields.Add(("check_id", GuidValue));
                fields.Add(("trigger", v => EnumValue(v, "first_use", "user_retry", "candidate_selection", "settings_return")));
                fields.Add(("permission_state", v => EnumValue(v, "allowed", "denied", "system_restricted", "not_observed", "check_failed", "unknown")));
                fields.Add(("probe_reason", v => EnumValue(v, "published", "failed", "cancelled", "superseded")));
            }
            // The required string is built from the same conditions as the field list above, so
            // each required key also has a validator. The only exception is the outcome that Rule
            // adds, which uses the default Outcome validator.
            Rule($"onboarding.{name}", "onboarding_id flow_id stage page platform_stage" + (name.StartsWith("permission_check_", StringComparison.Ordinal) ? " check_id trigger" : " page_session_id") + (name == "page_finished" ? " end_reason" : name == "permission_check_finished" ? " probe_reason" : string.Empty) + (name is "continue_tapped" or "permission_cta_tapped" ? " action_id" : string.Empty), [.. fields]);
        }
        return result;

        // Registers one typed rule. It starts from shared validators for operation_id,
        // duration_ms, outcome, error_code, failure_stage and reason_code, then lets the passed
        // fields replace them by name. It then derives implied required keys and narrowed outcome
        // sets from the unprefixed name.
        void Rule(string name, string required, params (string Name, Func<AnalyticsValue, bool> Validator)[] fields)
        {
            // A fresh validator dictionary is made for each rule, so an override for one event
            // never leaks into another.
            var validators = new Dictionary<string, Func<AnalyticsValue, bool>>(StringComparer.Ordinal)
            {
                ["operation_id"] = GuidValue, ["duration_ms"] = Count, ["outcome"] = Outcome, ["error_code"] = Error, ["failure_stage"] = Stage,
                ["reason_code"] = v => EnumValue(v, "partial_failure", "superseded", "account_changed", "user_cancelled", "not_saved", "audio_dropped", "unknown"),
            };
            // Later tuples overwrite earlier ones and the shared defaults, so a field listed twice
            // keeps its last validator.
            foreach (var (fieldName, validator) in fields) validators[fieldName] = validator;
            // Because && binds tighter than ||, the shutdown_prepared test stands apart from the
            // suffix test. Example: subscription.prices_load_finished ends in _finished and is not
            // excluded, so its required keys become operation_id and outcome. The three excluded
            // names report page exit, editing or usage instead.
            if (name.EndsWith("_finished", StringComparison.Ordinal) && name is not ("onboarding.page_finished" or "voice.transcript_edit_finished" or "voice.result_usage_finished") || name == "app.shutdown_prepared")
                required += " outcome";
            if (name == "voice.history_persistence_finished") required += " component";
            // A rejected start must say where and why it stopped, using the shared Stage and Error
            // vocabularies.
            if (name == "voice.start_rejected") required += " outcome failure_stage error_code";
            if (name is "voice.capture_started" or "voice.capture_stopped" or "voice.first_audio_send_completed") required += " evidence_source";
            // These outcome narrowings run after the field copy, so they replace any outcome
            // validator an event supplied. They compare the name without its prefix.
            if (name.StartsWith("auth.", StringComparison.Ordinal) && name != "auth.session_restored")
                validators["outcome"] = v => EnumValue(v, "success", "failed", "cancelled", "rejected");
            if (name == "auth.session_restored")
                validators["outcome"] = v => EnumValue(v, "authenticated", "no_session", "failed");
            if (name == "app.shutdown_prepared")
                validators["outcome"] = v => EnumValue(v, "success", "failed", "timeout");
            // This includes dictionary.auto_capture_submission, which shares the five-value
            // outcome set with the operation events.
            if (name.StartsWith("dictionary.", StringComparison.Ordinal) || name.StartsWith("history.", StringComparison.Ordinal) || name.StartsWith("settings.", StringComparison.Ordinal))
                validators["outcome"] = v => EnumValue(v, "success", "failed", "cancelled", "rejected", "skipped");
            // Rule names are stored with the "mivatro." prefix, which is the form incoming event
            // names use.
            result.Add("mivatro." + name, new EventRule(required.Split(' ', StringSplitOptions.RemoveEmptyEntries), validators));
        }
    }

    /// <summary>
    /// Version strings are 1 to 64 ASCII letters, digits, dots, plus signs and hyphens, so
    /// "1.4.0-beta+7" passes and "1.4 beta" fails on the space.
    /// </summary>
    private static bool VersionValue(AnalyticsValue value) => value.Kind == AnalyticsValueKind.String && value.ToString() is { Length: > 0 and <= 64 } v && v.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '+' or '-');
    private static bool BooleanValue(AnalyticsValue value) => value.Kind == AnalyticsValueKind.Boolean;
    /// <summary>
    /// Used for plan_price_id: 1 to 128 characters drawn from ASCII letters, digits, underscore,
    /// hyphen, dot and colon. char.IsAsciiLetterOrDigit excludes the non-ASCII letters that
    /// char.IsLetterOrDigit would accept.
    /// </summary>
    private static bool SafeTokenValue(AnalyticsValue value) => value.Kind == AnalyticsValueKind.String
        && value.ToString() is { Length: > 0 and <= 128 } token
        && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or ':');

    /// <summary>
    /// Validates a typed event against its rule and copies each accepted raw Value into
    /// destination. Every required key must be present and every present key must have a validator
    /// in the rule. Values are written as they pass, so destination can already hold some keys when
    /// false is returned.
    /// </summary>
    private static bool TryNewProperties(AnalyticsEvent e, EventRule rule, Dictionary<string, object?> destination)
    {
        var fields = e.TypedProperties.Values;
        // Required keys are checked before any copying, so a missing key returns false while
        // destination is still empty.
        if (rule.Required.Any(key => !fields.ContainsKey(key))) return false;
        foreach (var pair in fields)
        {
            // A key with no validator in the rule rejects the event, just as a failing value does.
            if (!rule.Fields.TryGetValue(pair.Key, out var validator) || !validator(pair.Value)) return false;
            destination[pair.Key] = pair.Value.Value;
        }
        // A session_id without a flow_id is rejected. The exception is history_retry_finished,
        // whose rule requires session_id but not flow_id.
        if (fields.ContainsKey("session_id") && !fields.ContainsKey("flow_id") && e.EventName != "mivatro.voice.history_retry_finished") return false;
        if (e.EventName == "mivatro.onboarding.first_value_reached")
        {
            // The indexers rely on this rule's required keys, which guarantee that flow_id,
            // onboarding_id, voice_outcome, delivery_mode and first_value_outcome exist.
            if (fields["flow_id"].ToString() != fields["onboarding_id"].ToString())
                return false;
            // Derives the one first_value_outcome consistent with the pair. Example: success with
            // pasteboard_insert expects full_value. partial_success with pasteboard_insert maps to
            // the empty string, which no allowed first_value_outcome equals, so the event is
            // rejected.
            var expected = fields["voice_outcome"].ToString() switch
            {
                "success" when fields["delivery_mode"].ToString() == "pasteboard_insert" => "full_value",
                "recovered_success" when fields["delivery_mode"].ToString() == "pasteboard_insert" => "recovered_value",
                "partial_success" when fields["delivery_mode"].ToString() == "clipboard_fallback" => "partial_value",
                _ => string.Empty,
            };
            if (fields["first_value_outcome"].ToString() != expected)
                return false;
        }
        // A session_id must differ from its flow_id.
        if (fields.TryGetValue("flow_id", out var flowId) && fields.TryGetValue("session_id", out var session) && string.Equals(flowId.Value?.ToString(), session.Value?.ToString(), StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>
    /// On true, properties holds the validated values plus the envelope fields; on false its
    /// contents are not a usable result. Legacy onboarding names carrying platform_stage take the
    /// revision route. Names with a typed rule take the typed route. Everything else falls through
    /// to the legacy string checks below.
    /// </summary>
    public static bool TryCreateProperties(AnalyticsEvent analyticsEvent, out Dictionary<string, object?> properties)
    {
        // The out parameter is assigned first, so it is set on every early return.
        properties = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Business values must be typed and must keep their existing Desktop producer
        // origin. Desktop must not fabricate an origin for them.
        if (string.IsNullOrWhiteSpace(analyticsEvent.EventName) ||
            analyticsEvent.Properties is null ||
            !string.Equals(analyticsEvent.Source, "desktop", StringComparison.Ordinal) ||
            analyticsEvent.SchemaVersion != 2 ||
            string.IsNullOrWhiteSpace(analyticsEvent.EventId))
            return false;
        // The revision step removes platform_stage before calling back into this method, so this
        // branch is taken at most once per event.
        if (OnboardingEventRules.ContainsKey(analyticsEvent.EventName) && analyticsEvent.Properties.ContainsKey("platform_stage"))
            return TryOnboardingRevision(analyticsEvent, out properties);
        if (NewRules.TryGetValue(analyticsEvent.EventName, out var newRule))
        {
            if (!TryNewProperties(analyticsEvent, newRule, properties)) return false;
            // Envelope fields are written after validation and overwrite any copied key with the
            // same name.
            AddEnvelope(analyticsEvent, properties);
            return true;
        }

        // Revision fields are a closed-field reconciliation, not a generic extension bag. Voice/delivery/
        // attempt events may carry the fields below; all other event names continue to reject them.
        var revisionValues = analyticsEvent.TypedProperties.Values
            .Where(p => VoiceRevisionField(analyticsEvent.EventName, p.Key) is not null).ToArray();
        // VoiceRevisionField returns null for keys that are not revision fields of this event.
        // Every selected key therefore has a validator, and one failing value rejects the whole
        // event.
        if (revisionValues.Any(p => !VoiceRevisionField(analyticsEvent.EventName, p.Key)!(p.Value))) return false;
        var revisionKeys = revisionValues.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        var eventPairs = analyticsEvent.TypedProperties.Values
            .Where(p => ExtensionKeys.Contains(p.Key)).ToArray();
        // Extension keys are validated by their typed values whatever the event name. A bad value
        // rejects the event rather than dropping the key.
        if (eventPairs.Any(p => !ValidExtension(p.Key, p.Value))) return false;
        // first_audio_sent accepts only the send-call evidence source.
        if (analyticsEvent.EventName == "mivatro.voice.first_audio_sent" &&
            analyticsEvent.Properties.TryGetValue("evidence_source", out var source) &&
            source != "send_call_completed")
            return false;
        // Removes extension and revision keys from the string bag. The per-event copiers below,
        // several of which demand an exact key count or key set, then see only the legacy
        // properties. The typed forms are added back after the event switch.
        analyticsEvent = analyticsEvent with { Properties = analyticsEvent.Properties.Where(p => !ExtensionKeys.Contains(p.Key) && !revisionKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) };

        // This branch handles legacy onboarding events without platform_stage and the revised
        // events returning from TryOnboardingRevision. Both are checked against the fixed
        // per-event property list.
        if (OnboardingEventRules.TryGetValue(analyticsEvent.EventName, out var onboardingRule))
        {
            if (!TryCopyOnboardingProperties(analyticsEvent.Properties!, onboardingRule, properties))
                return false;
        }
        else if (string.Equals(analyticsEvent.EventName, "mivatro.auth.started", StringComparison.Ordinal))
        {
            // auth.started must carry a provider from the allowed set.
            if (!analyticsEvent.Properties!.TryGetValue("provider", out var provider) || !AllowedProviders.Contains(provider))
                return false;
            properties["provider"] = provider;
        }
        else if (string.Equals(analyticsEvent.EventName, "mivatro.settings.changed", StringComparison.Ordinal))
        {
            // The legacy string properties of settings.changed must be exactly setting_category.
            if (analyticsEvent.Properties!.Count != 1 ||
                !analyticsEvent.Properties.TryGetValue("setting_category", out var category) ||
                !AllowedSettingsCategories.Contains(category))
                return false;
            properties["setting_category"] = category;
        }
        else if (string.Equals(analyticsEvent.EventName, "mivatro.diagnostics.action", StringComparison.Ordinal))
        {
            // The legacy properties must be exactly action=unlocked and is_user_initiated="true".
            // The string "true" is copied as is, not converted to a boolean.
            if (analyticsEvent.Properties!.Count != 2 ||
                !analyticsEvent.Properties.TryGetValue("action", out var action) ||
                !string.Equals(action, "unlocked", StringComparison.Ordinal) ||
                !analyticsEvent.Properties.TryGetValue("is_user_initiated", out var initiated) ||
                !string.Equals(initiated, "true", StringComparison.Ordinal))
                return false;
            properties["action"] = action;
            properties["is_user_initiated"] = initiated;
        }
        else if (VoiceEventNames.Contains(analyticsEvent.EventName))
        {
            if (!TryCopyVoiceProperties(analyticsEvent.EventName, analyticsEvent.Properties, properties))
                return false;
        }
        else if (!string.Equals(analyticsEvent.EventName, "mivatro.auth.succeeded", StringComparison.Ordinal) &&
                 !string.Equals(analyticsEvent.EventName, "mivatro.auth.logout", StringComparison.Ordinal))
        {
            // Only auth.succeeded and auth.logout pass here with no per-event copy; any other
            // unmatched name is rejected.
            return false;
        }
        // Typed extension and revision values enter only now, after the event-specific copy, and
        // keep their raw typed Value rather than a string.
        foreach (var pair in eventPairs) properties[pair.Key] = pair.Value.Value;
        foreach (var pair in revisionValues) properties[pair.Key] = pair.Value.Value;

        // delivery_mode can only come from the typed revision values of delivery_finished or
        // attempt_finished, and it must agree with the string outcome (delivery_outcome for
        // delivery_finished). Example: success with clipboard_fallback is rejected, the
        // clipboard_fallback outcome needs clipboard_fallback, and empty or blocked needs none.
        // Unlisted outcomes such as failed accept any allowed delivery_mode.
        if (properties.TryGetValue("delivery_mode", out var deliveryMode))
        {
            var outcome = analyticsEvent.Properties.GetValueOrDefault(
                analyticsEvent.EventName == "mivatro.voice.delivery_finished" ? "delivery_outcome" : "outcome");
            if ((outcome == "success" || outcome == "recovered_success") && !Equals(deliveryMode, "pasteboard_insert") ||
                (outcome == "partial_success" || outcome == "clipboard_fallback") && !Equals(deliveryMode, "clipboard_fallback") ||
                (outcome == "empty" || outcome == "blocked") && !Equals(deliveryMode, "none"))
                return false;
        }
        // The string "true" or "false" becomes a boolean. The comparison ignores case, and any
        // other string would become false.
        if (properties.TryGetValue("rewrite_started_observed", out var observedValue))
            properties["rewrite_started_observed"] = string.Equals(observedValue?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        // text_length is still a string only where it is not a typed revision field, as on
        // delivery_admission_failed. It becomes a long when it parses with no sign or whitespace.
        // A typed text_length on the partial or final transcript events was already added as its
        // typed value.
        if (properties.TryGetValue("text_length", out var textLength) && textLength is string textLengthText &&
            long.TryParse(textLengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedLength))
            properties["text_length"] = parsedLength;
        // Only auth.started, auth.succeeded and auth.logout reach this point, because the other
        // auth names have typed rules and returned earlier. provider and entrypoint are optional
        // here but must come from closed sets when present.
        if (analyticsEvent.EventName.StartsWith("mivatro.auth.", StringComparison.Ordinal))
        {
            if (analyticsEvent.Properties.TryGetValue("provider", out var authProvider))
            {
                if (!AllowedProviders.Contains(authProvider)) return false;
                properties["provider"] = authProvider;
            }
            if (analyticsEvent.Properties.TryGetValue("entrypoint", out var authEntrypoint))
            {
                // Startup has no panel owner; the schema stays closed rather than
                // leaking home/navigation interpretation into desktop.
                if (authEntrypoint != "interactive" && authEntrypoint != "protocol_callback" && authEntrypoint != "startup") return false;
                properties["entrypoint"] = authEntrypoint;
            }
        }
        AddEnvelope(analyticsEvent, properties);
        return true;
    }

    /// <summary>
    /// Writes the fixed envelope, replacing any same-named values copied before it. timestamp_ms is
    /// the event timestamp in Unix milliseconds, and the two version fields are both the constant
    /// 2.
    /// </summary>
    private static void AddEnvelope(AnalyticsEvent analyticsEvent, Dictionary<string, object?> properties)
    {
        properties["event_id"] = analyticsEvent.EventId;
        properties["timestamp_ms"] = analyticsEvent.Timestamp.ToUnixTimeMilliseconds();
        properties["schema_version"] = 2;
        properties["instrumentation_version"] = 2;
        properties["source"] = "desktop";
        properties["platform"] = "windows";
    }

    /// <summary>
    /// Copies legacy voice string properties after checking the identity block every voice event
    /// shares. flow_id and session_id must be distinct canonical GUIDs, and platform and source
    /// must be windows and desktop. Every other value must be non-blank and at most 128 characters,
    /// then ValidateVoiceEvent checks the per-event shape. Copying happens before that check, so
    /// destination may be partly filled on false.
    /// </summary>
    private static bool TryCopyVoiceProperties(
        string eventName,
        IReadOnlyDictionary<string, string> source,
        Dictionary<string, object?> destination)
    {
        // Every voice event carries distinct canonical flow and session ids from the
        // Windows desktop source, and only known voice property names.
        if (source.Count == 0 || source.Keys.Any(key => !VoicePropertyNames.Contains(key)) ||
            !source.TryGetValue("flow_id", out var flowId) || !source.TryGetValue("session_id", out var sessionId) ||
            !IsCanonicalGuid(flowId) || !IsCanonicalGuid(sessionId) || string.Equals(flowId, sessionId, StringComparison.Ordinal) ||
            !source.TryGetValue("platform", out var platform) || !string.Equals(platform, "windows", StringComparison.Ordinal) ||
            !source.TryGetValue("source", out var producer) || !string.Equals(producer, "desktop", StringComparison.Ordinal))
            return false;
        // Other values must be non-blank and at most 128 characters.
        foreach (var (name, value) in source)
        {
            // The identity values were validated above, so they skip the blank and length test.
            if (name is "flow_id" or "session_id" or "platform" or "source")
                destination[name] = value;
            else if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
                return false;
            else destination[name] = value;
        }
        // The shape check reads the same source strings that were just copied.
        return ValidateVoiceEvent(eventName, source);
    }

    /// <summary>
    /// Each voice event name has its own allowed key set. Identity keys are left out of names, so
    /// the checks describe only event-specific keys. Extension keys such as duration_ms were
    /// stripped earlier in TryCreateProperties and never count here.
    /// </summary>
    private static bool ValidateVoiceEvent(string eventName, IReadOnlyDictionary<string, string> properties)
    {
        var names = properties.Keys.Where(key => key is not "flow_id" and not "session_id" and not "platform" and not "source").ToHashSet(StringComparer.Ordinal);
        // Example: delivery_finished with delivery_outcome=success and a reason_code fails
        // HasOnly, because names would be {delivery_outcome, reason_code}.
        var valid = eventName switch
        {
            "mivatro.voice.attempt_started" => HasOnly(names, "outcome") && HasValue(properties, "outcome", "started"),
            // These lifecycle markers are meaningful only as the occurrence of one typed
            // actual client action; stage names by themselves would create impossible rows.
            "mivatro.voice.first_audio_sent" or "mivatro.voice.first_partial_received" or "mivatro.voice.final_transcript_received" => names.Count == 0,
            "mivatro.voice.rewrite_started" => ValidateRewriteStarted(properties, names),
            "mivatro.voice.rewrite_finished" => ValidateRewriteFinished(properties, names),
            "mivatro.voice.delivery_finished" => HasOnly(names, "delivery_outcome") && HasOneOf(properties, "delivery_outcome", "success", "clipboard_fallback", "failed", "empty"),
            // Any present publisher value is accepted; the final text source is a closed set
            // and the text length a non-negative count.
            "mivatro.voice.delivery_admission_failed" => HasOnly(names, "publisher", "final_text_source", "text_length") &&
                HasValue(properties, "publisher", out _) &&
                HasOneOf(properties, "final_text_source", "Rewritten", "RawFallback", "EmptyTranscript") && HasNonNegativeInt32(properties, "text_length"),
            "mivatro.voice.delivery_clipboard_fallback_failed" => HasOnly(names, "failure_reason") && HasValue(properties, "failure_reason", out _),
            "mivatro.voice.token_rejection_recovery" => ValidateTokenRejectionRecovery(properties, names),
            // failure is an independent occurrence, never a synthetic replacement for
            // the cleanup attempt outcome. A valid recovered outcome may coexist with a failure.
            "mivatro.voice.failure" => ValidateFailure(properties, names),
            "mivatro.voice.attempt_finished" => ValidateAttemptFinished(properties, names),
            _ => false,
        };
        return valid;
    }

    /// <summary>
    /// Every start carries a rewrite_request_id. An HTTP start carries nothing else. A WebSocket
    /// start also needs a server_request_id, which ValidateRewriteCorrelation has already required
    /// to differ from the request, flow and session ids.
    /// </summary>
    private static bool ValidateRewriteStarted(IReadOnlyDictionary<string, string> properties, HashSet<string> names)
    {
        if (!HasValue(properties, "rewrite_transport", out var transport) || !HasSafeCorrelationToken(properties, "rewrite_request_id") || !ValidateRewriteCorrelation(properties))
            return false;
        return transport switch
        {
            "http" => HasOnly(names, "rewrite_transport", "rewrite_request_id"),
            "websocket" => HasOnly(names, "rewrite_transport", "rewrite_request_id", "server_request_id") && HasSafeCorrelationToken(properties, "server_request_id"),
            _ => false,
        };
    }

    /// <summary>
    /// Checks a finished rewrite in order: its outcome and observed flag, the id correlation, the
    /// allowed key set, the transport with its observed-start rules, and finally the keys each
    /// outcome demands or forbids.
    /// </summary>
    private static bool ValidateRewriteFinished(IReadOnlyDictionary<string, string> properties, HashSet<string> names)
    {
        if (!HasOneOf(properties, "rewrite_outcome", "success", "fallback", "skipped", "failed") ||
            !HasOneOf(properties, "rewrite_started_observed", "true", "false") || !ValidateRewriteCorrelation(properties))
            return false;

        // Keys outside this list reject the event; reason_code, for example, is not allowed on a
        // finished rewrite.
        if (!HasAllowedOnly(names, "rewrite_outcome", "rewrite_started_observed", "rewrite_transport",
            "rewrite_request_id", "server_request_id", "failure_reason", "recovery_action"))
            return false;

        var outcome = properties["rewrite_outcome"];
        var observed = HasValue(properties, "rewrite_started_observed", "true");
        // A finished rewrite must name its transport, even though ValidateRewriteCorrelation
        // accepts a missing transport when no ids are present.
        if (!properties.TryGetValue("rewrite_transport", out var transport))
            return false;

        // HTTP has no server socket; it may only finish after a fully started rewrite.
        if (transport == "http" && !observed)
            return false;
        // An observed start needs the same ids that a rewrite_started event for this transport
        // would carry.
        if (observed && !HasStartedRewriteCorrelation(properties))
            return false;

        // Only rewrite-family reasons count as a failure here. A failure_reason outside
        // VoiceRewriteFailureReasons makes the fallback and failed outcomes invalid.
        var hasFailure = properties.TryGetValue("failure_reason", out var failureReason) &&
            VoiceRewriteFailureReasons.Contains(failureReason);
        var hasRecovery = HasValue(properties, "recovery_action", "raw_fallback_committed");
        // Example: websocket, observed=false, outcome=skipped, with no ids and no failure keys,
        // passes. Adding a rewrite_request_id alone fails both this branch and, because
        // server_request_id is then missing, ValidateRewriteCorrelation.
        return outcome switch
        {
            "success" => HasSuccessfulRewriteCorrelation(properties) && !properties.ContainsKey("failure_reason") && !properties.ContainsKey("recovery_action"),
            // A skipped rewrite never started a server attempt; HTTP has no skipped occurrence.
            "skipped" => !observed && transport == "websocket" && !properties.ContainsKey("rewrite_request_id") && !properties.ContainsKey("server_request_id") && !properties.ContainsKey("failure_reason") && !properties.ContainsKey("recovery_action"),
            // A presentational fallback must carry both its reason and its recovery identity.
            "fallback" => hasFailure && hasRecovery,
            // Only WebSocket rewrites report a plain failure.
            "failed" => transport == "websocket" && hasFailure && !properties.ContainsKey("recovery_action"),
            _ => false,
        };
    }

    /// <summary>
    /// A standalone failure needs a consistent stage, reason and error triple, as checked by
    /// HasAllowedFailure. Rewrite keys are optional, but once any appears the failure must be at
    /// the rewrite stage and carry a complete rewrite summary. recovery_action is allowed only as
    /// raw_fallback_committed within that rewrite context.
    /// </summary>
    private static bool ValidateFailure(IReadOnlyDictionary<string, string> properties, HashSet<string> names)
    {
        if (!HasAllowedOnly(names, "failure_stage", "failure_reason", "error_code", "recovery_action",
            "rewrite_started_observed", "rewrite_transport", "rewrite_request_id", "server_request_id") ||
            !HasAllowedFailure(properties))
            return false;

        var rewriteContext = properties.ContainsKey("rewrite_started_observed") ||
            properties.ContainsKey("rewrite_transport") || properties.ContainsKey("rewrite_request_id") ||
            properties.ContainsKey("server_request_id");
        // Example: recovery_action=raw_fallback_committed with failure_stage=rewrite but no
        // rewrite keys fails, because rewriteContext is false.
        if (properties.ContainsKey("recovery_action") &&
            (!HasValue(properties, "recovery_action", "raw_fallback_committed") ||
             !HasValue(properties, "failure_stage", "rewrite") || !rewriteContext))
            return false;
        return !rewriteContext || (HasValue(properties, "failure_stage", "rewrite") &&
            properties.ContainsKey("rewrite_transport") && ValidateOptionalRewriteSummary(properties));
    }

    /// <summary>
    /// refreshed and account_changed carry only outcome. failed must add a failure_reason and
    /// nothing else; any value is accepted within the blank and length limits enforced earlier.
    /// </summary>
    private static bool ValidateTokenRejectionRecovery(IReadOnlyDictionary<string, string> properties, HashSet<string> names)
    {
        if (!HasOneOf(properties, "outcome", "refreshed", "account_changed", "failed")) return false;
        return properties["outcome"] == "failed"
            ? HasOnly(names, "outcome", "failure_reason") && HasValue(properties, "failure_reason", out _)
            : HasOnly(names, "outcome");
    }

    /// <summary>
    /// Checks the key set, the outcome vocabulary, the optional rewrite summary and terminal_stage
    /// first, then ties failure and recovery keys to the outcome. Failure keys count as present if
    /// any one of stage, reason or error_code appears, and HasAllowedFailure then needs all three
    /// to be consistent.
    /// </summary>
    private static bool ValidateAttemptFinished(IReadOnlyDictionary<string, string> properties, HashSet<string> names)
    {
        if (!HasAllowedOnly(names, "outcome", "terminal_stage", "rewrite_started_observed",
            "rewrite_transport", "rewrite_request_id", "server_request_id", "failure_stage", "failure_reason", "error_code", "recovery_action") ||
            !HasOneOf(properties, "outcome", "success", "recovered_success", "partial_success", "failed", "blocked", "cancelled", "empty") ||
            !ValidateOptionalRewriteSummary(properties) ||
            (properties.TryGetValue("terminal_stage", out var terminalStage) && !VoiceFailureStages.Contains(terminalStage)))
            return false;
        var outcome = properties["outcome"];
        var hasFailure = properties.ContainsKey("failure_stage") || properties.ContainsKey("failure_reason") ||
            properties.ContainsKey("error_code");
        var failureValid = !hasFailure || HasAllowedFailure(properties);
        // Example: recovered_success needs a rewrite summary, failure_stage=rewrite, a rewrite
        // reason such as rewrite_timeout repeated in error_code, and
        // recovery_action=raw_fallback_committed. success needs full successful rewrite
        // correlation, so a success without rewrite_transport is rejected. blocked limits
        // failure_stage to auth, quota, permission, runtime, audio_capture or unknown.
        return outcome switch
        {
            "recovered_success" => properties.ContainsKey("rewrite_transport") && failureValid && hasFailure &&
                IsFailureAtStage(properties, "rewrite") && HasValue(properties, "recovery_action", "raw_fallback_committed"),
            "partial_success" => properties.ContainsKey("rewrite_transport") && !hasFailure && HasValue(properties, "recovery_action", "clipboard_fallback"),
            "failed" or "blocked" => failureValid && hasFailure && !properties.ContainsKey("recovery_action") &&
                (outcome == "failed" || IsBlockedFailureStage(properties)),
            "success" or "cancelled" => !hasFailure && !properties.ContainsKey("recovery_action") &&
                (outcome == "cancelled" || HasSuccessfulRewriteCorrelation(properties)),
            // Empty carries at most a rewrite-stage failure and never an HTTP transport.
            "empty" => failureValid && !properties.ContainsKey("recovery_action") &&
                (!hasFailure || IsFailureAtStage(properties, "rewrite")) &&
                (!properties.TryGetValue("rewrite_transport", out var r) || r == "websocket"),
            _ => false,
        };
    }

    /// <summary>
    /// rewrite_started_observed and rewrite_transport travel as a pair. HTTP implies an observed
    /// start, an observed start needs its transport's ids, and the ids must then pass
    /// ValidateRewriteCorrelation. With neither key present, the check reduces to requiring that no
    /// request ids appear.
    /// </summary>
    private static bool ValidateOptionalRewriteSummary(IReadOnlyDictionary<string, string> properties)
    {
        if (properties.TryGetValue("rewrite_started_observed", out var observedValue) && observedValue is not "true" and not "false") return false;
        if (properties.ContainsKey("rewrite_started_observed") && !properties.ContainsKey("rewrite_transport")) return false;
        if (properties.ContainsKey("rewrite_transport") && !properties.ContainsKey("rewrite_started_observed")) return false;
        if (HasValue(properties, "rewrite_transport", "http") && !HasValue(properties, "rewrite_started_observed", "true")) return false;
        if (HasValue(properties, "rewrite_started_observed", "true") && !HasStartedRewriteCorrelation(properties)) return false;
        return ValidateRewriteCorrelation(properties);
    }

    /// <summary>
    /// Unknown transport values return false, as does a missing transport.
    /// </summary>
    private static bool HasStartedRewriteCorrelation(IReadOnlyDictionary<string, string> properties) =>
        properties.TryGetValue("rewrite_transport", out var transport) && transport switch
        {
            "http" => HasSafeCorrelationToken(properties, "rewrite_request_id"),
            "websocket" => HasSafeCorrelationToken(properties, "rewrite_request_id") && HasSafeCorrelationToken(properties, "server_request_id"),
            _ => false,
        };

    /// <summary>
    /// For HTTP, success also needs a server_request_id equal to rewrite_request_id. For WebSocket,
    /// this only needs both ids present, and ValidateRewriteCorrelation enforces that they are
    /// distinct. The indexers cannot miss, because HasStartedRewriteCorrelation has already
    /// confirmed the transport and the request id.
    /// </summary>
    private static bool HasSuccessfulRewriteCorrelation(IReadOnlyDictionary<string, string> properties) =>
        HasStartedRewriteCorrelation(properties) &&
        (properties["rewrite_transport"] != "http" || (HasSafeCorrelationToken(properties, "server_request_id") && string.Equals(properties["rewrite_request_id"], properties["server_request_id"], StringComparison.Ordinal)));

    /// <summary>
    /// For HTTP, a request id is required and a server id is optional but must equal it. For
    /// WebSocket, both ids are present or both absent. Example: request id r1 and server id s1 pass
    /// when both differ from flow_id and session_id, while r1 alone fails. flow_id and session_id
    /// are read by indexer, which relies on TryCopyVoiceProperties having required both.
    /// </summary>
    private static bool ValidateRewriteCorrelation(IReadOnlyDictionary<string, string> properties)
    {
        var hasTransport = properties.TryGetValue("rewrite_transport", out var transport);
        var hasRequest = properties.ContainsKey("rewrite_request_id");
        var hasServer = properties.ContainsKey("server_request_id");
        if (!hasTransport) return !hasRequest && !hasServer;
        if (transport == "http") return HasSafeCorrelationToken(properties, "rewrite_request_id") &&
            (!hasServer || (HasSafeCorrelationToken(properties, "server_request_id") && string.Equals(properties["rewrite_request_id"], properties["server_request_id"], StringComparison.Ordinal)));
        if (transport != "websocket") return false;
        return hasRequest == hasServer && (!hasRequest ||
            (HasSafeCorrelationToken(properties, "rewrite_request_id") && HasSafeCorrelationToken(properties, "server_request_id") &&
             AreDistinct(properties["rewrite_request_id"], properties["server_request_id"], properties["flow_id"], properties["session_id"])));
    }

    /// <summary>
    /// HashSet.Add returns false on the first repeat and All stops there, so ("a", "b", "a")
    /// returns false.
    /// </summary>
    private static bool AreDistinct(params string[] values) =>
        values.All(new HashSet<string>(StringComparer.Ordinal).Add);

    /// <summary>
    /// All three failure keys must be present. failure_stage must be a known stage and the one
    /// VoiceFailureStageByReason assigns to failure_reason, and error_code must repeat
    /// failure_reason exactly. Example: first_audio_timeout maps to audio_capture, so
    /// failure_stage=audio_capture passes and audio_send fails.
    /// </summary>
    private static bool HasAllowedFailure(IReadOnlyDictionary<string, string> properties) =>
        properties.TryGetValue("failure_stage", out var failureStage) && VoiceFailureStages.Contains(failureStage) &&
        properties.TryGetValue("failure_reason", out var failureReason) && VoiceFailureStageByReason.TryGetValue(failureReason, out var expectedStage) &&
        string.Equals(failureStage, expectedStage, StringComparison.Ordinal) &&
        properties.TryGetValue("error_code", out var errorCode) && string.Equals(errorCode, failureReason, StringComparison.Ordinal);

    private static bool IsFailureAtStage(IReadOnlyDictionary<string, string> properties, string expected) =>
        HasValue(properties, "failure_stage", expected);

    /// <summary>
    /// These are the stages that may end an attempt as blocked. Any other stage, such as rewrite,
    /// requires the outcome failed instead.
    /// </summary>
    private static bool IsBlockedFailureStage(IReadOnlyDictionary<string, string> properties) =>
        properties.TryGetValue("failure_stage", out var stage) && stage is "auth" or "quota" or "permission" or "runtime" or "audio_capture" or "unknown";

    /// <summary>
    /// Uses explicit ASCII ranges and a length of 1 to 128. Unlike SafeTokenValue, it works on
    /// legacy string properties rather than typed values.
    /// </summary>
    private static bool HasSafeCorrelationToken(IReadOnlyDictionary<string, string> properties, string name) =>
        properties.TryGetValue(name, out var value) && value.Length is > 0 and <= 128 && value.All(character =>
            character is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or '_' or ':' or '-' or '.');

    private static bool HasValue(IReadOnlyDictionary<string, string> properties, string name, string expected) =>
        properties.TryGetValue(name, out var value) && string.Equals(value, expected, StringComparison.Ordinal);

    /// <summary>
    /// Tests presence only; the blank and length limits come from TryCopyVoiceProperties.
    /// </summary>
    private static bool HasValue(IReadOnlyDictionary<string, string> properties, string name, out string value) => properties.TryGetValue(name, out value!);

    private static bool HasOneOf(IReadOnlyDictionary<string, string> properties, string name, params string[] values) =>
        properties.TryGetValue(name, out var value) && values.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "-1" and " 5" fail, and
    /// "2147483648" fails because it overflows Int32.
    /// </summary>
    private static bool HasNonNegativeInt32(IReadOnlyDictionary<string, string> properties, string name) =>
        properties.TryGetValue(name, out var value) && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0;

    /// <summary>
    /// Exact set equality: every listed key must be present and nothing else.
    /// </summary>
    private static bool HasOnly(HashSet<string> actual, params string[] expected) => actual.SetEquals(expected);

    /// <summary>
    /// Subset test: listed keys are optional and any unlisted key rejects.
    /// </summary>
    private static bool HasAllowedOnly(HashSet<string> actual, params string[] allowed) => actual.IsSubsetOf(allowed);

    /// <summary>
    /// Required lists the keys that must be present. Fields maps every permitted key to its
    /// validator, so a key missing from Fields is forbidden.
    /// </summary>
    private sealed record EventRule(string[] Required, IReadOnlyDictionary<string, Func<AnalyticsValue, bool>> Fields);
    /// <summary>
    /// StageValidator checks the stage value and Properties lists the exact further keys.
    /// onboarding_id and stage are implicit, and TryCopyOnboardingProperties checks them itself.
    /// </summary>
    private sealed record OnboardingEventRule(
        Func<string, bool> StageValidator,
        IReadOnlyDictionary<string, Func<string, bool>> Properties);

    /// <summary>
    /// This field must stay declared before NewRules. Static initializers run in textual order, and
    /// BuildNewRules enumerates this set while NewRules is being initialized.
    /// </summary>
    private static readonly HashSet<string> ExtensionKeys = new(StringComparer.Ordinal)
    {
        "operation_id", "duration_ms", "flow_elapsed_ms", "formal_elapsed_ms", "flow_event_index",
        "phase", "flow_context", "evidence_source", "fallback_reason", "failure_phase", "cancel_reason", "has_text",
    };
    /// <summary>
    /// Built once during type initialization and only read afterwards.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EventRule> NewRules = BuildNewRules();
    private static readonly HashSet<string> AllowedProviders = new(StringComparer.Ordinal) { "google", "apple", "email" };
    private static readonly HashSet<string> AllowedSettingsCategories = new(StringComparer.Ordinal)
    {
        "interface_language", "spoken_language", "language_variant", "interaction_sounds", "mute_during_voice_input", "microphone", "recording_indicator_position", "launch_at_login", "show_in_taskbar",
    };
    /// <summary>
    /// These are desktop platform stage names. The legacy onboarding rules accept them as stage
    /// values, which is why TryOnboardingRevision writes platform_stage into stage.
    /// </summary>
    private static readonly HashSet<string> AllowedStages = new(StringComparer.Ordinal) { "permissions", "microphone_check", "shortcut_check", "completing" };
    private static readonly HashSet<string> AllowedPermissionStates = new(StringComparer.Ordinal)
    { "unknown", "allowed", "denied", "system_restricted", "not_observed", "check_failed" };
    private static readonly HashSet<string> AllowedRecoveryKinds = new(StringComparer.Ordinal)
    {
        "user_retry", "open_privacy_settings", "open_sound_settings", "restart_keyboard_listener", "reset_keyboard_settings",
        "restart_application", "logout", "close_application",
    };
    private static readonly HashSet<string> AllowedFailureCodes = new(StringComparer.Ordinal)
    {
        "system_restricted", "access_denied", "devices_missing", "devices_unavailable", "device_selection_required",
        "probe_unavailable", "probe_timed_out", "check_failed", "stale_revision", "not_ready", "preference_write_failed",
        "settings_launch_unsupported", "settings_launch_failed", "keyboard_busy", "hook_thread_start_failed",
        "hook_thread_start_timed_out", "hook_install_failed", "message_loop_unresponsive", "message_loop_exited",
        "hook_uninstall_failed", "hook_uninstall_timed_out", "hook_rebuild_exhausted", "unexpected_platform_failure",
        "configuration_repair_pending", "configuration_reset_required", "unsupported_document_schema",
        "invalid_session_request", "queue_overflow", "settings_revision_conflict", "settings_write_failed",
        "session_cancelled", "session_invalidated", "replace_failed", "lock_unavailable", "serialization_failed",
        "temporary_write_failed", "flush_failed", "atomic_replace_failed", "backup_failed", "storage_unavailable",
        "unexpected_storage_failure", "completion_load_failed", "completion_commit_failed", "voice_tutorial_cleanup_timed_out",
    };
    /// <summary>
    /// Legacy voice events checked by TryCopyVoiceProperties. Membership in this set also decides
    /// which event names VoiceRevisionField serves beyond delivery_mode.
    /// </summary>
    private static readonly HashSet<string> VoiceEventNames = new(StringComparer.Ordinal)
    {
        "mivatro.voice.attempt_started", "mivatro.voice.first_audio_sent", "mivatro.voice.first_partial_received",
        "mivatro.voice.final_transcript_received", "mivatro.voice.rewrite_started", "mivatro.voice.rewrite_finished",
        "mivatro.voice.delivery_finished", "mivatro.voice.delivery_admission_failed",
        "mivatro.voice.delivery_clipboard_fallback_failed",
        "mivatro.voice.token_rejection_recovery",
        "mivatro.voice.attempt_finished", "mivatro.voice.failure",
    };
    /// <summary>
    /// Any legacy voice property outside this set rejects the event before the per-event checks.
    /// Being listed here does not make a key valid for every voice event, because
    /// ValidateVoiceEvent narrows each name further.
    /// </summary>
    private static readonly HashSet<string> VoicePropertyNames = new(StringComparer.Ordinal)
    {
        "flow_id", "session_id", "platform", "source", "duration_ms", "rewrite_outcome", "rewrite_transport",
        "rewrite_request_id", "server_request_id", "rewrite_started_observed", "delivery_outcome", "outcome", "terminal_stage",
        "failure_stage", "failure_reason", "error_code", "reason_code", "publisher", "final_text_source",
        "text_length", "recovery_action", "network_type", "locale", "app_version", "os_version",
    };

    /// <summary>
    /// Shared by failure_stage and terminal_stage.
    /// </summary>
    private static readonly HashSet<string> VoiceFailureStages = new(StringComparer.Ordinal)
    {
        "auth", "permission", "runtime", "session_setup", "audio_processing", "cleanup", "quota", "socket_connect",
        "audio_capture", "audio_send", "first_partial", "final_transcript", "rewrite", "delivery_desktop", "unknown",
    };

    /// <summary>
    /// Each failure_reason maps to the single failure_stage it may appear with. A reason missing
    /// from this map fails HasAllowedFailure whatever its stage.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VoiceFailureStageByReason = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["authentication_required"] = "auth", ["microphone_permission_denied"] = "permission", ["microphone_unavailable"] = "audio_capture",
        ["runtime_unavailable"] = "runtime", ["runtime_busy"] = "runtime", ["quota_exhausted"] = "quota",
        ["final_timeout"] = "final_transcript", ["first_audio_timeout"] = "audio_capture", ["audio_read_failed"] = "audio_capture", ["audio_send_failed"] = "audio_send",
        ["copy_to_clipboard_failed"] = "delivery_desktop", ["provider_rate_limited"] = "rewrite", ["server_capacity_exhausted"] = "rewrite", ["api_rate_limited"] = "rewrite", ["unclassified_rate_limit"] = "rewrite",
        ["rewrite_timeout"] = "rewrite", ["rewrite_blank_fallback"] = "rewrite", ["rewrite_ws_error"] = "rewrite", ["rewrite_http_error"] = "rewrite",
        ["unknown"] = "unknown",
    };
    /// <summary>
    /// The rewrite-stage reasons that ValidateRewriteFinished accepts for the fallback and failed
    /// outcomes.
    /// </summary>
    private static readonly HashSet<string> VoiceRewriteFailureReasons = new(StringComparer.Ordinal)
    {
        "rewrite_timeout", "rewrite_http_error", "rewrite_ws_error", "rewrite_blank_fallback", "server_capacity_exhausted",
        "provider_rate_limited", "api_rate_limited", "unclassified_rate_limit",
    };

    private static readonly IReadOnlyDictionary<string, OnboardingEventRule> OnboardingEventRules =
        CreateOnboardingEventRules();

    /// <summary>
    /// The regex allows 2 to 8 letters followed by hyphen-separated subtags of 1 to 8
    /// alphanumerics, with the whole tag capped at 35 characters. Example: en-US and zh-Hant-TW
    /// pass, while e, en_US and auto fail.
    /// </summary>
    public static bool IsSafeVoiceLanguageTag(string? tag) =>
        tag is { Length: > 0 and <= 35 } && tag is not ("unknown" or "auto" or "automatic") &&
        Regex.IsMatch(tag, "^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Pattern match against a closed list; null and any other code return false.
    /// </summary>
    public static bool IsSafeVoiceServerCode(string? code) => code is "provider_rate_limited" or "server_capacity_exhausted" or "membership_quota_exceeded" or "api_rate_limited" or "too_many_requests" or "rate_limited" or "unauthorized" or "token_reused" or "quota_exceeded" or "invalid_token" or "token_expired" or "transcription_finish_timeout";

    /// <summary>
    /// Rule lets stage be any AllowedStages value, while RuleForStage pins it to one. For example,
    /// shortcut_capture accepts only stage shortcut_check, together with a capture_action.
    /// </summary>
    private static IReadOnlyDictionary<string, OnboardingEventRule> CreateOnboardingEventRules()
    {
        var rules = new Dictionary<string, OnboardingEventRule>(StringComparer.Ordinal)
        {
            ["mivatro.onboarding.started"] = Rule(("entrypoint", OneOf("startup", "authentication", "external_activation")),
                ("resume_kind", OneOf("first_run", "resume")), ("is_first_run", OneOf("true", "false"))),
            ["mivatro.onboarding.stage_shown"] = Rule(("stage_index", OneOf("1", "2", "3")),
                ("stage_status", OneOf("checking", "ready", "blocked", "completing"))),
            ["mivatro.onboarding.stage_transition"] = Rule(("previous_stage", IsAllowedStage), ("next_stage", IsAllowedStage),
                ("transition_reason", OneOf("continue", "readiness_changed", "capture_committed", "completion_committed", "recovery"))),
            ["mivatro.onboarding.permission_state_checked"] = Rule(("permission_kind", OneOf("microphone")),
                ("permission_state", OneOf("allowed", "denied", "system_restricted", "not_observed", "check_failed")),
                ("check_trigger", OneOf("first_use", "user_retry", "settings_return"))),
            ["mivatro.onboarding.external_step_opened"] = Rule(("external_step_id", IsCanonicalGuid),
                ("external_destination", OneOf("microphone_privacy", "sound_input")), ("state_before_open", IsAllowedPermissionState)),
            ["mivatro.onboarding.external_step_returned"] = Rule(("external_step_id", IsCanonicalGuid),
                ("external_destination", OneOf("microphone_privacy", "sound_input")),
                ("return_result", OneOf("published_changed", "published_unchanged", "superseded", "failed")),
                ("return_source", OneOf("application_activation")),
                ("return_trigger", OneOf("settings_return")), ("state_before_return", IsAllowedPermissionState),
                ("state_after_return", IsAllowedPermissionState), ("elapsed_bucket", OneOf("lt_5s", "5_to_30s", "gte_30s"))),
            ["mivatro.onboarding.stage_blocked"] = Rule(("owner", OneOf("stage3", "stage4", "settings_store")),
                ("failure_code", IsAllowedFailureCode), ("recovery_kind", IsAllowedRecoveryKind)),
            ["mivatro.onboarding.recovery_action"] = Rule(("action", IsAllowedRecoveryKind),
                ("action_result", OneOf("accepted", "succeeded", "failed"))),
            ["mivatro.onboarding.shortcut_capture"] = RuleForStage("shortcut_check", ("capture_action", OneOf("opened", "candidate_ready", "changed", "cancelled"))),
            ["mivatro.onboarding.setup_completed"] = RuleForStage("completing", ("setup_outcome", OneOf("completed")),
                ("completion_reason", OneOf("all_required_stages_satisfied")),
                ("microphone_permission_state", OneOf("allowed")), ("microphone_test_state", OneOf("succeeded")),
                ("shortcut_state", OneOf("passed")), ("last_stage", OneOf("shortcut_check"))),
        };
        return rules;
    }

    /// <summary>
    /// The source count must equal the rule's properties plus onboarding_id and stage, and every
    /// rule property must be present, so any extra key rejects the event. Example: shortcut_capture
    /// needs exactly onboarding_id, stage=shortcut_check and capture_action, and a fourth key fails
    /// the count.
    /// </summary>
    private static bool TryCopyOnboardingProperties(
        IReadOnlyDictionary<string, string> source,
        OnboardingEventRule rule,
        IDictionary<string, object?> destination)
    {
        if (source.Count != rule.Properties.Count + 2 ||
            !source.TryGetValue("onboarding_id", out var onboardingId) || !IsCanonicalGuid(onboardingId) ||
            !source.TryGetValue("stage", out var stage) || !rule.StageValidator(stage))
            return false;
        destination["onboarding_id"] = onboardingId;
        destination["stage"] = stage;
        foreach (var (name, validator) in rule.Properties)
        {
            if (!source.TryGetValue(name, out var value) || !validator(value)) return false;
            destination[name] = value;
        }
        return true;
    }

    /// <summary>
    /// Builds an onboarding rule whose stage may be any allowed desktop stage. The local Rule
    /// inside BuildNewRules is a separate function with a different signature.
    /// </summary>
    private static OnboardingEventRule Rule(params (string Name, Func<string, bool> Validator)[] properties) =>
        new(IsAllowedStage, properties.ToDictionary(property => property.Name, property => property.Validator, StringComparer.Ordinal));

    private static OnboardingEventRule RuleForStage(
        string stage,
        params (string Name, Func<string, bool> Validator)[] properties) =>
        new(value => string.Equals(value, stage, StringComparison.Ordinal),
            properties.ToDictionary(property => property.Name, property => property.Validator, StringComparer.Ordinal));

    /// <summary>
    /// Copies the values into an ordinal set once and returns its Contains method as the validator,
    /// so each check is a set lookup rather than an array scan.
    /// </summary>
    private static Func<string, bool> OneOf(params string[] values)
    {
        var set = new HashSet<string>(values, StringComparer.Ordinal);
        return set.Contains;
    }

    private static bool IsAllowedStage(string value) => AllowedStages.Contains(value);

    private static bool IsAllowedPermissionState(string value) => AllowedPermissionStates.Contains(value);

    private static bool IsAllowedRecoveryKind(string value) => AllowedRecoveryKinds.Contains(value);

    private static bool IsAllowedFailureCode(string value) => AllowedFailureCodes.Contains(value);

    /// <summary>
    /// The round-trip comparison rejects forms that TryParseExact "D" accepts but ToString("D")
    /// would not produce, such as uppercase hex. Guid.Empty is rejected as well.
    /// </summary>
    private static bool IsCanonicalGuid(string value) =>
        Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Turns an onboarding event that carries desktop platform_* fields into the legacy shape, then
    /// validates it by calling TryCreateProperties again. It checks that each business value agrees
    /// with its platform counterpart, swaps platform values into the business keys and drops
    /// desktop-only keys. Finally it copies every typed property over the result.
    /// </summary>
    private static bool TryOnboardingRevision(AnalyticsEvent e, out Dictionary<string, object?> properties)
    {
        properties = [];
        var source = e.Properties!;
        // flow_id must equal onboarding_id. A missing onboarding_id yields null, which never
        // equals a present flow_id.
        if (!source.TryGetValue("platform_stage", out var platform) || platform is not ("permissions" or "microphone_check" or "shortcut_check" or "completing") || !source.TryGetValue("flow_id", out var flowId) || flowId != source.GetValueOrDefault("onboarding_id"))
            return false;
        // Completion maps to the main app; every other desktop platform stage maps to
        // its host-supplied stage.
        var stage = e.EventName == "mivatro.onboarding.setup_completed"
            ? "main_app"
            : platform switch { "permissions" => "microphone_permission", "microphone_check" => "microphone_test", _ => "shortcut_education" };
        // Example: platform_stage=microphone_check requires stage=microphone_test.
        // onboarding.started with platform_stage=permissions may carry stage=auth instead.
        // setup_completed expects stage=main_app whatever its platform stage.
        if (source.GetValueOrDefault("stage") != stage &&
            !(e.EventName == "mivatro.onboarding.started" && platform == "permissions" && source.GetValueOrDefault("stage") == "auth"))
            return false;
        // The desktop successor fields stay out of the revised property set.
        var added = new[] { "flow_id", "platform_stage", "platform_stage_status", "platform_return_result",
            "settings_open_id", "accepted", "open_result", "settings_return_source", "check_id",
            "recheck_trigger", "recheck_attempt_count", "probe_reason", "recheck_elapsed_ms", "platform_previous_stage", "platform_next_stage", "platform_last_stage" };
        // Drops the desktop-only keys, including platform_stage, which keeps the recursive call
        // below from re-entering this method.
        var revised = source.Where(pair => !added.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        // The legacy rules validate stage against the desktop stage names, so the platform value
        // replaces the business one.
        revised["stage"] = platform;
        // permission_state on this event is validated as a typed recheck field below and restored
        // from the typed values, so it is kept out of the legacy copy, whose rule does not list
        // it.
        if (e.EventName == "mivatro.onboarding.external_step_returned") revised.Remove("permission_state");
        // The legacy rule matches only "true" and "false" exactly, so a value such as "True" is
        // lowered first.
        if (revised.TryGetValue("is_first_run", out var firstRun)) revised["is_first_run"] = firstRun.ToLowerInvariant();
        foreach (var role in new[] { "previous_stage", "next_stage", "last_stage" })
        {
            if (!source.TryGetValue($"platform_{role}", out var desktopStage)) continue;
            // Unlike the stage mapping above, this has no main_app case, and an unknown platform
            // value maps to the empty string and rejects. Example: platform_next_stage=completing
            // requires next_stage=shortcut_education and writes completing into next_stage.
            var expected = desktopStage switch { "permissions" => "microphone_permission", "microphone_check" => "microphone_test", "completing" or "shortcut_check" => "shortcut_education", _ => string.Empty };
            if (expected.Length == 0 || source.GetValueOrDefault(role) != expected) return false;
            revised[role] = desktopStage;
        }
        // Recheck fields are validated only in typed form and only for external_step_returned. Any
        // other event carrying them as strings is rejected.
        if (e.EventName == "mivatro.onboarding.external_step_returned")
        {
            // Only the settings return may carry permission recheck fields, and each must be valid.
            foreach (var pair in e.TypedProperties.Values.Where(p => p.Key is "check_id" or "recheck_trigger" or "recheck_attempt_count" or "probe_reason" or "recheck_elapsed_ms" or "permission_state"))
            {
                var validation = pair.Key switch
                {
                    "check_id" => GuidValue(pair.Value),
                    "recheck_trigger" => EnumValue(pair.Value, "settings_return"),
                    "recheck_attempt_count" or "recheck_elapsed_ms" => Count(pair.Value),
                    "probe_reason" => EnumValue(pair.Value, "published", "failed", "cancelled", "superseded"),
                    "permission_state" => EnumValue(pair.Value, "allowed", "denied", "system_restricted", "not_observed", "check_failed", "unknown"),
                    _ => false,
                };
                if (!validation) return false;
            }
        }
        else if (source.Keys.Any(key => key is "check_id" or "recheck_trigger" or "recheck_attempt_count" or "probe_reason" or "recheck_elapsed_ms"))
            return false;
        // The business stage_status must be shown, satisfied or blocked, and the platform value
        // then replaces it. The legacy stage_shown rule expects checking, ready, blocked or
        // completing.
        if (source.TryGetValue("platform_stage_status", out var observation))
        {
            if (source.GetValueOrDefault("stage_status") is not ("shown" or "satisfied" or "blocked")) return false;
            revised["stage_status"] = observation;
        }
        // The platform return result replaces the business one, which must belong to the known
        // set. The legacy rule then checks the replaced value against its own
        // published/superseded/failed vocabulary.
        if (source.TryGetValue("platform_return_result", out var result))
        {
            // The return taxonomy is a single business axis; the legacy observation must be
            // one of the known results and come from application activation.
            if (source.GetValueOrDefault("return_result") is not ("satisfied" or "not_satisfied" or "state_unknown" or "superseded" or "cancelled") ||
                source.GetValueOrDefault("settings_return_source") != "application_activation") return false;
            revised["return_result"] = result;
        }
        // settings_open_id, when present, must be a canonical GUID identical to external_step_id.
        if (source.TryGetValue("settings_open_id", out var openId) && (!IsCanonicalGuid(openId) || openId != source.GetValueOrDefault("external_step_id")))
            return false;
        // Any contradiction between the typed accepted flag and open_result is rejected.
        if (e.TypedProperties.Values.TryGetValue("accepted", out var accepted))
        {
            // accepted=true requires open_result=accepted, and false requires failed. A
            // non-boolean accepted rejects the event. open_result itself is dropped from the
            // revised copy.
            if (accepted.Kind != AnalyticsValueKind.Boolean ||
                source.GetValueOrDefault("open_result") != ((bool)accepted.Value! ? "accepted" : "failed"))
                return false;
        }
        // Runs the legacy validation on the rewritten bag. platform_stage is gone, so this call
        // takes the ordinary path.
        if (!TryCreateProperties(e with { Properties = revised }, out properties)) return false;
        // Typed values are copied over the validated result by key, overwriting any entry with the
        // same key.
        foreach (var pair in e.TypedProperties.Values) properties[pair.Key] = pair.Value.Value;
        return true;
    }

    /// <summary>
    /// Returns the validator for a typed key that a voice event may carry beyond its legacy string
    /// shape, or null when the key is not such a field for that event. delivery_mode is tested
    /// first for its two events, and any other non-voice name then gets null.
    /// </summary>
    private static Func<AnalyticsValue, bool>? VoiceRevisionField(string name, string key)
    {
        if ((name is "mivatro.voice.delivery_finished" or "mivatro.voice.attempt_finished") && key == "delivery_mode")
            return static (v) => EnumValue(v, "pasteboard_insert", "clipboard_fallback", "none");
        if (!VoiceEventNames.Contains(name)) return null;
        // Only these closed fields may enter the revision path for voice events.
        if (key == "interaction_mode") return static (v) => EnumValue(v, "desktop_panel_then_insert");
        if (key is "source_language" or "target_language") return LanguageValue;
        if ((name is "mivatro.voice.first_partial_received" or "mivatro.voice.final_transcript_received") && key == "text_length")
            return Count;
        // attempt_finished accepts timing and length counters, booleans and closed outcome fields.
        // A key no case matches falls through to the delivery and failure checks below.
        if (name == "mivatro.voice.attempt_finished") switch (key)
            {
                case "raw_text_length" or "sender_total_ms" or "capture_stop_ms" or "rewritten_text_length" or "committed_text_length" or "fallback_text_length" or "inserted_text_length" or "elapsed_ms_at_cancel" or "sender_chunk_count" or "rewrite_elapsed_ms" or "sender_byte_count" or "sender_max_ms" or "finish_to_first_final_ms" or "finish_to_finish_sent_ms" or "finish_sent_to_completed_received_ms" or "completed_to_rewrite_started_ms" or "rewrite_to_delivery_finished_ms" or "finish_to_delivery_finished_ms" or "audio_drain_ms" or "finish_send_ms":
                    return Count;
                case "completed_ack_received" or "first_final_before_finish" or "partial_available_at_terminal":
                    return static (v) => v.Kind == AnalyticsValueKind.Boolean;
                case "last_successful_stage" or "pipeline_progress_at_cancel":
                    return VoiceStage;
                case "transcription_outcome":
                    return static (v) => EnumValue(v, "completed", "empty", "failed", "cancelled", "not_started");
                case "rewrite_outcome":
                    return static (v) => EnumValue(v, "success", "fallback", "skipped", "failed");
                case "empty_reason":
                    return static (v) => EnumValue(v, "empty_transcript", "no_audio", "unknown");
                case "cancel_trigger":
                    return static (v) => EnumValue(v, "user_cancelled", "account_changed", "runtime_invalidated", "shutdown", "unknown");
            }
        if (name is "mivatro.voice.delivery_finished" or "mivatro.voice.attempt_finished")
        {
            if (key is "automatic_insertion_attempted" or "automatic_insertion_succeeded") return static (v) => v.Kind == AnalyticsValueKind.Boolean;
            if (key == "verification_status") return static (v) => EnumValue(v, "confirmed", "unconfirmed", "not_attempted");
            if (key == "delivery_evidence_source") return static (v) => EnumValue(v, "target_validation", "clipboard_copy", "input_dispatched", "none");
            // Enum-backed sets accept exactly the member names, so renaming an enum member changes
            // which analytics values are accepted.
            if (key == "delivery_failure_reason") return static (v) => EnumValue(v, Enum.GetNames<TextDeliveryFailureReason>());
            if (key == "verification_source") return static (v) => EnumValue(v, "uia-post-insertion-input-fence", "uia-text-range-delta", "uia-poll", "legacy", "unavailable");
            if (key == "target_strength") return static (v) => EnumValue(v, "Strong", "Weak");
        }
        if (name is "mivatro.voice.failure" or "mivatro.voice.attempt_finished")
        {
            if (key == "failure_category") return static (v) => EnumValue(v, "permission", "authentication", "quota", "runtime", "capture", "network", "rewrite", "delivery", "unknown");
            if (key == "failure_origin") return static (v) => EnumValue(v, "client", "server", "unknown");
            if (key == "retryable") return static (v) => v.Kind == AnalyticsValueKind.Boolean;
            // Must be an Int64 from 100 to 599, so 600 or the string "404" is rejected.
            if (key == "http_status_code") return static (v) => v.Kind == AnalyticsValueKind.Int64 && (long)v.Value! is >= 100 and <= 599;
            if (key == "server_error_code") return static (v) => v.Kind == AnalyticsValueKind.String && IsSafeVoiceServerCode(v.ToString());
            // Accepts a member name from any of the three enums, joined into one list.
            if (key == "platform_failure_code") return static (v) => EnumValue(v, Enum.GetNames<VoiceAttemptFailureReason>().Concat(Enum.GetNames<VoiceMicrophoneUnavailableReason>()).Concat(Enum.GetNames<TextDeliveryFailureReason>()).ToArray());
        }
        return null;
    }

    /// <summary>
    /// Pipeline stage vocabulary for last_successful_stage and pipeline_progress_at_cancel. It is
    /// separate from VoiceFailureStages.
    /// </summary>
    private static bool VoiceStage(AnalyticsValue v) => EnumValue(v, "intent", "capture", "connection", "audio_send", "partial", "final_transcript", "rewrite", "delivery");

    /// <summary>
    /// Applies IsSafeVoiceLanguageTag to typed string values, for source_language and
    /// target_language.
    /// </summary>
    private static bool LanguageValue(AnalyticsValue v) =>
        v.Kind == AnalyticsValueKind.String && IsSafeVoiceLanguageTag(v.ToString());
}
