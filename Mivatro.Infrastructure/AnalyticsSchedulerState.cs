/*
 * Cooldown deadline and last failed id, which Retry stores as scheduler metadata.
 */
using Mivatro.Windows.KeyboardProtocol;
namespace Mivatro.Infrastructure;
public sealed record AnalyticsSchedulerState(long CooldownUntil,string? LastFailed);
