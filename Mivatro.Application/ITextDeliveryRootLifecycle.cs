/*
 * Sets the main active state together with the main generation it belongs to.
 */
namespace Mivatro.Application;

public interface ITextDeliveryRootLifecycle
{
    void SetMainState(
        bool active,
        long mainGeneration);
}
