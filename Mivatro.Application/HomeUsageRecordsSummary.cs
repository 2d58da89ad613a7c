/*
 * Bundles four aggregate usage figures into one immutable record compared by value.
 */
namespace Mivatro.Application;

public sealed record HomeUsageRecordsSummary(
    double TotalDurationSeconds,
    long TotalWords,
    double TimeSavedSeconds,
    double AverageDictationWpm);
