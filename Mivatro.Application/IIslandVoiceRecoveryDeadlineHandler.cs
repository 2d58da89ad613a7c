/*
 * Callback that receives a presentation identity when its voice recovery deadline arrives.
 */
namespace Mivatro.Application;

public interface IIslandVoiceRecoveryDeadlineHandler
{
    void OnRecoveryDeadline(IslandPresentationIdentity identity);
}
