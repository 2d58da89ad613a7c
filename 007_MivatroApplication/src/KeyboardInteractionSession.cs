using System.Threading.Channels;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Owns no state of its own; progress and completion are supplied by the creator.
/// </summary>
public sealed class KeyboardInteractionSession
{
    private readonly ChannelReader<KeyboardSessionProgress> _progress;

    internal KeyboardInteractionSession(
        KeyboardSessionHandle handle,
        ShortcutBindingSet frozenBindingSnapshot,
        ChannelReader<KeyboardSessionProgress> progress,
        Task<KeyboardSessionCompletion> completion
    )
    {
        Handle = handle;
        FrozenBindingSnapshot = frozenBindingSnapshot;
        _progress = progress;
        Completion = completion;
    }

    public KeyboardSessionHandle Handle { get; }

    /// <summary>
    /// Bindings as they stood when the session began, not live ones.
    /// </summary>
    public ShortcutBindingSet FrozenBindingSnapshot { get; }

    public Task<KeyboardSessionCompletion> Completion { get; }

    /// <summary>
    /// Each call reads the same channel, so concurrent watchers split items rather than each seeing
    /// all of them.
    /// </summary>
    public IAsyncEnumerable<KeyboardSessionProgress> WatchProgressAsync(
        CancellationToken cancellationToken
    ) => _progress.ReadAllAsync(cancellationToken);
}
