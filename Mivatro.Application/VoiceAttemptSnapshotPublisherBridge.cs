
/*
 * NullVoiceAttemptPublisher implements all four publisher contracts and returns false for every
 * item. The bridge forwards snapshots to a sink that can be bound once at run time, and publishing
 * before binding returns false.
 */
namespace Mivatro.Application;

public sealed class NullVoiceAttemptPublisher
    : IVoiceAttemptSnapshotPublisher,
        IVoiceFinalTextPublisher,
        IVoiceCanonicalPcmPublisher,
        IVoiceAttemptHistoryPublisher
{
    public bool TryPublish(VoiceAttemptSnapshot snapshot) => false;

    public bool TryPublish(VoiceFinalTextCommit commit) => false;

    public bool TryPublish(VoiceCanonicalPcmChunk chunk) => false;

    public bool TryPublish(VoiceCanonicalPcmEnd end) => false;

    public bool TryPublish(VoiceAttemptHistoryAdmission admission) => false;

    public bool TryPublish(VoiceAttemptHistoryTerminal terminal) => false;

    public bool TryPublish(VoiceAttemptHistoryClosure closure) => false;
}

public sealed class VoiceAttemptSnapshotPublisherBridge : IVoiceAttemptSnapshotPublisher
{
    private readonly object _sync = new();
    private IVoiceAttemptSnapshotPublisher? _sink;

    public bool IsBound
    {
        get { lock (_sync) return _sink is not null; }
    }

    /// <summary>
    /// The first successful bind wins. Binding the same instance again returns true. Binding a
    /// different instance returns false and keeps the original sink.
    /// </summary>
    public bool Bind(IVoiceAttemptSnapshotPublisher sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sync)
        {
            if (_sink is not null)
            {
                return ReferenceEquals(_sink, sink);
            }

            _sink = sink;
            return true;
        }
    }

    public bool TryPublish(VoiceAttemptSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        IVoiceAttemptSnapshotPublisher? sink;
        // The sink is read under the lock but called outside it, so a slow sink does not block
        // Bind or concurrent publishers.
        lock (_sync)
        {
            sink = _sink;
        }

        // An unbound bridge reports false rather than throwing, and only an explicit true from the
        // sink counts as success.
        return sink?.TryPublish(snapshot) == true;
    }
}
