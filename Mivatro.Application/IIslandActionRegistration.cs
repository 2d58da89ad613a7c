/*
 * Registers one handler against a presentation identity and reports the outcome as a result value.
 */
namespace Mivatro.Application;

public interface IIslandActionRegistration
{
    IslandActionRegistrationResult RegisterActionHandler(
        IslandPresentationIdentity identity,
        IIslandActionHandler handler);
}
