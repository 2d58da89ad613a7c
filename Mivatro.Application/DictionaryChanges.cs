/*
 * Broadcasts dictionary changes within the process. Under one lock, Publish assigns the next
 * global revision, records it as that account's latest, and pushes the change to every registered
 * subscriber channel. WatchAsync gives each caller its own unbounded channel, which stays
 * registered only while the enumeration runs.
 */
using System.Threading.Channels;

namespace Mivatro.Application;

public sealed record DictionaryChange(
    AuthenticationAccountBinding Account,
    long Revision,
    DictionaryEntrySource Source,
    IReadOnlyList<Guid> CreatedIds,
    IReadOnlyList<Guid> DeletedIds);

public sealed class DictionaryChanges
{
    private readonly object _sync = new();
    private readonly HashSet<Channel<DictionaryChange>> _subscribers = [];
    private readonly Dictionary<AuthenticationAccountBinding, long> _accountRevisions = [];
    private long _revision;

    public long Revision
    {
        get
        {
            lock (_sync)
            {
                return _revision;
            }
        }
    }

    public long GetRevision(AuthenticationAccountBinding account)
    {
        lock (_sync)
        {
            // A null account returns 0, the same as an account that has never published, and is
            // never used as a dictionary key.
            return account is null ? 0 : _accountRevisions.GetValueOrDefault(account);
        }
    }

    public void Publish(
        AuthenticationAccountBinding account,
        DictionaryEntrySource source,
        IReadOnlyList<Guid> createdIds,
        IReadOnlyList<Guid> deletedIds)
    {
        lock (_sync)
        {
            // The id lists are copied so later edits to the caller's lists cannot alter the
            // change. The increment happens inside the lock, so if A then B publish, they get
            // revisions 1 and 2 and every subscriber sees them in that order.
            var change = new DictionaryChange(
                account,
                ++_revision,
                source,
                Array.AsReadOnly(createdIds.ToArray()),
                Array.AsReadOnly(deletedIds.ToArray()));
            _accountRevisions[account] = change.Revision;
            foreach (var subscriber in _subscribers)
            {
                // On an unbounded channel, TryWrite never blocks the lock.
                subscriber.Writer.TryWrite(change);
            }
        }
    }

    public async IAsyncEnumerable<DictionaryChange> WatchAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<DictionaryChange>(new UnboundedChannelOptions
        {
            SingleReader = true,
            AllowSynchronousContinuations = false,
        });

        lock (_sync)
        {
            // The async iterator body runs on the first MoveNextAsync, so changes published before
            // then are missed.
            _subscribers.Add(channel);
        }

        try
        {
            await foreach (var change in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return change;
            }
        }
        finally
        {
            // Removal under the lock comes before completion, so no Publish can write to a
            // completed channel.
            lock (_sync)
            {
                _subscribers.Remove(channel);
            }

            channel.Writer.TryComplete();
        }
    }
}
