namespace Mivatro.Application;

/// <summary>The kinds of value an analytics property may hold.</summary>
public enum AnalyticsValueKind
{
    String,
    Int64,
    Double,
    Boolean
}
