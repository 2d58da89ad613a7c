/*
 * Switches onboarding voice activity on or off with one synchronous boolean call.
 */
namespace Mivatro.Application;

public interface IOnboardingVoiceRuntimeLifecycle
{
    void SetOnboardingVoiceActive(bool active);
}
