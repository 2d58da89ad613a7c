using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Receives text-delivery presentation through VoiceDeliveryPresentationBridge (bound by
/// VoiceIslandAttemptAdapter) and hands it to the island coordinator, which owns the voice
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

    /// <summary>
    /// Raised once the coordinator has turned the voice presentation into the delivery's result
    /// notice, with the revision it took; from then on the coordinator owns that notice.
    /// </summary>
    public event Action<VoiceDeliveryPresentationResult, long>? Finalized;

    public IslandSubmissionResult PublishDeliveryOutcome(VoiceDeliveryPresentationResult result)
    {
        var submitted = _presentations.PublishDeliveryOutcome(result);
        if (submitted.FinalizedRevision is { } revision)
            Finalized?.Invoke(result, revision);
        return submitted;
    }
}
