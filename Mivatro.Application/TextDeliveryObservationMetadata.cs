/*
 * Pairs a delivery identity with the time it was accepted and a deadline given as a raw timestamp
 * together with that timestamp's tick frequency.
 */
namespace Mivatro.Application;

public readonly record struct TextDeliveryObservationMetadata
{
    public TextDeliveryObservationMetadata(
        TextDeliveryIdentity identity,
        DateTimeOffset acceptedAtUtc,
        long absoluteDeadlineTimestamp,
        long timestampFrequency)
    {
        // A deadline of 0 is allowed, but the frequency must be positive.
        ArgumentOutOfRangeException.ThrowIfNegative(absoluteDeadlineTimestamp);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampFrequency);
        Identity = identity;
        // Keeps the same instant at offset zero, so 10:00+02:00 is stored as 08:00+00:00.
        AcceptedAtUtc = acceptedAtUtc.ToUniversalTime();
        AbsoluteDeadlineTimestamp = absoluteDeadlineTimestamp;
        TimestampFrequency = timestampFrequency;
    }

    public TextDeliveryIdentity Identity { get; }

    public DateTimeOffset AcceptedAtUtc { get; }

    public long AbsoluteDeadlineTimestamp { get; }

    public long TimestampFrequency { get; }
}
