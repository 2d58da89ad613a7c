/*
 * Immutable snapshot of a diagnostic writer's state: record counters, the sequence span of drops,
 * peak queue usage, and closure and failure flags. Every property is init-only, so a changed state
 * is a new instance made with a with expression.
 */
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed record LocalDiagnosticHealth
{
    public int SchemaVersion { get; init; } = 9;
    public Guid InstanceId { get; init; }
    public Guid SessionId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    public long Accepted { get; init; }
    public long Flushed { get; init; }
    public long Dropped { get; init; }
    /// <summary>
    /// Both drop bounds are nullable, so leaving them unset is distinct from any sequence value.
    /// </summary>
    public long? FirstDropAfterSequence { get; init; }
    public long? LastDropAfterSequence { get; init; }
    public int PeakQueueCount { get; init; }
    public long PeakQueueBytes { get; init; }
    public long RetainedFrom { get; init; } = 1;

    public bool Closed { get; init; }
    public bool WriteFailed { get; init; }
    public bool HealthWriteFailed { get; init; }
    public DiagnosticKind? HostDisposal { get; init; }
    public string AppVersion { get; init; } = "unknown";
}
