#nullable enable

using System;
using System.Collections.Generic;

namespace Mivatro.Application;

/// <summary>
/// Canonical event emitted throughout the application.
/// </summary>
public sealed record AnalyticsEvent
{
    /// <summary>
    /// Current version of the event schema.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public AnalyticsEvent(
        string EventName,
        string Source,
        IReadOnlyDictionary<string, string> Properties)
    {
        // Only the legacy dictionary is null-checked; event name and source are stored as given.
        ArgumentNullException.ThrowIfNull(Properties);
        this.EventName = EventName;
        this.Source = Source;
        TypedProperties = AnalyticsProperties.FromLegacy(Properties);
    }

    /// <summary>
    /// Unlike the legacy constructor, properties is not null-checked here.
    /// </summary>
    public AnalyticsEvent(
        string eventName,
        AnalyticsProperties properties)
    {
        EventName = eventName;
        // The typed constructor always starts with source "desktop"; an object initializer or
        // with-expression can still replace it.
        Source = "desktop";
        TypedProperties = properties;
    }

    public string EventName { get; init; }

    public string Source { get; init; }

    /// <summary>
    /// Legacy string view of <see cref="TypedProperties" />.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties
    {
        // Each read goes through Legacy(), so this view always follows the current
        // TypedProperties.
        get => TypedProperties.Legacy();
        // Properties and TypedProperties share one stored value, so in an object initializer
        // whichever is assigned last wins.
        init => TypedProperties = AnalyticsProperties.FromLegacy(value);
    }

    /// <summary>
    /// Schema version for migration compatibility.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Unique identifier for deduplication.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = AnalyticsClock.System.Now().Utc;

    /// <summary>
    /// Optional full context for enriched tracking.
    /// </summary>
    public AnalyticsContext? Context { get; init; }

    /// <summary>
    /// Optional key for once-only delivery semantics.
    /// </summary>
    public string? OnceKey { get; init; }

    /// <summary>
    /// Key for overriding metadata in persistence layer.
    /// </summary>
    public string? LocalMetadataKey { get; init; }

    /// <summary>
    /// Value for overriding metadata in persistence layer.
    /// </summary>
    public string? LocalMetadataValue { get; init; }

    /// <summary>
    /// Key to be consumed after delivery.
    /// </summary>
    public string? ConsumeLocalMetadataKey { get; init; }

    /// <summary>
    /// Precise occurrence time.
    /// </summary>
    public AnalyticsInstant? Occurred { get; init; }

    /// <summary>
    /// Typed event payload. <see cref="Properties" /> projects it for older sinks.
    /// </summary>
    public AnalyticsProperties TypedProperties { get; init; }
}
