/*
 * Registers pending deliveries and publishes delivery outcomes, and both return an island
 * submission result.
 */
namespace Mivatro.Application;

public interface IVoiceDeliveryPresentationSink
{
    IslandSubmissionResult RegisterPendingDelivery(
        VoiceDeliveryResult identity);

    IslandSubmissionResult PublishDeliveryOutcome(
        VoiceDeliveryPresentationResult result);
}
