/*
 * Registers pending observation metadata, observes delivery results and closes metadata. Each call
 * reports acceptance as a boolean.
 */
namespace Mivatro.Application;

public interface ITextDeliveryResultObserver
{
    bool TryRegisterPending(
        TextDeliveryObservationMetadata metadata);

    bool TryObserve(TextDeliveryObservedResult result);

    bool TryClose(TextDeliveryObservationMetadata metadata);
}
