/*
 * Persists diagnostic events as newline-delimited JSON in one directory, writing to one part file
 * at a time, and keeps a per-session health snapshot next to them. Record validates each event,
 * gives it a sequence number and queues it under a single lock without doing any I/O. A background
 * write loop drains the queue in batches, forces them to disk and advances the Flushed mark, while
 * a second loop rewrites the health file every flush interval. Prune runs from the write loop to
 * enforce age and size limits, and records which sequences were deleted in the health files.
 * Disposal seals the queue first and lets the writer drain before both loops are stopped.
 */
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace Mivatro.Infrastructure;

/// <summary>Bounded, sanitized NDJSON writer. Losing records smooth saturation and never block input.</summary>
public sealed class FileLocalDiagnostics : ILocalDiagnostics, IDisposable, IAsyncDisposable
{
    private readonly LocalDiagnosticOptions _options;
    private readonly object _gate = new();
    private readonly Queue<LocalDiagnosticRecord> _queue = new();
    /// <summary>
    /// Holds at most one permit, so several Wake calls between two writer waits collapse into a
    /// single early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _writer;
    private readonly Task _healthWriter;
    /// <summary>
    /// Serializes every SaveHealthAsync caller (the health loop, flush, host disposal and the
    /// writer's final save), because they all write the same .tmp path.
    /// </summary>
    private readonly SemaphoreSlim _healthGate = new(1, 1);
    /// <summary>
    /// Replaced whole with `with` copies; after construction every replacement happens under _gate,
    /// which is why the Health getter also locks.
    /// </summary>
    private LocalDiagnosticHealth _health;
    /// <summary>
    /// Set by DisposeAsync; afterwards Record ignores events without counting them, and the writer
    /// closes once the queue and any held record are gone.
    /// </summary>
    private bool _sealed;
    /// <summary>
    /// Incremented before each new file is opened, so the first part of a session is numbered
    /// 000001.
    /// </summary>
    private int _part;
    /// <summary>
    /// Sequence of the last record written to the stream; it becomes Health.Flushed only after the
    /// batch has been flushed to disk.
    /// </summary>
    private long _written;
    private FileStream? _stream;
    private DateOnly _fileDay;
    /// <summary>
    /// Starts at the default minimum value, so the first pass of the write loop always prunes.
    /// </summary>
    private DateTimeOffset _lastPrune;
    /// <summary>
    /// Set by EnsureStream on every new file, so the loop prunes right after a rollover instead of
    /// waiting for the one-minute interval.
    /// </summary>
    private bool _rolled;
    /// <summary>
    /// Sum of EstimateBytes over queued records, added on enqueue and subtracted on dequeue; the
    /// totals balance because the fields the estimate reads are not changed between the two calls.
    /// </summary>
    private long _queuedBytes;

    public string DirectoryPath { get; }

    /// <summary>
    /// Read without the lock because the constructor fixes it and every later `with` copy keeps it.
    /// </summary>
    public Guid SessionId => _health.SessionId;

    public LocalDiagnosticHealth Health
    {
        get
        {
            lock (_gate) return _health;
        }
    }

    public FileLocalDiagnostics(LocalDiagnosticOptions options)
    {
        // Requires at least one queue slot, at least 1 KiB for the queue and file budgets, a total
        // budget of at least one file, a non-negative reserve and positive durations.
        if (options.QueueCount < 1 || options.QueueBytes < 1024 || options.ReservedCount < 0 || options.FileBytes < 1024 || options.TotalBytes < options.FileBytes || options.Retention <= TimeSpan.Zero || options.FlushInterval <= TimeSpan.Zero || options.FlushBudget <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        _options = options;
        DirectoryPath = Path.GetFullPath(options.DirectoryPath);
        // InstanceId is the first 16 bytes of a SHA-256 hash of the upper-cased full path, so it
        // is the same for every session that uses the same directory, whatever the letter case,
        // while SessionId is new for each instance.
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(DirectoryPath.ToUpperInvariant()));
        _health = new LocalDiagnosticHealth { InstanceId = new Guid(hash.AsSpan(0, 16)), SessionId = Guid.NewGuid(), StartedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, AppVersion = SafeVersion(options.AppVersion) };
        // The handoff call runs on the writer task before its loop starts, so it finishes before
        // any queued event is written.
        _writer = Task.Run(async () =>
        {
            LocalDiagnosticUpdateConfirmation.RecordPreviousHandoff(this);
            await WriteLoopAsync().ConfigureAwait(false);
        });
        _healthWriter = Task.Run(HealthLoopAsync);
    }

