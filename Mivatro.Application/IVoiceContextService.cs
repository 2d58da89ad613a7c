/*
 * Begins a context attempt for an identity and runtime generation, given an owner sync object.
 */
namespace Mivatro.Application;

public interface IVoiceContextService
{
    IVoiceContextAttempt Begin(
        VoiceOperationIdentity identity,
        long runtimeGeneration,
        object ownerSync);
}
