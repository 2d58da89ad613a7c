/*
 * Wraps one running keyboard session for its callers. The creator supplies a handle, a binding-set
 * snapshot, a progress channel reader, a completion task and an optional commit delegate. The
 * class only forwards to these and holds no mutable state of its own.
 */
using System.Threading.Channels;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed class KeyboardInteractionSession
{
    private readonly ChannelReader<KeyboardSessionProgress> _progress;
    /// <summary>
    /// Null when the creator omits it. In that case every confirmation returns InvalidRequest
    /// without any call being made.
    /// </summary>
    private readonly Func<ShortcutBinding, CancellationToken, Task<bool>>? _commitCapture;

    internal KeyboardInteractionSession(
        KeyboardSessionHandle handle,
        ShortcutBindingSet frozenBindingSnapshot,
        ChannelReader<KeyboardSessionProgress> progress,
        Task<KeyboardSessionCompletion> completion,
        Func<ShortcutBinding, CancellationToken, Task<bool>>? commitCapture = null
    )
    {
        Handle = handle;
        FrozenBindingSnapshot = frozenBindingSnapshot;
        _progress = progress;
        Completion = completion;
        _commitCapture = commitCapture;
    }

    public KeyboardSessionHandle Handle { get; }

    public ShortcutBindingSet FrozenBindingSnapshot { get; }

    public Task<KeyboardSessionCompletion> Completion { get; }

    /// <summary>
    /// All watchers read the same channel, so concurrent watchers split the items between them.
    /// Enumeration ends when the writer completes the channel or the token is cancelled.
    /// </summary>
    public IAsyncEnumerable<KeyboardSessionProgress> WatchProgressAsync(
        CancellationToken cancellationToken
    ) => _progress.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Asks the owning coordinator to commit the captured candidate; false from it means the
    /// session no longer accepts a commit.
    /// </summary>
    public async Task<KeyboardCaptureCommitResult> ConfirmCaptureAsync(
        ShortcutBinding candidate,
        CancellationToken cancellationToken)
    {
        if (_commitCapture is null || candidate is null) return KeyboardCaptureCommitResult.InvalidRequest;
        // Requested means only that the delegate returned true; this method never waits on
        // Completion.
        return await _commitCapture(candidate, cancellationToken).ConfigureAwait(false)
            ? KeyboardCaptureCommitResult.Requested
            : KeyboardCaptureCommitResult.InvalidRequest;
    }
}
