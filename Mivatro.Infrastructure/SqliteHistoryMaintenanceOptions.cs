using System;

namespace Mivatro.Infrastructure;

public sealed record SqliteHistoryMaintenanceOptions(
    int MaxItemsPerSlice = 100,
    TimeSpan? SliceTimeBudget = null,
    TimeSpan? OrphanGracePeriod = null,
    int MaxOrphanFilesPerProcess = 10_000)
{
    /// <summary>
    /// Derived from the current values: a null budget means 250 ms, a null grace period 24 hours.
    /// </summary>
    public TimeSpan EffectiveSliceTimeBudget =>
        SliceTimeBudget ?? TimeSpan.FromMilliseconds(250);

    public TimeSpan EffectiveOrphanGracePeriod =>
        OrphanGracePeriod ?? TimeSpan.FromHours(24);
}
