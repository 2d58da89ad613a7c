namespace Mivatro.Application;

/// <summary>Feature families that name the "mivatro.{family}.operation_*" events.</summary>
public static class AnalyticsFeatures
{
    public const string Dictionary = "dictionary";
    public const string History = "history";
}
