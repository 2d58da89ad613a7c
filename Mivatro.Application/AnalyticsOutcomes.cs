namespace Mivatro.Application;

/// <summary>Outcome values of finished analytics operations.</summary>
public static class AnalyticsOutcomes
{
    public const string Success = "success";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Rejected = "rejected";
    public const string Skipped = "skipped";
    public const string Pending = "pending";
}
