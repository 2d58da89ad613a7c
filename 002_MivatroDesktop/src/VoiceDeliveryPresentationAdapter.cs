using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Receives text-delivery presentation through VoiceDeliveryPresentationBridge (bound by
/// VoiceIslandStageSixAdapter) and hands it to the island coordinator, which owns the voice
/// presentation.
/// </summary>
internal sealed class VoiceDeliveryPresentationAdapter : IVoiceDeliveryPresentationSink
{
    private readonly IslandPresentationCoordinator _presentations;

    public VoiceDeliveryPresentationAdapter(IslandPresentationCoordinator presentations)
    {
        _presentations = presentations ?? throw new ArgumentNullException(nameof(presentations));
    }

    public IslandSubmissionResult RegisterPendingDelivery(VoiceDeliveryResult identity) =>
        _presentations.RegisterPendingDelivery(identity);

    public IslandSubmissionResult PublishDeliveryOutcome(VoiceDeliveryPresentationResult result) =>
        _presentations.PublishDeliveryOutcome(result);
}
