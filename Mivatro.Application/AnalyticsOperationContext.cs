/*
 * Tracks one analytics operation. It fixes a context and start instant once, keeps a base property
 * set and a GUID operation id, and stamps every event it builds with those plus operation_id and
 * the elapsed milliseconds since start. Events reach the client through Capture or FinishAt. An
 * interlocked flag lets only the first finish call emit an event. BeginRelated makes a child that
 * stores this id under a given key and gets its own id and start time.
 */
using System.Threading;

namespace Mivatro.Application;

public sealed class AnalyticsOperationContext
{
    private readonly IAnalyticsClient _client;
    /// <summary>
    /// Stays 0 until the first Finish or FinishAt swaps it to 1; the swap is atomic, so at most one
    /// finish event is ever captured.
    /// </summary>
    private int _finished;

    public AnalyticsContext Context { get; }
    public AnalyticsInstant Started { get; }
    /// <summary>
    /// Defaults to a fresh hyphenated GUID; private init lets the related-operation constructor
    /// pass the child's own id.
    /// </summary>
    public string OperationId { get; private init; } = System.Guid.NewGuid().ToString("D");
    public AnalyticsProperties Properties { get; }

    internal AnalyticsOperationContext(IAnalyticsClient client, AnalyticsProperties properties, string userId)
    {
        _client = client;
        // Context and start instant come from one frozen snapshot, so both describe the same
        // moment.
        var snapshot = AnalyticsTelemetry.Freeze(client, userId);
        Context = snapshot.Context;
        Started = snapshot.Instant;
        Properties = properties;
    }

    internal AnalyticsOperationContext(
        IAnalyticsClient client,
        AnalyticsProperties properties,
        AnalyticsCaptureSnapshot snapshot)
    {
        _client = client;
        Context = snapshot.Context;
        Started = snapshot.Instant;
        Properties = properties;
    }

    private AnalyticsOperationContext(
        IAnalyticsClient client,
        AnalyticsContext context,
        AnalyticsProperties properties,
        string operationId)
    {
        // Started is read fresh here, so a related operation's duration counts from its own begin
        // and not the parent's.
        _client = client; Context = context; Started = AnalyticsTelemetry.Now(client);
        Properties = properties; OperationId = operationId;
    }

    public AnalyticsOperationContext BeginRelated(AnalyticsKey<string> relation) =>
        new(_client, Context, Properties.Set(relation, OperationId), System.Guid.NewGuid().ToString("D"));

    public void Capture(string name, AnalyticsProperties properties = null) => _client.Capture(Create(name, properties));
    public AnalyticsEvent Create(string name, AnalyticsProperties properties = null)
    {
        var now = AnalyticsTelemetry.Now(_client);
        return CreateAt(name, now, properties);
    }

    private AnalyticsEvent CreateAt(
        string name, AnalyticsInstant now, AnalyticsProperties properties) =>
        AnalyticsTelemetry.Event(name, Context, now.Utc, Properties.Merge(properties ?? AnalyticsProperties.Empty)
            .Set("operation_id", AnalyticsValue.Text(OperationId))
            .Set(AnalyticsKeys.Duration, System.Math.Max(0, (long)(now.Utc - Started.Utc).TotalMilliseconds)));

    public bool Finish(string name, string outcome, AnalyticsProperties properties = null) =>
        FinishAt(name, outcome, AnalyticsTelemetry.Now(_client), properties);

    public bool FinishAt(
        string name, string outcome, AnalyticsInstant occurredAt, AnalyticsProperties properties = null)
    {
        // Exchange returns the old value, so a second caller sees 1 and returns false without
        // capturing anything.
        if (Interlocked.Exchange(ref _finished, 1) != 0) return false;
        _client.Capture(CreateAt(
            name, occurredAt, (properties ?? AnalyticsProperties.Empty).Set("outcome", AnalyticsValue.Text(outcome))));
        return true;
    }
}
