/*
 * Serves history reads and commands from an in-memory list seeded with six entries, implementing
 * an older result-based API and an account-scoped command API over the same list, so a delete
 * through either one is visible to both. Settable properties steer the outcomes:
 * NextOperationResult decides whether mutating calls succeed, FailLoads makes page reads throw,
 * and NextDetail and the two retry delegates replace the default replies. Most commands record
 * their target or arguments in a Last… property that callers can inspect afterwards. Apart from
 * being passed to the retry delegates, the account scope is never used. Change notifications go
 * through an unbounded channel: PublishChange writes to it and WatchChangesAsync reads from it.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MockHistoryService : IHistoryService, IHistoryUserService
{
    /// <summary>
    /// A fixed instant from which every seeded timestamp is offset, so the newest-first order and
    /// relative ages are the same on every run.
    /// </summary>
    private static readonly DateTimeOffset ScenarioNow = new(2026, 7, 28, 18, 20, 0, TimeSpan.FromHours(8));
    private readonly List<HistoryEntry> _entries = CreateEntries();
    /// <summary>
    /// Unbounded, so PublishChange's TryWrite does not fail for lack of space. The writer is never
    /// completed, so readers wait until they are cancelled.
    /// </summary>
    private readonly Channel<HistoryChange> _historyChanges = Channel.CreateUnbounded<HistoryChange>();
    /// <summary>
    /// Shared by every mutating method in both APIs. Setting a failed result makes deletes and
    /// retention changes leave state untouched and makes command methods report Failed.
    /// </summary>
    internal HistoryOperationResult NextOperationResult { get; set; } = HistoryOperationResult.Success();
    internal bool FailLoads { get; set; }
    internal HistoryRetentionPolicy RetentionPolicy { get; set; } = HistoryRetentionPolicy.Forever;
    internal Guid? LastDeletedEntryId { get; private set; }
    /// <summary>
    /// StorageCapability returns this value. SetRetentionPolicyAsync(change) reports
    /// AppliedMemoryOnly instead of Completed when its Capability is anything other than Available.
    /// </summary>
    internal HistoryStorageCapabilitySnapshot Capability { get; set; } = new(
        HistoryStorageCapability.Available,
        CanSaveNewHistory: true,
        Revision: 1);
    public HistoryStorageCapabilitySnapshot StorageCapability => Capability;

    internal HistoryOperationTarget? LastCopyTarget { get; private set; }
    internal HistoryOperationTarget? LastRetryTarget { get; private set; }
    internal bool? LastRetryConfirmedTextReplacement { get; private set; }
    /// <summary>
    /// When set, RetryAsync(account, …) hands its arguments to this delegate and returns its task,
    /// after still recording the target and the confirmation flag.
    /// </summary>
    internal Func<
        HistoryAccountScope,
        HistoryOperationTarget,
        bool,
        CancellationToken,
        Task<HistoryCommandResult>>? RetryOperation { get; set; }

    internal Func<HistoryAccountScope, CancellationToken, Task<HistoryCommandResult>>? CancelRetryOperation { get; set; }

    public HistoryRetrySnapshot RetrySnapshot { get; internal set; } = new(
        HistoryRetryState.Idle,
        OperationId: null,
        RecordId: null,
        UserId: null,
        Entries: null);

    internal HistoryOperationTarget? LastExportTarget { get; private set; }
    internal HistoryRecordDetail? NextDetail { get; set; }
    internal bool LastRetentionDeletedExpiredEntries { get; private set; }
    internal HistoryRetentionChange? LastRetentionChange { get; private set; }

    /// <summary>
    /// Filters by a trimmed, culture-aware, case-insensitive substring, sorts newest first, then
    /// pages by a numeric offset carried in the cursor. Example with six entries, page size 4 and
    /// no cursor: offset 0, four items, next 4 &lt; 6, so the cursor is "4". The next call returns
    /// two items, next becomes 6, and the cursor is null.
    /// </summary>
    public Task<HistoryPage> GetPageAsync(
        string? query,
        int pageSize,
        string? cursor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (FailLoads) throw new InvalidOperationException("history_load_failed");
        // A null, empty or whitespace-only query becomes empty after trimming and matches every
        // entry.
        var normalizedQuery = query?.Trim();
        IOrderedEnumerable<HistoryEntry> filtered =
            from entry in _entries
            where string.IsNullOrEmpty(normalizedQuery) ||
                entry.Text.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase)
            orderby entry.CreatedAt descending
            select entry;

        // A missing or non-numeric cursor falls back to offset 0, which restarts from the first
        // page.
        int offset = int.TryParse(cursor, out var parsedCursor) ? parsedCursor : 0;
        var items = filtered.ToArray()
            .Skip(offset).Take(Math.Max(1, pageSize)).ToArray();
        int next = offset + items.Length;
        return Task.FromResult(new HistoryPage(
            items,
            filtered.Count(),
            next < filtered.Count() ? next.ToString(System.Globalization.CultureInfo.InvariantCulture) : null));
    }

    public Task<HistoryRetentionPolicy> GetRetentionPolicyAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(RetentionPolicy);
    }

    public Task<HistoryOperationResult> CopyTextAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return Task.FromResult(NextOperationResult);
    }

    public Task<HistoryOperationResult> RetryAsync(Guid entryId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(NextOperationResult);
    }

    public Task<HistoryOperationResult> DownloadAudioAsync(Guid entryId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(NextOperationResult);
    }

    public Task<HistoryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Removal and the recorded id happen only on success. A failed result leaves the list as
        // it was and returns that failure.
        if (NextOperationResult.Succeeded)
        {
            _entries.RemoveAll(entry => entry.Id == entryId);
            LastDeletedEntryId = entryId;
        }

        return Task.FromResult(NextOperationResult);
    }

    public Task<HistoryOperationResult> SetRetentionPolicyAsync(
        HistoryRetentionPolicy policy,
        bool deleteExpiredEntries,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Like DeleteAsync, the policy is stored only on success. deleteExpiredEntries is recorded
        // but does not remove any entries.
        if (NextOperationResult.Succeeded)
        {
            RetentionPolicy = policy;
            LastRetentionDeletedExpiredEntries = deleteExpiredEntries;
        }

        return Task.FromResult(NextOperationResult);
    }

    /// <summary>
    /// Delegates to the string-cursor overload, so FailLoads and cancellation still throw from
    /// here. Any page, even an empty one, is reported as Found.
    /// </summary>
    public async Task<HistoryPageResult> GetPageAsync(
        HistoryPageRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        HistoryPage page = await GetPageAsync(
            request.Query,
            request.PageSize,
            request.Cursor?.Value,
            cancellationToken).ConfigureAwait(false);
        return new HistoryPageResult(HistoryReadResultKind.Found, page);
    }

    /// <summary>
    /// The target is expected to carry a record id, and its value is matched against entry ids. A
    /// missing entry yields NotFound even when NextDetail is set.
    /// </summary>
    public Task<HistoryDetailResult> GetDetailAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        HistoryEntry? entry = _entries.FirstOrDefault(candidate => candidate.Id == target.RecordId!.Value);
        if (entry is null)
        {
            return Task.FromResult(new HistoryDetailResult(HistoryReadResultKind.NotFound, Detail: null));
        }

        HistoryRecordSummary summary = ToSummary(entry);
        HistoryRecordDetail? nextDetail = NextDetail;
        // NextDetail replaces the built detail only when its summary refers to the requested
        // record. Otherwise the detail is derived from the entry's status.
        if (nextDetail is not null && nextDetail.Summary.RecordId == target.RecordId)
        {
            return Task.FromResult(new HistoryDetailResult(HistoryReadResultKind.Found, nextDetail));
        }

        return Task.FromResult(new HistoryDetailResult(
            HistoryReadResultKind.Found,
            new HistoryRecordDetail(
                summary,
                entry.Status switch
                {
                    HistoryEntryStatus.Success => HistoryAttemptOutcome.Success,
                    HistoryEntryStatus.Failed => HistoryAttemptOutcome.Failed,
                    _ => HistoryAttemptOutcome.Cancelled
                },
                entry.Status == HistoryEntryStatus.Failed ? HistoryAttemptFailureCode.DiagnosticUnavailable : null,
                RecoveryCode: null,
                TextOrigin: HistoryTextOrigin.InitialAttempt,
                TextSource: entry.Status == HistoryEntryStatus.Success ? HistoryTextSource.Rewritten : null,
                DeliveryOutcome: entry.Status == HistoryEntryStatus.Success
                    ? HistoryDeliveryOutcome.InsertedConfirmed
                    : HistoryDeliveryOutcome.DeliveryObservationUnavailable,
                RetryCommittedCount: 0,
                LastRetryCompletedAt: null,
                LastRetryOutcome: null,
                AudioState: entry.DownloadAudioAvailable
                    ? HistoryAudioState.Ready
                    : HistoryAudioState.Unavailable)));
    }

    public Task<HistoryRetentionResult> GetRetentionPolicyAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The generation is fixed at 1, so it never changes when the policy changes.
        return Task.FromResult(new HistoryRetentionResult(
            HistoryReadResultKind.Found,
            RetentionPolicy,
            PolicyGeneration: 1));
    }

    public Task<HistoryCommandResult> CopyAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
    {
        // The target is recorded before NewCommandResultAsync checks cancellation, so a cancelled
        // call still updates LastCopyTarget.
        LastCopyTarget = target;
        return NewCommandResultAsync(cancellationToken);
    }

    public Task<HistoryCommandResult> RetryAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        bool confirmTextReplacement,
        CancellationToken cancellationToken)
    {
        LastRetryTarget = target;
        LastRetryConfirmedTextReplacement = confirmTextReplacement;
        return RetryOperation is null
            ? NewCommandResultAsync(cancellationToken)
            : RetryOperation(account, target, confirmTextReplacement, cancellationToken);
    }

    /// <summary>
    /// Unlike RetryAsync, nothing is recorded here. The delegate, when set, decides the outcome
    /// alone.
    /// </summary>
    public Task<HistoryCommandResult> CancelRetryAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken) =>
        CancelRetryOperation is null
            ? NewCommandResultAsync(cancellationToken)
            : CancelRetryOperation(account, cancellationToken);

    public Task<HistoryCommandResult> ExportWavAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
    {
        LastExportTarget = target;
        return NewCommandResultAsync(cancellationToken);
    }

    public Task<HistoryCommandResult> DeleteAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A failed result returns Failed without touching the list or LastDeletedEntryId.
        if (!NextOperationResult.Succeeded)
        {
            return Task.FromResult(new HistoryCommandResult(
                HistoryCommandStatus.Failed,
                UpdatedRecord: null));
        }

        _entries.RemoveAll(entry => entry.Id == target.RecordId!.Value);
        LastDeletedEntryId = target.RecordId!.Value;
        return Task.FromResult(new HistoryCommandResult(HistoryCommandStatus.Completed, UpdatedRecord: null));
    }

    public Task<HistoryCommandResult> SetRetentionPolicyAsync(
        HistoryRetentionChange change,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This is recorded before the failure check, so callers can see the requested change even
        // when it was rejected.
        LastRetentionChange = change;
        if (!NextOperationResult.Succeeded)
        {
            return Task.FromResult(new HistoryCommandResult(
                HistoryCommandStatus.Failed,
                UpdatedRecord: null));
        }

        RetentionPolicy = change.Policy;
        // Only the confirmation flag is stored. No expired entries are removed from the list.
        LastRetentionDeletedExpiredEntries = change.ConfirmDestructiveChange;
        return Task.FromResult(new HistoryCommandResult(
            Capability.Capability == HistoryStorageCapability.Available
                ? HistoryCommandStatus.Completed
                : HistoryCommandStatus.AppliedMemoryOnly,
            UpdatedRecord: null));
    }

    /// <summary>
    /// Each published change is delivered to only one reader, as channel reads compete, so
    /// concurrent watchers split the stream. The loop ends only through cancellation.
    /// </summary>
    public async IAsyncEnumerable<HistoryChange> WatchChangesAsync(
        HistoryAccountScope account,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (HistoryChange change in _historyChanges.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return change;
        }
    }

    /// <summary>
    /// Returns a copy, so later deletions do not alter a snapshot already taken.
    /// </summary>
    internal IReadOnlyList<HistoryEntry> SnapshotEntries() => _entries.ToArray();

    internal void PublishChange(HistoryChange change) => _historyChanges.Writer.TryWrite(change);

    /// <summary>
    /// Shared default for command methods. Cancellation throws, otherwise NextOperationResult maps
    /// to Completed or Failed with no updated record.
    /// </summary>
    private Task<HistoryCommandResult> NewCommandResultAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new HistoryCommandResult(
            NextOperationResult.Succeeded
                ? HistoryCommandStatus.Completed
                : HistoryCommandStatus.Failed,
            UpdatedRecord: null));
    }

    /// <summary>
    /// Row version is fixed at 1. A 12-second duration appears only when audio can be downloaded,
    /// and the flag after the duration is true only for successful entries.
    /// </summary>
    private static HistoryRecordSummary ToSummary(HistoryEntry entry) =>
        new(
            new HistoryRecordId(entry.Id),
            RowVersion: 1,
            entry.Text,
            entry.CreatedAt,
            entry.Status switch
            {
                HistoryEntryStatus.Success => HistoryPresentationStatus.Success,
                HistoryEntryStatus.Cancelled => HistoryPresentationStatus.Interrupted,
                HistoryEntryStatus.Failed => HistoryPresentationStatus.Failed,
                _ => throw new ArgumentOutOfRangeException(nameof(entry))
            },
            entry.DownloadAudioAvailable ? TimeSpan.FromSeconds(12) : null,
            entry.Status == HistoryEntryStatus.Success,
            entry.RetryAvailable,
            entry.DownloadAudioAvailable,
            CanDelete: true);

    /// <summary>
    /// Listed newest first at offsets of 0, −12 min, −1 h, −1 d, −1 d 20 min and −1 d 40 min. The
    /// first two texts differ only at their ends, so a query on their shared opening returns both,
    /// one succeeded and one failed. All six pass true for both trailing flags.
    /// </summary>
    private static List<HistoryEntry> CreateEntries() =>
    [
        new(
            Guid.Parse("11111111-1111-1111-1111-111111111111"),
            "Coffee order: Two oat milk lattes and a double espresso for the design review.",
            ScenarioNow,
            HistoryEntryStatus.Success,
            true,
            true),
        new(
            Guid.Parse("22222222-2222-2222-2222-222222222222"),
            "Coffee order: Two oat milk lattes and a double espresso for the product team.",
            ScenarioNow.AddMinutes(-12),
            HistoryEntryStatus.Failed,
            true,
            true),
        new(
            Guid.Parse("33333333-3333-3333-3333-333333333333"),
            "Send the revised launch checklist to marketing and support before noon.",
            ScenarioNow.AddHours(-1),
            HistoryEntryStatus.Success,
            true,
            true),
        new(
            Guid.Parse("44444444-4444-4444-4444-444444444444"),
            "Follow up with legal about the data retention language.",
            ScenarioNow.AddDays(-1),
            HistoryEntryStatus.Success,
            true,
            true),
        new(
            Guid.Parse("55555555-5555-5555-5555-555555555555"),
            "Confirm the localization handoff for Japanese and German.",
            ScenarioNow.AddDays(-1).AddMinutes(-20),
            HistoryEntryStatus.Success,
            true,
            true),
        new(
            Guid.Parse("66666666-6666-6666-6666-666666666666"),
            "Prepare a quick summary of today's product decisions.",
            ScenarioNow.AddDays(-1).AddMinutes(-40),
            HistoryEntryStatus.Success,
            true,
            true)
    ];
}
