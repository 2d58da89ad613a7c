/*
 * Forwards voice delivery calls to one sink that can be bound only once. Until a sink is bound,
 * both forwarding methods return RejectedInactive with a null second value.
 */
namespace Mivatro.Application;

public sealed class VoiceDeliveryPresentationBridge : IVoiceDeliveryPresentationSink
{
    private readonly object _sync = new();
    private IVoiceDeliveryPresentationSink? _sink;

    public bool Bind(IVoiceDeliveryPresentationSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sync)
        {
            // Binding is one-shot: binding the same sink again returns true, while any other sink
            // is refused and the first one stays bound.
            if (_sink is not null)
            {
                return ReferenceEquals(_sink, sink);
            }

            _sink = sink;
            return true;
        }
    }

    public IslandSubmissionResult RegisterPendingDelivery(VoiceDeliveryResult identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        IVoiceDeliveryPresentationSink? sink;
        // Only the field read happens under the lock, so the sink call itself runs outside it and
        // cannot hold up Bind.
        lock (_sync)
        {
            sink = _sink;
        }

        return sink?.RegisterPendingDelivery(identity)
            ?? new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive, null);
    }

    public IslandSubmissionResult PublishDeliveryOutcome(
        VoiceDeliveryPresentationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        IVoiceDeliveryPresentationSink? sink;
        lock (_sync)
        {
            sink = _sink;
        }

        return sink?.PublishDeliveryOutcome(result)
            ?? new IslandSubmissionResult(IslandSubmissionKind.RejectedInactive, null);
    }
}
