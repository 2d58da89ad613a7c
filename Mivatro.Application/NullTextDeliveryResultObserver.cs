/*
 * Returns false from every register, observe and close call, so callers see each request declined
 * and nothing gets tracked.
 */
namespace Mivatro.Application;

public sealed class NullTextDeliveryResultObserver : ITextDeliveryResultObserver
{
    public bool TryRegisterPending(TextDeliveryObservationMetadata metadata) => false;

    public bool TryObserve(TextDeliveryObservedResult result) => false;

    public bool TryClose(TextDeliveryObservationMetadata metadata) => false;
}
