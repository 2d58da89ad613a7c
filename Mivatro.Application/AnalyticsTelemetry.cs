/*
 * Extension helpers that turn an IAnalyticsClient into event builders. When the client also
 * implements IAnalyticsContextSource, context, time and frozen snapshots come from it. Otherwise a
 * detached context and the system clock are used. Begin and BeginFrozen create operation contexts,
 * and Track captures one standalone event. Failure maps raw error codes to a small fixed set of
 * categories.
 */
using System;

namespace Mivatro.Application;

public static class AnalyticsTelemetry
{
    /// <summary>
    /// Reuses a snapshot taken earlier, so the operation's context and start time match that
    /// moment; unlike Begin, no started event is captured.
    /// </summary>
    public static AnalyticsOperationContext BeginFrozen(
        this IAnalyticsClient client, AnalyticsCaptureSnapshot snapshot, AnalyticsProperties properties) =>
        new(client, properties, snapshot);

    public static AnalyticsContext Snapshot(this IAnalyticsClient client, string userId = null) =>
        client is IAnalyticsContextSource source
            ? source.Snapshot(userId)
            : AnalyticsContext.Detached(userId);

    public static AnalyticsInstant Now(this IAnalyticsClient client) =>
        client is IAnalyticsContextSource source ? source.Now() : AnalyticsClock.System.Now();

    /// <summary>
    /// Preferring the source's own Freeze keeps context and instant paired; the fallback pairs a
    /// detached context with system time.
    /// </summary>
    public static AnalyticsCaptureSnapshot Freeze(
        this IAnalyticsClient client, string userId = null) =>
        client is IAnalyticsContextSource source
            ? source.Freeze(userId)
            : new(AnalyticsContext.Detached(userId), AnalyticsClock.System.Now());

    /// <summary>
    /// Context and Timestamp are set by the object initializer after the constructor has taken the
    /// name and properties.
    /// </summary>
    public static AnalyticsEvent Event(
        string name, AnalyticsContext context, DateTimeOffset timestamp,
        AnalyticsProperties properties) => new(name, properties)
    {
        Context = context, Timestamp = timestamp
    };

    public static AnalyticsOperationContext Begin(
        this IAnalyticsClient client, string startedEvent,
        AnalyticsProperties properties = null, string userId = null)
    {
        var operation = new AnalyticsOperationContext(client, properties ?? AnalyticsProperties.Empty, userId);
        // A null name skips the start event; when captured, its duration is near zero because it
        // follows construction at once.
        if (startedEvent is not null) operation.Capture(startedEvent);
        return operation;
    }

    public static void Track(
        this IAnalyticsClient client, string name, AnalyticsProperties properties = null,
        string userId = null)
    {
        var snapshot = Freeze(client, userId);
        // A one-off event: it uses the snapshot's UTC instant and gets neither operation_id nor a
        // duration.
        client.Capture(Event(name, snapshot.Context, snapshot.Instant.Utc, properties ?? AnalyticsProperties.Empty));
    }

    /// <summary>
    /// The code is lowercased with the invariant culture before matching, so "AccessDenied" becomes
    /// "accessdenied" and maps to "permission_denied". A null code stays null and, like any
    /// unlisted code, falls to "unknown". The stage is passed through unchanged.
    /// </summary>
    public static AnalyticsProperties Failure(string code, string stage) => AnalyticsProperties.Strings([
        ("error_code", code?.ToLowerInvariant() switch
        {
            "timeout" or "timed_out" or "capturestoptimeout" or "transcriptionfinishtimeout" => "timeout",
            "quota_exceeded" or "membershipquotaexceeded" => "quota_exceeded",
            "authentication_required" or "unauthenticated" or "authenticationrequired" or "invalid_token" =>
                "unauthenticated",
            "access_denied" or "permission_denied" or "accessdenied" => "permission_denied",
            "busy" or "voiceactive" or "devicebusy" => "busy",
            "invalid_request" or "invalid_input" or "settings_invalid_boolean" or
                "settings_invalid_language_variant" or "settings_invalid_recording_indicator_position" or
                "settings_unknown_preference" => "invalid_input",
            "storage" or "persistence_failed" or "storagefailed" or "settings_persistence_failed" or
                "settings_microphone_write_failed" => "storage",
            "network" or "networkfailed" or "network_error" => "network",
            "unsupportedformat" or "unsupported" or "readonly" => "unsupported",
            "update_unavailable" or "refreshrequired" or "recordchanged" or "unavailable" or
                "update_not_ready" or "settings_microphone_unavailable" or
                "settings_launch_at_login_unavailable" => "unavailable",
            "duplicate" or "stale_entry" or "rejected" or "service_rejected" or "invalid_response" or
                "replacement_delete_failed" => "service_rejected",
            _ => "unknown"
        }),
        ("failure_stage", stage)
    ]);
}
