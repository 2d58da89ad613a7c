/*
 * Creates a microphone level meter, which is IDisposable.
 */
namespace Mivatro.Application;

public interface IMicrophoneLevelMeterFactory
{
    IMicrophoneLevelMeter Create();
}
