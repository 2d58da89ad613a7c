/*
 * Reports one voice delivery result and returns whether it was accepted.
 */
namespace Mivatro.Application;

public interface IVoiceDeliveryResultSink
{
    bool TryReportDeliveryResult(VoiceDeliveryResult result);
}
