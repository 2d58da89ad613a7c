/*
 * Streams history changes for one account scope as an async sequence, registering a subscription
 * before reading and removing it when enumeration ends, and defines an exception that carries a
 * validation code.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    public async IAsyncEnumerable<HistoryChange> SubscribeToChangesAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // As an async iterator, the disposal check and this registration run at the first
        // MoveNextAsync, not when the method is called.
        var subscription = RegisterHistoryChangeSubscription(account);
        try
        {
            await foreach (var change in subscription.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return change;
            }
        }
        finally
        {
            // Runs on early disposal of the enumerator, on cancellation, or after a throw, so the
            // subscription is removed in each case.
            RemoveHistoryChangeSubscription(subscription);
        }
    }
}

internal sealed class HistoryStorageValidationException : Exception
{
    internal HistoryStorageValidationException(string code) : base(code) { Code = code; }
    internal HistoryStorageValidationException(string code, Exception innerException) : base(code, innerException) { Code = code; }
    internal string Code { get; }
}