    /// <summary>
    /// Keeps only short strings of ASCII digits, dots and hyphens: "1.2.3-4" is kept, while
    /// "1.2.3-beta" or a 65-character string becomes "unknown".
    /// </summary>
    private static string SafeVersion(string version) => version.Length <= 64 && version.All(c => char.IsAsciiDigit(c) || c is '-' or '.') ? version : "unknown";

    /// <summary>
    /// Accepts an event only when every enum it carries is a defined member (nullable ones only
    /// when set), context details and content appear only at the ContextCapture stage, an operation
    /// context with a non-empty OperationId is present, legacy text comes from the catalog, and
    /// counts, durations and HTTP status codes are in range.
    /// </summary>
    public static bool IsSafe(LocalDiagnosticEvent e)
    {
        if (!Enum.IsDefined(e.Feature) || !Enum.IsDefined(e.Stage) ||
            !Enum.IsDefined(e.Kind) || !Enum.IsDefined(e.Reason) ||
            !Enum.IsDefined(e.Code) ||
            !Enum.IsDefined(e.Level) ||
            !Enum.IsDefined(e.ExceptionKind) ||
            !Enum.IsDefined(e.Component) ||
            (e.EngineFailure is { } engine && !Enum.IsDefined(engine)) ||
            (e.DeliveryStep is { } step && !Enum.IsDefined(step)) ||
            (e.DeliveryResult is { } result && !Enum.IsDefined(result)) ||
            (e.MembershipFailure is { } failure && !Enum.IsDefined(failure)) ||
            (e.LearningEndReason is { } end && !Enum.IsDefined(end)) ||
            (e.LearningCandidate is { } candidate && !Enum.IsDefined(candidate)) ||
            (e.LearningComposition is { } composition && !Enum.IsDefined(composition)) ||
            (e.LearningTarget is { } target && !Enum.IsDefined(target)) ||
            (e.LearningCompleteness is { } completeness && !Enum.IsDefined(completeness)) ||
            (e.ContextDetails is not null && (e.Stage != DiagnosticStage.ContextCapture || !SafeContext(e.ContextDetails))) ||
            (e.ContextContent is not null && (e.Stage != DiagnosticStage.ContextCapture || !SafeContent(e.ContextContent))) ||
            (e.Keyboard is not null && (!Enum.IsDefined(e.Keyboard.Reason) || (e.Keyboard.DismissOutcome is { } dismissed && !Enum.IsDefined(dismissed)))) ||
            (e.Context is null || e.Context.OperationId == Guid.Empty || !Enum.IsDefined(e.Context.Action) || (e.Context.EntryStage is { } entry && !Enum.IsDefined(entry)) || (e.Context.Setting is { } setting && !Enum.IsDefined(setting)) || (e.Context.OnboardingStep is { } step2 && !Enum.IsDefined(step2))) ||
            (e.LegacyEvent is not null && !LocalDiagnosticLegacyCatalog.Templates.Contains(e.LegacyEvent)) ||
            (e.LegacyFeature is { } legacyFeature && !Enum.IsDefined(legacyFeature)) ||
            (e.Version is not null && (e.Version.Length > 64 || !Version.TryParse(e.Version, out _))) ||
            (e.LegacyNumbers is not null && (e.LegacyNumbers.Count > 100 || !e.LegacyNumbers.Keys.All(Enum.IsDefined))) ||
            (e.ElapsedMilliseconds is < 0) || (e.Count is < 0) ||
            (e.StatusCode is { } status && (status is < 100 or > 599))) return false;
        return true;
    }

