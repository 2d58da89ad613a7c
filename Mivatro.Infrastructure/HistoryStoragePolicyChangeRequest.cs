namespace Mivatro.Infrastructure;

public sealed partial record HistoryStoragePolicyChangeRequest
{
    /// <summary>The generation the caller last read; it must equal ExpectedPolicyGeneration.</summary>
    public long? ExpectedCurrentPolicyGeneration { get; init; }

    public long NewPolicyGeneration { get; init; }

    public DateTimeOffset RequestedAtUtc => EvaluatedAtUtc;
}
