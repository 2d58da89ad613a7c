/*
 * Declines every offered admission by returning false, ignoring its contents.
 */
namespace Mivatro.Application;

public sealed class NullTextDeliveryLearningAdmissionSink :
    ITextDeliveryLearningAdmissionSink
{
    public bool TryOffer(TextDeliveryLearningAdmission admission) => false;
}