    /// <summary>
    /// Ranges enforced: epochs at least 0, generations at least 1, page ancestors from 0 to 32 with
    /// embedded windows never more than ancestors, and material bytes at most 640 KiB (655,360);
    /// historical details must be absent.
    /// </summary>
    private static bool SafeContext(ContextDiagnosticDetails details)
    {
        return Defined(details.State) && Defined(details.Reason) &&
            Defined(details.Purpose) && Defined(details.App) && Defined(details.Cursor) &&
            details.HistoricalDetails is null &&
            Defined(details.WorkerState) && Defined(details.WorkerStopReason) &&
            Defined(details.OriginActivity) && Defined(details.OriginProof) &&
            Defined(details.OriginResolution) && Defined(details.OriginBinding) && Defined(details.OriginFailure) &&
            (!details.TargetEpoch.HasValue || details.TargetEpoch >= 0) &&
            (!details.PositionEpoch.HasValue || details.PositionEpoch >= 0) &&
            (!details.RequestGeneration.HasValue || details.RequestGeneration >= 1) &&
            Defined(details.CaptureStage) && Defined(details.SourceFailure) &&
            (details.CursorRead is null || (Enum.IsDefined(details.CursorRead.Setup) && Enum.IsDefined(details.CursorRead.Before) && Enum.IsDefined(details.CursorRead.After) && Enum.IsDefined(details.CursorRead.Selected) && Defined(details.CursorRead.BeforeStatus) && Defined(details.CursorRead.AfterStatus) && Defined(details.CursorRead.SelectionState))) &&
            (details.PageRead is null || (Enum.IsDefined(details.PageRead.Outcome) && details.PageRead.AncestorsVisited is >= 0 and <= 32 && details.PageRead.EmbeddedWindowsPassed is >= 0 && details.PageRead.EmbeddedWindowsPassed <= details.PageRead.AncestorsVisited)) &&
            (!details.WorkerGeneration.HasValue || details.WorkerGeneration >= 1) &&
            (!details.DeadlineElapsedMilliseconds.HasValue || details.DeadlineElapsedMilliseconds >= 0) &&
            (!details.MaterialBytes.HasValue || details.MaterialBytes is >= 0 and <= 640 * 1024);
    }

    /// <summary>
    /// A missing value counts as valid, so only values that are present are checked.
    /// </summary>
    private static bool Defined<T>(T? value) where T : struct, Enum => !value.HasValue || Enum.IsDefined(value.Value);

    /// <summary>
    /// Wire JSON is allowed only at the BrokerRequest stage, must pass the text rule within 64 KiB
    /// and contain no CR or LF, and the combined character count must stay within 640 KiB.
    /// </summary>
    private static bool SafeContent(ContextDiagnosticContent content) =>
        Enum.IsDefined(content.Stage) && Defined(content.Protocol) &&
        (content.StageMaterial is null || ContextStageRules.Unicode(content.StageMaterial.Value.GetRawText())) &&
        (content.WireContextJson is null || content.Stage == ContextContentStage.BrokerRequest && ContextMaterialRules.ValidText(content.WireContextJson, 64 * 1024, false) && content.WireContextJson.IndexOfAny(['\r', '\n']) < 0) &&
        content.HistoricalContent is null && ContentCharacters(content) <= 640 * 1024;

    /// <summary>
    /// Null content counts as zero; this count drives both the 640 KiB cap and the queue byte
    /// estimate.
    /// </summary>
    private static long ContentCharacters(ContextDiagnosticContent? content) => content == null ? 0 : (content.WireContextJson?.Length ?? 0) + (content.StageMaterial?.GetRawText().Length ?? 0);

    /// <summary>
    /// Never throws; any rejection or internal exception either increments Dropped or loses the
    /// event silently.
    /// </summary>
    public void Record(LocalDiagnosticEvent value)
    {
        try
        {
            lock (_gate)
            {
                if (_sealed) return;
                bool terminal = DiagnosticPathCatalog.IsTerminal(value.Kind) || value.Kind == DiagnosticKind.Gap;
                // Non-terminal events leave a reserve for terminal and Gap events. Example:
                // QueueCount 1000 and ReservedCount 100 give a reserve of 100, so ordinary events
                // stop at 900 entries; the byte reserve is the smaller of 102,400 and a quarter of
                // QueueBytes.
                int reserved = Math.Min(_options.ReservedCount, _options.QueueCount / 4);
                int availableCount = terminal ? _options.QueueCount : _options.QueueCount - reserved;
                long availableBytes = terminal ? _options.QueueBytes : _options.QueueBytes - Math.Min(reserved * 1024L, _options.QueueBytes / 4);
                long bytes = EstimateBytes(value);
                // Both drop marks hold the accepted count at drop time. Example: a drop after 5
                // accepted events sets First=5 and Last=5; a later drop after 8 leaves First=5 and
                // sets Last=8.
                if (!IsSafe(value) || _queue.Count >= availableCount || _queuedBytes + bytes > availableBytes)
                    _health = _health with { Dropped = _health.Dropped + 1, FirstDropAfterSequence = _health.FirstDropAfterSequence ?? _health.Accepted, LastDropAfterSequence = _health.Accepted, UpdatedAt = DateTimeOffset.UtcNow };
                else
                {
                    // Only accepted events consume a sequence number, so a drop does not leave a
                    // gap in the numbering.
                    long sequence = _health.Accepted + 1;
                    // Error-level Abort events become Stopped and Guided events become Blocked;
                    // every other kind keeps Error.
                    if (value.Level == LocalDiagnosticLevel.Error) value = value with
                    {
                        Level = value.Kind switch
                        {
                            DiagnosticKind.Abort => LocalDiagnosticLevel.Stopped,
                            DiagnosticKind.Guided => LocalDiagnosticLevel.Blocked,
                            _ => value.Level
                        }
                    };
                    _health = _health with { Accepted = sequence, UpdatedAt = DateTimeOffset.UtcNow };
                    // Stores a new dictionary, so later changes the caller makes to its own
                    // instance don't reach the queued record.
                    if (value.LegacyNumbers is not null)
                        value = value with { LegacyNumbers = value.LegacyNumbers.ToDictionary() };
                    // Record never wakes the writer itself; queued events wait for the writer's
                    // current sleep, for its 1 ms re-poll while a backlog exists, or for
                    // FlushAsync or DisposeAsync.
                    _queuedBytes += bytes;
                    _queue.Enqueue(new LocalDiagnosticRecord(LocalDiagnosticRecord.CurrentSchema, _health.InstanceId, _health.SessionId, sequence, DateTimeOffset.UtcNow, value));
                    _health = _health with { PeakQueueCount = Math.Max(_health.PeakQueueCount, _queue.Count), PeakQueueBytes = Math.Max(_health.PeakQueueBytes, _queuedBytes) };
                }
            }
        }
        catch (Exception) { /* lossy is the only safe behavior */ }
    }

