/*
 * Switches the main voice root active or inactive with one synchronous call.
 */
namespace Mivatro.Application;

public interface IVoiceRootLifecycle
{
    void SetMainActive(bool active);
}
