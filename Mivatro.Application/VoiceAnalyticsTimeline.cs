/*
 * Collects telemetry for a single voice attempt and forwards it to an IVoiceAttemptAnalytics sink.
 * Events are held in a bounded buffer until the attempt is confirmed. Record filters each event
 * against the voice allowlist and deduplicates it. It then derives stage progress, phase and
 * timing properties before publishing or buffering the event. Mark, BeginStage, SetSummary,
 * SentAudio, DeliveryEvidence and CancelReason feed timestamps and summary values that Record
 * later merges into events such as delivery_finished and attempt_finished. One lock guards all of
 * this state, and because Monitor locks are reentrant, Confirm, Promote and Record can call one
 * another while holding it.
 */
namespace Mivatro.Application;

using System.Linq;
using Mivatro.Domain;

public sealed class VoiceAnalyticsTimeline(IVoiceAttemptAnalytics sink, AnalyticsClock clock, VoiceAttemptId id, string userId, bool onboarding)
{
    /// <summary>
    /// Built once per type from the registry, keeping only names with the "mivatro.voice." prefix,
    /// compared ordinally. Record rejects any other name with a diagnostic.
    /// </summary>
    private static readonly HashSet<string> AllowedEvents = AnalyticsEventRegistry.EventNames.Where(name => name.StartsWith("mivatro.voice.", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
    private readonly IVoiceAttemptAnalytics _sink = sink;
    private readonly AnalyticsClock _clock = clock;
    private readonly VoiceAttemptId _id = id;
    /// <summary>
    /// Taken from the sink once at construction and stamped on every normalized event.
    /// </summary>
    private readonly AnalyticsContext _context = sink.Snapshot(userId);
    private readonly string _flowContext = onboarding ? "onboarding" : "runtime";
    private readonly object _gate = new();
    /// <summary>
    /// Holds facts recorded before Confirm. Record caps it at 16 entries, and Confirm flushes it in
    /// order.
    /// </summary>
    private readonly List<VoiceAttemptFact> _buffer = [];
    /// <summary>
    /// Holds the dedup keys for Record: the event name, or for failures the name plus stage and
    /// reason.
    /// </summary>
    private readonly HashSet<string> _once = [];
    /// <summary>
    /// Keyed by event name with the "_started" suffix stripped, so "x_started" pairs with
    /// "x_finished".
    /// </summary>
    private readonly Dictionary<string, long> _stageStarts = [];
    private string _deliveryMode = "none";
    private AnalyticsProperties _summary = AnalyticsProperties.Empty;
    private AnalyticsProperties _base = AnalyticsProperties.Empty;
    private AnalyticsProperties _deliverySummary = AnalyticsProperties.Empty;
    /// <summary>
    /// Holds the first timestamp seen for each event name or Mark key. Later occurrences never
    /// overwrite it, so intervals measure between first occurrences.
    /// </summary>
    private readonly Dictionary<string, long> _marks = [];
    /// <summary>
    /// Tracks the furthest stage reached along the progression in Record and only ever moves
    /// forward.
    /// </summary>
    private string _lastSuccessfulStage = "intent";
    /// <summary>
    /// Reset by Confirm, so elapsed values on facts buffered earlier were measured from
    /// construction rather than from confirmation.
    /// </summary>
    private AnalyticsInstant _start = clock.Now();
    private string _cancelReason = "unknown";
    public string SessionId { get; } = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Set to the monotonic time of the first Promote. Once set, it makes later events "formal" and
    /// serves as a fallback start for "_finished" durations.
    /// </summary>
    private long? _formal;
    private long _index;
    private bool _confirmed;
    private bool _cleanupStarted;
    private bool _captureReady;
    /// <summary>
    /// Snapshot of _lastSuccessfulStage taken when the first non-"unknown" cancel reason is set.
    /// </summary>
    private string? _progressAtCancel;

    /// <summary>
    /// Idempotent. Emits attempt_started, then a prewarmed capture_started if capture began
    /// earlier, then the buffered facts. The buffered facts are therefore published after these two
    /// even though they carry lower flow indices.
    /// </summary>
    public void Confirm()
    {
        lock (_gate)
        {
            if (_confirmed) return;
            _confirmed = true;
            _start = _clock.Now();
            Record("mivatro.voice.attempt_started", AnalyticsProperties.Strings(("outcome", "started")));
            if (_captureReady)
                Record("mivatro.voice.capture_started", AnalyticsProperties.Strings(("evidence_source", "capture_adopted"), ("capture_origin", "prewarmed")));
            foreach (VoiceAttemptFact fact in _buffer) Publish(fact);
            _buffer.Clear();
        }
    }

    /// <summary>
    /// Calling Confirm while holding the lock works because the lock is reentrant. Repeated calls
    /// keep the first promotion time.
    /// </summary>
    public void Promote()
    {
        lock (_gate)
        {
            _formal ??= _clock.Now().Monotonic;
            Confirm();
        }
    }

    /// <summary>
    /// Checks run in this order: unknown names are rejected, an unconfirmed capture_started is kept
    /// only as a flag, duplicates are skipped, and a full unconfirmed buffer drops the event with a
    /// diagnostic. Anything left gets a flow index and is published or buffered.
    /// </summary>
    public void Record(string name, AnalyticsProperties? values = null)
    {
        lock (_gate)
        {
            if (!AllowedEvents.Contains(name))
            {
                _sink.Diagnostic("voice_contract_rejected");
                return;
            }
            // Before confirmation, capture_started is only remembered, and Confirm replays it with
            // capture_origin "prewarmed". After confirmation, a missing origin defaults to
            // "fresh".
            if (name == "mivatro.voice.capture_started")
            {
                _captureReady = true;
                if (!_confirmed) return;
                values ??= AnalyticsProperties.Empty;
                if (!values.Values.ContainsKey("capture_origin")) values = values.Set("capture_origin", AnalyticsValue.Text("fresh"));
            }
            // When capture stops before confirmation, the pending prewarmed replay is cancelled.
            if (name == "mivatro.voice.capture_stopped" && !_confirmed) _captureReady = false;
            // Two failures with the same stage but different reasons get distinct keys and both
            // pass. A repeat of either is dropped.
            string once = name == "mivatro.voice.failure"
                ? $"{name}:{values?.Values.GetValueOrDefault("failure_stage")}:{values?.Values.GetValueOrDefault("failure_reason")}"
                : name;
            // token_rejection_recovery is exempt from dedup and may be recorded any number of
            // times.
            if (name != "mivatro.voice.token_rejection_recovery" && !_once.Add(once)) return;
            if (!_confirmed && _buffer.Count >= 16) { _sink.Diagnostic("candidate_buffer_full", _id.Value.ToString("D")); return; }
            AnalyticsInstant now = _clock.Now();
            // Only the first occurrence of a name is kept, and Interval reads it.
            _marks.TryAdd(name, now.Monotonic);
            // Rewrite and delivery count as reached only on a "success" or "clipboard_fallback"
            // outcome.
            string? stage = name switch
            {
                "mivatro.voice.capture_started" => "capture",
                "mivatro.voice.stream_connected" => "connection",
                "mivatro.voice.first_audio_sent" => "audio_send",
                "mivatro.voice.first_partial_received" => "partial",
                "mivatro.voice.final_transcript_received" => "final_transcript",
                "mivatro.voice.rewrite_finished" when values?.Values.GetValueOrDefault("rewrite_outcome").ToString() == "success" => "rewrite",
                "mivatro.voice.delivery_finished" when values?.Values.GetValueOrDefault("delivery_outcome").ToString() is "success" or "clipboard_fallback" => "delivery",
                _ => null,
            };
            string[] progression = ["intent", "capture", "connection", "audio_send", "partial", "final_transcript", "rewrite", "delivery"];
            // Example: after "partial" (index 4), a late capture_started (index 1) leaves the
            // stage at "partial".
            if (stage is not null && Array.IndexOf(progression, stage) > Array.IndexOf(progression, _lastSuccessfulStage)) _lastSuccessfulStage = stage;
            if (name == "mivatro.voice.rewrite_finished" && values?.Values.TryGetValue("rewrite_outcome", out AnalyticsValue rewriteOutcome) == true)
                _summary = _summary.Set("rewrite_outcome", rewriteOutcome);
            // A name containing "cleanup" or "delivery" takes that phase. Otherwise the phase is
            // "cleanup" once BeginStage("mivatro.voice.cleanup") has run, and before that it is
            // "formal" after Promote or "speculative" without it.
            string phase = name.Contains("cleanup", StringComparison.Ordinal) ? "cleanup"
                : name.Contains("delivery", StringComparison.Ordinal) ? "delivery"
                : !_cleanupStarted ? _formal.HasValue ? "formal" : "speculative"
                : "cleanup";
            // Every event gets caller values, the language tags kept by SetSummary, identity and
            // context strings, elapsed time since _start, and a 1-based flow index. The index
            // counts only events that passed the checks above.
            AnalyticsProperties properties = (values ?? AnalyticsProperties.Empty).Merge(_base).Merge(AnalyticsProperties.Strings(("flow_id", _id.Value.ToString("D")), ("session_id", SessionId), ("platform", "windows"), ("source", "desktop"), ("flow_context", _flowContext), ("phase", phase)))
                .Set(AnalyticsKeys.FlowElapsed, _clock.Elapsed(_start.Monotonic, now.Monotonic))
                .Set(AnalyticsKeys.FlowIndex, ++_index);
            // Sets key to the elapsed time between two first-occurrence marks. The key is omitted
            // when either mark is absent or the end precedes the start.
            void Interval(string key, string start, string end)
            {
                if (_marks.TryGetValue(start, out long left) && _marks.TryGetValue(end, out long right) && right >= left)
                    properties = properties.Set(key, AnalyticsValue.Integer(_clock.Elapsed(left, right)));
            }
            if (_formal is long formal) properties = properties.Set(AnalyticsKeys.FormalElapsed, _clock.Elapsed(formal, now.Monotonic));
            // Here Duration runs from the "capture_stop" Mark, not from capture_started.
            if (name == "mivatro.voice.capture_stopped" && _marks.TryGetValue("capture_stop", out long captureStop)) properties = properties.Set(AnalyticsKeys.Duration, _clock.Elapsed(captureStop, now.Monotonic));
            properties = properties.Set("interaction_mode", AnalyticsValue.Text("desktop_panel_then_insert"));
            // A later "_started" event overwrites the pair's start, unlike BeginStage, which keeps
            // the first.
            if (name.EndsWith("_started", StringComparison.Ordinal)) _stageStarts[name[..^"_started".Length]] = now.Monotonic;
            // Example: rewrite_started at 100 and rewrite_finished at 350 give the clock's elapsed
            // time from 100 to 350. With no matching start, the measurement runs from the Promote
            // time, or else from _start.
            if (name.EndsWith("_finished", StringComparison.Ordinal)) properties = properties.Set(AnalyticsKeys.Duration, _clock.Elapsed(_stageStarts.GetValueOrDefault(name[..^"_finished".Length], _formal ?? _start.Monotonic), now.Monotonic));
            if (name == "mivatro.voice.delivery_finished")
            {
                // The mode chosen here is reused by attempt_finished. Any other outcome leaves it
                // at "none".
                _deliveryMode = properties.Values.GetValueOrDefault("delivery_outcome").ToString() switch { "success" => "pasteboard_insert", "clipboard_fallback" => "clipboard_fallback", _ => "none" };
                properties = properties.Merge(_deliverySummary).Set(AnalyticsKeys.HasText, HasText).Set("delivery_mode", AnalyticsValue.Text(_deliveryMode));
            }
            if (name == "mivatro.voice.attempt_finished")
            {
                properties = properties.Merge(_summary).Merge(_deliverySummary).Set(AnalyticsKeys.HasText, HasText).Set("delivery_mode", AnalyticsValue.Text(_deliveryMode)).Set("last_successful_stage", AnalyticsValue.Text(_lastSuccessfulStage));
                if (!properties.Values.ContainsKey("terminal_stage"))
                {
                    // When the caller gave no terminal_stage, the checks run in order: any
                    // delivery mode, then an explicit failure_stage, then an "empty" outcome, then
                    // the last stage mapped. For example, a last stage of "partial" gives
                    // "first_partial", while "intent" or "connection" give "unknown".
                    string terminal = _deliveryMode != "none" ? "delivery_desktop" : properties.Values.TryGetValue("failure_stage", out AnalyticsValue failureStage) ? failureStage.ToString()
                        : properties.Values.GetValueOrDefault("outcome").ToString() == "empty" ? "final_transcript"
                        : _lastSuccessfulStage switch { "capture" => "audio_capture", "audio_send" => "audio_send", "partial" => "first_partial", "final_transcript" => "final_transcript", "rewrite" => "rewrite", _ => "unknown" };
                    properties = properties.Set("terminal_stage", AnalyticsValue.Text(terminal));
                }
                Interval("finish_to_first_final_ms", "finish", "mivatro.voice.final_transcript_received");
                Interval("finish_to_finish_sent_ms", "finish", "finish_sent");
                Interval("finish_sent_to_completed_received_ms", "finish_sent", "completed");
                Interval("completed_to_rewrite_started_ms", "completed", "mivatro.voice.rewrite_started");
                Interval("rewrite_elapsed_ms", "mivatro.voice.rewrite_started", "mivatro.voice.rewrite_finished");
                Interval("rewrite_to_delivery_finished_ms", "mivatro.voice.rewrite_finished", "mivatro.voice.delivery_finished");
                Interval("finish_to_delivery_finished_ms", "finish", "mivatro.voice.delivery_finished");
                Interval("capture_stop_ms", "capture_stop", "mivatro.voice.capture_stopped");
                Interval("audio_drain_ms", "audio_drain", "audio_drained");
                Interval("finish_send_ms", "finish_send", "finish_sent");
                // True when the first final transcript arrived before the "finish" mark.
                if (_marks.TryGetValue("finish", out long finish) && _marks.TryGetValue("mivatro.voice.final_transcript_received", out long final)) properties = properties.Set("first_final_before_finish", AnalyticsValue.Boolean(final < finish));
                if (properties.Values.GetValueOrDefault("outcome").ToString() == "cancelled")
                {
                    properties = properties.Set("cancel_trigger", AnalyticsValue.Text(CancelReason));
                    // Progress and elapsed time at cancel are added only once the CancelReason
                    // setter has recorded a cancel mark.
                    if (_marks.TryGetValue("cancel", out long cancel) && _progressAtCancel is not null)
                        properties = properties.Set("pipeline_progress_at_cancel", AnalyticsValue.Text(_progressAtCancel))
                            .Set("elapsed_ms_at_cancel", AnalyticsValue.Integer(_clock.Elapsed(_start.Monotonic, cancel)));
                }
            }
            // Carries the same value as cancel_trigger above.
            if (name == "mivatro.voice.attempt_finished" && properties.Values.GetValueOrDefault("outcome").ToString() == "cancelled")
                properties = properties.Set("cancel_reason", AnalyticsValue.Text(CancelReason));
            // Derived from failure_stage. Both socket_connect and audio_send fall under "network",
            // and unmapped stages become "unknown".
            if ((name == "mivatro.voice.failure" || name == "mivatro.voice.attempt_finished") && properties.Values.TryGetValue("failure_stage", out AnalyticsValue failure))
                properties = properties.Set("failure_category", AnalyticsValue.Text(failure.ToString() switch { "permission" => "permission", "auth" => "authentication", "quota" => "quota", "runtime" => "runtime", "audio_capture" => "capture", "audio_send" or "socket_connect" => "network", "rewrite" => "rewrite", "delivery_desktop" => "delivery", _ => "unknown" }));
            if (name == "mivatro.voice.start_rejected")
                properties = properties.Set("operation_id", AnalyticsValue.Text(_id.Value.ToString("D")));
            // The event timestamp and Occurred come from the same clock reading used for the
            // durations.
            AnalyticsEvent normalized = AnalyticsTelemetry.Event(name, _context, now.Utc, properties) with { Occurred = now };
            // Carries both a flat legacy property map and the normalized event.
            VoiceAttemptFact fact = new(name, _id, properties.Legacy()) { Event = normalized };
            if (_confirmed) Publish(fact);
            else _buffer.Add(fact);
        }
    }
    /// <summary>
    /// Both get and set run under the lock. The first non-"unknown" value records the cancel mark
    /// and snapshots the stage, and later assignments change only the reason.
    /// </summary>
    public string CancelReason
    {
        get { lock (_gate) return _cancelReason; }
        set
        {
            lock (_gate)
            {
                _cancelReason = value;
                if (value != "unknown" && _marks.TryAdd("cancel", _clock.Now().Monotonic))
                    _progressAtCancel = _lastSuccessfulStage;
            }
        }
    }
    /// <summary>
    /// Not guarded by the lock. It is read when delivery_finished or attempt_finished is recorded.
    /// </summary>
    public bool HasText { get; set; }

    /// <summary>
    /// Each call replaces the delivery summary wholesale, so only the latest evidence reaches later
    /// events. verification_status is "confirmed" on success, "unconfirmed" when attempted without
    /// success, and otherwise "not_attempted".
    /// </summary>
    public void DeliveryEvidence(TextDeliveryTelemetry evidence)
    {
        lock (_gate)
        {
            _deliverySummary = AnalyticsProperties.Empty
                .Set("automatic_insertion_attempted", AnalyticsValue.Boolean(evidence.AutomaticInsertionAttempted))
                .Set("automatic_insertion_succeeded", AnalyticsValue.Boolean(evidence.AutomaticInsertionSucceeded))
                .Set("verification_status", AnalyticsValue.Text(evidence.AutomaticInsertionSucceeded ? "confirmed" : evidence.AutomaticInsertionAttempted ? "unconfirmed" : "not_attempted"))
                .Set("delivery_evidence_source", AnalyticsValue.Text(evidence.EvidenceSource))
                .Set("delivery_failure_reason", AnalyticsValue.Text(evidence.Failure.ToString()));
            // Goes into the general summary, so it appears only on attempt_finished.
            if (evidence.InsertedLength is int inserted) _summary = _summary.Set("inserted_text_length", AnalyticsValue.Integer(inserted));
            if (evidence.VerificationSource is not null) _deliverySummary = _deliverySummary.Set("verification_source", AnalyticsValue.Text(evidence.VerificationSource));
            if (evidence.TargetStrength is TextDeliveryTargetStrength strength) _deliverySummary = _deliverySummary.Set("target_strength", AnalyticsValue.Text(strength.ToString()));
            // Publishes result_usage_finished directly, bypassing the allowlist, dedup and the
            // unconfirmed buffer, with one once key per attempt.
            if (evidence.ObservationAccepted == false)
            {
                AnalyticsEvent fact = AnalyticsTelemetry.Event("mivatro.voice.result_usage_finished", _context, _clock.Now().Utc,
                    AnalyticsProperties.Strings(("flow_id", _id.Value.ToString("D")), ("session_id", SessionId), ("manual_edit_state", "unknown"), ("usage_outcome", "unknown"), ("observation_confidence", "unobservable"), ("observation_end_reason", "AdmissionRejected"))) with
                {
                    OnceKey = "voice_result_usage:" + _id.Value.ToString("D"),
                };
                Publish(new VoiceAttemptFact(fact.EventName, _id, fact.Properties) { Event = fact });
            }
        }
    }

    /// <summary>
    /// Language tags that fail the registry check are dropped with a diagnostic. Accepted tags also
    /// go into _base, so every later event carries them.
    /// </summary>
    public void SetSummary(string key, AnalyticsValue value)
    {
        lock (_gate)
        {
            if ((key is "source_language" or "target_language") && !AnalyticsEventRegistry.IsSafeVoiceLanguageTag(value.ToString()))
            {
                _sink.Diagnostic("voice_language_unavailable", _id.Value.ToString("D"));
                return;
            }
            _summary = _summary.Set(key, value);
            if (key is "source_language" or "target_language")
                _base = _base.Set(key, value);
        }
    }
    /// <summary>
    /// The first call per key wins, and these marks feed the Interval properties on
    /// attempt_finished.
    /// </summary>
    public void Mark(string key) { lock (_gate) _marks.TryAdd(key, _clock.Now().Monotonic); }
    /// <summary>
    /// Missing counters read as 0 and stored values are cast back to long. The whole chain runs
    /// under the lock.
    /// </summary>
    public void SentAudio(int bytes, long elapsedMs)
    {
        long Read(string key) => _summary.Values.TryGetValue(key, out AnalyticsValue v) ? (long)v.Value : 0;
        lock (_gate) _summary = _summary
            .Set("sender_chunk_count", AnalyticsValue.Integer(Read("sender_chunk_count") + 1))
            .Set("sender_byte_count", AnalyticsValue.Integer(Read("sender_byte_count") + bytes))
            .Set("sender_total_ms", AnalyticsValue.Integer(Read("sender_total_ms") + elapsedMs))
            .Set("sender_max_ms", AnalyticsValue.Integer(Math.Max(Read("sender_max_ms"), elapsedMs)));
    }
    /// <summary>
    /// TryAdd keeps the first start time. Starting the cleanup stage switches later events to the
    /// "cleanup" phase.
    /// </summary>
    public void BeginStage(string name) { lock (_gate) { _stageStarts.TryAdd(name, _clock.Now().Monotonic); if (name == "mivatro.voice.cleanup") _cleanupStarted = true; } }

    /// <summary>
    /// Used both for live facts and for the Confirm flush. A throwing sink loses only that fact,
    /// and the remaining flushed facts are still attempted.
    /// </summary>
    private void Publish(VoiceAttemptFact fact)
    {
        try { _sink.Record(fact); }
        catch (Exception)
        {
            // Voice attempts must not fail because telemetry is unavailable.
        }
    }
}