    /// <summary>
    /// An extra release when the permit is already taken throws SemaphoreFullException, which is
    /// ignored because one pending wake is enough.
    /// </summary>
    private void Wake() { try { _wake.Release(); } catch (SemaphoreFullException) { } }
    /// <summary>
    /// Example: a 10-character legacy event with 3 numbers and no content gives 1024 + 20 + 192 =
    /// 1,236; content of 1,000 characters adds 4,096 + 6,000.
    /// </summary>
    private static long EstimateBytes(LocalDiagnosticEvent value) => 1024 + (value.LegacyEvent?.Length ?? 0) * 2 + (value.LegacyNumbers?.Count ?? 0) * 64 + (value.ContextContent is null ? 0 : 4096 + ContentCharacters(value.ContextContent) * 6);

    /// <summary>
    /// Waits only for events accepted before the call, polling every 10 ms, then writes health; it
    /// returns false when FlushBudget runs out or the caller cancels.
    /// </summary>
    public async Task<bool> FlushAsync(CancellationToken cancellationToken = default)
    {
        long target = Health.Accepted;
        Wake();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(_options.FlushBudget);
        try
        {
            while (Health.Flushed < target) await Task.Delay(10, deadline.Token).ConfigureAwait(false);
            // WaitAsync stops waiting at the deadline but doesn't cancel the save, which keeps the
            // health gate until it finishes.
            return await SaveHealthAsync().WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// `held` keeps a dequeued record across failures: if serializing or writing throws, the record
    /// stays held and is written first on a later pass, so it is neither lost nor reordered.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        LocalDiagnosticRecord? held = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    _options.FaultInjection?.Invoke("before_events");
                    // The body runs at most 256 times per pass, which limits the work between disk
                    // flushes and Flushed updates.
                    for (int n = 0; n++ < 256;)
                    {
                        lock (_gate)
                            if (held is null && _queue.Count > 0)
                            {
                                held = _queue.Dequeue();
                                _queuedBytes -= EstimateBytes(held.Event);
                            }
                        if (held is null) break;
                        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(held, JsonOptions);
                        // The extra byte is the newline, so it also counts toward the file size
                        // limit.
                        EnsureStream(bytes.Length + 1);
                        _stream!.Write(bytes);
                        _stream.WriteByte((byte)'\n');
                        _written = held.Sequence;
                        held = null;
                    }
                    // Flushed moves only after this flush to disk, so FlushAsync returning true
                    // means those records are on disk.
                    _stream?.Flush(flushToDisk: true);
                    lock (_gate) _health = _health with { Flushed = _written, UpdatedAt = DateTimeOffset.UtcNow };
                    // Prune errors are ignored; the roll flag and the timer are reset either way.
                    if (_rolled || DateTimeOffset.UtcNow - _lastPrune > TimeSpan.FromMinutes(1)) { try { Prune(); } catch (Exception) { } _rolled = false; _lastPrune = DateTimeOffset.UtcNow; }
                    bool drained;
                    // A held record blocks draining, so a record that keeps failing holds the
                    // writer open until DisposeAsync gives up and cancels.
                    lock (_gate) drained = _sealed && _queue.Count == 0 && held is null;
                    if (drained)
                    {
                        _stream?.Dispose();
                        _stream = null;
                        lock (_gate) _health = _health with { Closed = true };
                        await SaveHealthAsync().ConfigureAwait(false);
                        return;
                    }
                }
                catch (Exception)
                {
                    // Dropping the stream makes the next EnsureStream open a new part file instead
                    // of reusing the one that failed.
                    lock (_gate) _health = _health with { WriteFailed = true };
                    try { _stream?.Dispose(); } catch (Exception) { }
                    _stream = null;
                }
                bool pending;
                lock (_gate) pending = _queue.Count > 0;
                // Re-polls after 1 ms when a backlog is left with nothing held (the batch cap was
                // reached); otherwise, including after a failure with a held record, it sleeps
                // FlushInterval unless woken, and cancelling _stop ends the loop.
                await _wake.WaitAsync(pending && held is null ? TimeSpan.FromMilliseconds(1) : _options.FlushInterval, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        finally
        {
            try { _stream?.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Rolls on no stream, a new UTC day, or overflow. Example: with FileBytes 1,048,576, a file at
    /// 1,048,000 and a 700-byte record, the record goes to the next part; a record larger than
    /// FileBytes is still written, alone in a fresh part.
    /// </summary>
    private void EnsureStream(int bytes)
    {
        DateOnly day = DateOnly.FromDateTime(DateTime.UtcNow);
        bool stale = _stream is null || _fileDay != day || _stream.Length + bytes > _options.FileBytes;
        if (!stale) return;
        _stream?.Flush(true); _stream?.Dispose();
        Directory.CreateDirectory(DirectoryPath); _fileDay = day; _part++;
        var path = Path.Combine(DirectoryPath, $"diagnostic-{SessionId:N}-{_part:D6}.jsonl");
        // CreateNew refuses an existing file, and the exception reaches the write loop's catch;
        // other processes may read the open file.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
        _rolled = true;
    }

    public Task<bool> SaveHostDisposalAsync(DiagnosticKind state)
    {
        // Only these four outcomes may be recorded as the host's disposal state.
        if (state != DiagnosticKind.Closed &&
            state != DiagnosticKind.Quit && state != DiagnosticKind.Abort &&
            state != DiagnosticKind.Guided)
            throw new ArgumentOutOfRangeException(nameof(state));
        lock (_gate) _health = _health with
        {
            HostDisposal = state,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        return SaveHealthAsync();
    }

    /// <summary>
    /// Takes the snapshot through Health under the lock, writes and flushes a .tmp file, then moves
    /// it over the final name, so the health file is replaced whole; failures are flagged rather
    /// than thrown.
    /// </summary>
    private async Task<bool> SaveHealthAsync()
    {
        await _healthGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _options.FaultInjection?.Invoke("before_health");
            Directory.CreateDirectory(DirectoryPath);
            string final = Path.Combine(DirectoryPath, $"health-{SessionId:N}.json");
            string temporary = final + ".tmp"; byte[] data = JsonSerializer.SerializeToUtf8Bytes(Health, JsonOptions);
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(flushToDisk: true); }
            File.Move(temporary, final, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            lock (_gate) _health = _health with { HealthWriteFailed = true };
            return false;
        }
        finally { _healthGate.Release(); }
    }

    private async Task HealthLoopAsync()
    {
        // Saves once at start and then every FlushInterval; the result is ignored because failures
        // are already flagged in health.
        try { while (!_stop.IsCancellationRequested) { await SaveHealthAsync().ConfigureAwait(false); await Task.Delay(_options.FlushInterval, _stop.Token).ConfigureAwait(false); } }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private void Prune()
    {
        if (!Directory.Exists(DirectoryPath)) return;
        // && binds tighter than ||, so the candidates are diagnostic-*.jsonl, mivatro-*.log and
        // bootstrap.log, oldest write time first.
        var files = new DirectoryInfo(DirectoryPath).GetFiles()
            .Where(f => f.Name.StartsWith("diagnostic-", StringComparison.Ordinal) && f.Extension == ".jsonl" || f.Name.StartsWith("mivatro-", StringComparison.Ordinal) && f.Extension == ".log" || f.Name == "bootstrap.log")
            .OrderBy(f => f.LastWriteTimeUtc).ToArray();
        // Health files, .tmp ones included, count toward the total, but this first loop deletes
        // only the candidate files.
        long total = files.Sum(f => f.Length) + new DirectoryInfo(DirectoryPath).GetFiles("health-*.json*").Sum(f => f.Length);
        foreach (var file in files) {
            // The writer stream remains open while aging. Size and emergency
            // pruning must never delete the still-active JSONL file; rotation
            // makes it eligible once the stream is closed.
            if (file.FullName == _stream?.Name) continue;
            // Files newer than Retention are kept while the total is within budget; once it is
            // over, the oldest go first whatever their age.
            if (file.LastWriteTimeUtc >= DateTime.UtcNow - _options.Retention && total <= _options.TotalBytes) continue;
            // Never follow a link or junction.
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // Requires the 32 hex digits of a session GUID right after the prefix before it
            // records what was deleted.
            if (file.Name.StartsWith("diagnostic-", StringComparison.Ordinal) && file.Name.Length >= "diagnostic-".Length + 32 + 1 && Guid.TryParseExact(file.Name.AsSpan("diagnostic-".Length, 32), "N", out Guid deletedSession))
            {
                // Unparsable lines count as 0 and an empty file gives 0, which makes RetainedFrom
                // at least 1.
                long maxSequence = File.ReadLines(file.FullName).Select(line =>
                {
                    try { return JsonSerializer.Deserialize<LocalDiagnosticRecord>(line)?.Sequence ?? 0; }
                    catch (JsonException) { return 0; }
                }).DefaultIfEmpty().Max();
                // The own session's mark is updated in memory; another session's health file is
                // rewritten through .tmp and a move.
                if (deletedSession == SessionId)
                    lock (_gate) _health = _health with { RetainedFrom = Math.Max(_health.RetainedFrom, maxSequence + 1) };
                else
                {
                    string healthPath = Path.Combine(DirectoryPath, $"health-{deletedSession:N}.json");
                    if (File.Exists(healthPath) &&
                        JsonSerializer.Deserialize<LocalDiagnosticHealth>(File.ReadAllText(healthPath)) is { } stored)
                    {
                        string temporary = healthPath + ".tmp";
                        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                        { stream.Write(JsonSerializer.SerializeToUtf8Bytes(stored with { RetainedFrom = Math.Max(stored.RetainedFrom, maxSequence + 1) })); stream.Flush(flushToDisk: true); }
                        File.Move(temporary, healthPath, overwrite: true);
                    }
                }
            }
            // Files skipped as links stay counted in the total.
            total -= file.Length; file.Delete();
        }
        // Remove only well-formed health snapshots whose event files age out.
        // Matching the bounded product syntax preserves user-created data.
        foreach (var snapshot in new DirectoryInfo(DirectoryPath).GetFiles("health-*.json"))
        {
            // The current session's snapshot is never deleted here.
            if (snapshot.Name == $"health-{SessionId:N}.json") continue;
            if (snapshot.LastWriteTimeUtc >= DateTime.UtcNow - _options.Retention && total <= _options.TotalBytes) continue;
            string name = snapshot.Name;
            // name[7..^5] strips "health-" and ".json"; names whose middle is not a 32-digit GUID
            // are left alone.
            if (!Guid.TryParseExact(name[7..^5], "N", out Guid sessionId)) continue;
            // A snapshot is deleted only once no event file of its session remains.
            if (!Directory.EnumerateFiles(DirectoryPath, $"diagnostic-{sessionId:N}-*.jsonl").Any())
            {
                total -= snapshot.Length;
                snapshot.Delete();
            }
        }
    }

    /// <summary>
    /// Each wait is limited to FlushBudget and its timeout ignored, so disposal returns even if the
    /// writer did not drain; cancelling _stop then ends a writer that is still waiting.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Close the tail before the final health snapshot so no late event
        // can slip in behind the writer's teardown path.
        lock (_gate) _sealed = true;
        Wake();
        try { await _writer.WaitAsync(_options.FlushBudget).ConfigureAwait(false); }
        catch (TimeoutException) { }
        _stop.Cancel();
        try { await _healthWriter.WaitAsync(_options.FlushBudget).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }
    /// <summary>
    /// Blocks the calling thread for up to two FlushBudget waits.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Property names are matched by exact case when records and health snapshots are serialized
    /// with these options.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = false
    };
}
