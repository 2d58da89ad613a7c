using System;

namespace Mivatro.Infrastructure;

public sealed record SqliteHistoryMaintenanceOptions(
    int MaxItemsPerSlice = 100,
    TimeSpan? SliceTimeBudget = null,
    TimeSpan? OrphanGracePeriod = null,
    int MaxOrphanFilesPerProcess = 10_000)
{
    /// <summary>
    /// Fixed at construction: a null budget means 250 ms, a null grace period 24 hours.
    /// </summary>
    public TimeSpan EffectiveSliceTimeBudget { get; } =
        SliceTimeBudget ?? TimeSpan.FromMilliseconds(250);

    public TimeSpan EffectiveOrphanGracePeriod { get; } =
        OrphanGracePeriod ?? TimeSpan.FromHours(24);
}
