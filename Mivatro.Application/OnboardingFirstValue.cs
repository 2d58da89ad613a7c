
/*
 * Turns a finished voice-attempt analytics event into one onboarding "first value reached" event,
 * or into nothing. The terminal event must carry a context and a true has_text flag. Its outcome
 * and delivery mode pick one of three first-value labels, and its flow id is kept as the first
 * voice flow.
 */
namespace Mivatro.Application;

/// <summary>Derives the only onboarding-scoped first-value fact from a trusted terminal attempt fact.</summary>
public static class OnboardingFirstValue
{
    /// <summary>Returns the fixed, non-text first-value fact, or <c>null</c> for every non-value outcome.</summary>
    public static AnalyticsEvent? FromTerminal(
        AnalyticsEvent terminal,
        string onboardingId,
        long? timeFromSetupMs = null)
    {
        // A missing has_text also rejects, since only a value equal to Boolean(true) passes.
        if (terminal.EventName != "mivatro.voice.attempt_finished" || terminal.Context is null ||
            terminal.TypedProperties.Values.GetValueOrDefault("has_text") != AnalyticsValue.Boolean(true))
            return null;

        string? outcome = terminal.Properties.GetValueOrDefault("outcome");
        string? delivery = terminal.Properties.GetValueOrDefault("delivery_mode");
        // Each outcome counts only with its paired delivery mode, so "success" with
        // "clipboard_fallback" yields null.
        string? firstValue = outcome switch
        {
            "success" when delivery == "pasteboard_insert" => "full_value",
            "recovered_success" when delivery == "pasteboard_insert" => "recovered_value",
            "partial_success" when delivery == "clipboard_fallback" => "partial_value",
            _ => null
        };
        if (firstValue is null ||
            !terminal.Properties.TryGetValue("flow_id", out string? voiceFlow))
            return null;

        // flow_id becomes the onboarding id, the voice flow id moves to first_voice_flow_id, and
        // flow_context defaults to "runtime".
        AnalyticsProperties properties = AnalyticsProperties.Strings(
            ("flow_id", onboardingId), ("onboarding_id", onboardingId),
            ("first_voice_flow_id", voiceFlow), ("stage", "first_value"),
            ("voice_outcome", outcome), ("delivery_mode", delivery),
            ("first_value_outcome", firstValue),
            ("flow_context",
                terminal.Properties.GetValueOrDefault("flow_context")
                ?? "runtime"));
        // A null or negative duration is left out; -5 adds nothing.
        if (timeFromSetupMs is >= 0L)
            properties = properties.Set("time_from_setup_ms", AnalyticsValue.Integer(timeFromSetupMs.Value));
        return AnalyticsTelemetry.Event("mivatro.onboarding.first_value_reached", terminal.Context,
            terminal.Timestamp, properties);
    }
}
