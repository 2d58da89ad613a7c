/*
 * Identifies one text delivery by its voice attempt plus an owner generation and a delivery
 * generation, both of which must be at least 1.
 */
namespace Mivatro.Application;

public readonly record struct TextDeliveryIdentity
{
    public TextDeliveryIdentity(
        VoiceAttemptId attemptId,
        long ownerGeneration,
        long deliveryGeneration)
    {
        // Zero or negative generations throw ArgumentOutOfRangeException, so only
        // default(TextDeliveryIdentity) can carry zero generations.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ownerGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(deliveryGeneration);
        AttemptId = attemptId;
        OwnerGeneration = ownerGeneration;
        DeliveryGeneration = deliveryGeneration;
    }

    public VoiceAttemptId AttemptId { get; }

    public long OwnerGeneration { get; }

    public long DeliveryGeneration { get; }

    public static TextDeliveryIdentity From(VoiceDeliveryPendingBarrier barrier)
    {
        ArgumentNullException.ThrowIfNull(barrier);
        // Goes through the constructor, so a barrier holding a generation of 0 or less throws here
        // instead of yielding an identity.
        return new TextDeliveryIdentity(
            barrier.AttemptId,
            barrier.OwnerGeneration,
            barrier.DeliveryGeneration);
    }
}
