/*
 * Immutable record holding five 64-bit counts about analytics event delivery.
 */
namespace Mivatro.Application;

public sealed record AnalyticsDeliveryReport(
    long Accepted, long Persisted, long HttpAccepted, long Pending, long Dropped);
