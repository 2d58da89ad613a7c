using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Sends product analytics to PostHog. Captured events are validated by the event registry, queued
/// in memory, committed to the encrypted AnalyticsOutbox every commit interval and then posted one
/// at a time to the batch endpoint, oldest first; events after an identify wait for it.
/// </summary>
public sealed class PostHogAnalyticsClient :
    IAnalyticsClient, IAnalyticsAccountLifecycle, IAnalyticsDeliveryLifecycle, IAnalyticsUpdateTracking, IDisposable
{
    private const string AnonymousIdKey = "anonymous_id";
    private const string UpdateTargetKey = "update_target_version";

    private readonly HttpClient _http;
    private readonly PostHogAnalyticsConfiguration _configuration;
    private readonly AnalyticsOutbox _outbox;
    private readonly AnalyticsOutboxOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly AnalyticsEnvironmentSnapshot _environment;
    private readonly Action<string, string> _diagnostic;
    private readonly AnalyticsClock _clock;
    private readonly ConcurrentQueue<AnalyticsOutboxWrite> _memory = new();
    private readonly SemaphoreSlim _commitGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _identityGate = new();
    private readonly string _anonymousId;
    private readonly Task _loop;
    private string? _userId;
    /// <summary>
    /// A new epoch is taken on every identity change; each queued event carries the epoch current
    /// at capture.
    /// </summary>
    private string _epoch = Guid.NewGuid().ToString("D");
    private string? _identifyEventId;
    /// <summary>
    /// Updated and read through Interlocked, so Report can be taken from any thread.
    /// </summary>
    private long _accepted, _persisted, _httpAccepted, _dropped;

    public PostHogAnalyticsClient(
        HttpClient httpClient,
        PostHogAnalyticsConfiguration configuration,
        IAnalyticsPayloadProtector? protector,
        AnalyticsOutboxOptions options,
        AnalyticsOutbox? outbox,
        TimeProvider timeProvider,
        AnalyticsEnvironmentSnapshot environment,
        Action<string, string>? diagnostic,
        string? installationId,
        AnalyticsClock clock)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _options = options ?? new AnalyticsOutboxOptions();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _diagnostic = diagnostic ?? ((_, _) => { });
        _clock = clock ?? AnalyticsClock.System;
        // Without a storage directory the outbox lives in memory only.
        _outbox = outbox ?? new AnalyticsOutbox(
            _options.StorageDirectory is null ? null! : Path.Combine(_options.StorageDirectory, "analytics-outbox.db"),
            _options, protector ?? new DpapiAnalyticsPayloadProtector(), _diagnostic);
        // The installation id wins; otherwise the id kept in outbox metadata is reused, so
        // anonymous events keep one id across restarts.
        _anonymousId = installationId ?? _outbox.ReadMetadata(AnonymousIdKey) ?? CreateAnonymousId();
        // The loop starts here, so every field it reads must already be assigned.
        _loop = Task.Run(RunAsync);
    }

    public AnalyticsDeliveryReport Report => new(
        Interlocked.Read(ref _accepted), Interlocked.Read(ref _persisted), Interlocked.Read(ref _httpAccepted),
        _outbox.Count + _memory.Count, Interlocked.Read(ref _dropped));

    private string CreateAnonymousId()
    {
        var id = Guid.NewGuid().ToString("D");
        _outbox.SetMetadata(AnonymousIdKey, id);
        return id;
    }

    public void Capture(AnalyticsEvent analyticsEvent)
    {
        ArgumentNullException.ThrowIfNull(analyticsEvent);
        // Events the registry rejects are counted as dropped and never queued.
        if (!AnalyticsEventRegistry.TryCreateProperties(analyticsEvent, out var properties))
        {
            Interlocked.Increment(ref _dropped);
            _diagnostic("event_rejected", analyticsEvent.EventId);
            return;
        }
        Enqueue(analyticsEvent.EventName, analyticsEvent.EventId, analyticsEvent.Timestamp, properties, isIdentify: false,
            analyticsEvent.OnceKey, analyticsEvent.LocalMetadataKey, analyticsEvent.LocalMetadataValue, analyticsEvent.ConsumeLocalMetadataKey);
    }

    public void Identify(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var eventId = Guid.NewGuid().ToString("D");
        lock (_identityGate)
        {
            // Identifying the same user again queues nothing, so no duplicate $identify is sent.
            if (_userId == userId) return;
            _userId = userId;
            _epoch = Guid.NewGuid().ToString("D");
            _identifyEventId = null;
            // Enqueue takes this lock again on the same thread; Monitor locks are reentrant.
            Enqueue("$identify", eventId, _clock.Now().Utc,
                new Dictionary<string, object?> { ["$anon_distinct_id"] = _anonymousId }, isIdentify: true);
            // Events captured after this point depend on the new $identify; events already queued
            // keep the dependency they had.
            _identifyEventId = eventId;
        }
    }

    public void Reset()
    {
        lock (_identityGate)
        {
            _userId = null;
            _identifyEventId = null;
            // After a reset, events go out under the anonymous id with a new epoch and wait for no
            // identify.
            _epoch = Guid.NewGuid().ToString("D");
        }
    }

    public void AccountChanged(string? userId)
    {
        if (userId is null) Reset();
        else Identify(userId);
    }

    private void Enqueue(string eventName, string eventId, DateTimeOffset timestamp, Dictionary<string, object?> properties,
        bool isIdentify, string? onceKey = null, string? metadataKey = null, string? metadataValue = null, string? consumeKey = null)
    {
        string distinctId, epoch;
        string? dependency;
        lock (_identityGate)
        {
            // Read together under the lock, so distinct id, epoch and dependency always come from
            // one identity state.
            distinctId = _userId ?? _anonymousId;
            epoch = _epoch;
            dependency = isIdentify ? null : _identifyEventId;
        }
        // These keys are written into the caller's dictionary and overwrite any entries of the
        // same name.
        properties["distinct_id"] = distinctId;
        properties["app_version"] = _environment.AppVersion;
        properties["build_channel"] = _environment.BuildChannel;
        properties["os_version"] = _environment.OsVersion;
        properties["locale"] = _environment.Locale;
        properties["app_session_id"] = _environment.AppSessionId;
        properties["$lib"] = "mivatro-windows";
        var json = new JsonObject
        {
            ["event"] = eventName,
            ["uuid"] = eventId,
            ["timestamp"] = timestamp.ToUniversalTime().ToString("O"),
            ["properties"] = JsonSerializer.SerializeToNode(properties)
        }.ToJsonString();
        // Events are only held in memory here; they reach the outbox at the next commit.
        _memory.Enqueue(new AnalyticsOutboxWrite(
            new AnalyticsOutboxItem(eventId, json, timestamp.ToUnixTimeMilliseconds(), epoch, dependency!, isIdentify),
            OnceKey: onceKey, MetadataKey: metadataKey, MetadataValue: metadataValue, ConsumeMetadataKey: consumeKey));
        Interlocked.Increment(ref _accepted);
    }

    /// <summary>Commits the events held in memory to the outbox.</summary>
    public async Task PersistAsync(CancellationToken cancellationToken = default)
    {
        await _commitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var writes = new List<AnalyticsOutboxWrite>();
            while (_memory.TryDequeue(out var write)) writes.Add(write);
            if (writes.Count == 0) return;
            try
            {
                // The persisted counter grows by what WriteBatch returns, not by the number of
                // writes.
                Interlocked.Add(ref _persisted, _outbox.WriteBatch(writes, _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), _options.FaultInjection));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failed batch is not queued again; every event in it is counted as dropped.
                Interlocked.Add(ref _dropped, writes.Count);
                _diagnostic("outbox_write_failed", writes[0].Item.EventId);
            }
        }
        finally { _commitGate.Release(); }
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        string? lastFailed = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first commit happens one interval after
                // construction.
                await Task.Delay(_options.CommitInterval, _timeProvider, token).ConfigureAwait(false);
                await PersistAsync(token).ConfigureAwait(false);
                // Events are still committed to the outbox when sending is off or disabled.
                if (_options.AutomaticSending && _configuration.IsEnabled)
                    lastFailed = await SendReadyAsync(lastFailed, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Only the exception type is recorded; the loop goes on at the next interval.
                _diagnostic("delivery_loop_failed", exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Posts ready events until none is due. An accepted or permanently refused event leaves the
    /// outbox; a failed one waits with a growing delay and sorts last.
    /// </summary>
    internal async Task<string?> SendReadyAsync(string? lastFailed, CancellationToken cancellationToken)
    {
        // Passing the last failed id lets it sort last; each claim taken here is released in the
        // finally below.
        while (_outbox.TakeReady(_timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), lastFailed, claim: true) is { } item)
        {
            try
            {
                var body = new JsonObject
                {
                    ["api_key"] = _configuration.ProjectToken,
                    ["batch"] = new JsonArray(JsonNode.Parse(item.Json))
                };
                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(new Uri(_configuration.Host!, "batch/"), content, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    _outbox.Finish(item.EventId, success: true);
                    Interlocked.Increment(ref _httpAccepted);
                    lastFailed = null;
                    continue;
                }
                // A 4xx other than 429 is a permanent refusal and leaves the outbox without
                // counting as accepted; 429 and 5xx fall through to a retry.
                if ((int)response.StatusCode is >= 400 and < 500 && response.StatusCode != HttpStatusCode.TooManyRequests)
                {
                    _outbox.Finish(item.EventId, success: false);
                    continue;
                }
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            finally { _outbox.ReleaseClaim(); }
            // Seconds are 2 to the power of attempts + 1, at most 2^12, capped at 3600: attempts 0
            // gives 2 s, 4 gives 32 s, 11 or more gives 3600 s.
            var delay = TimeSpan.FromSeconds(Math.Min(3600, Math.Pow(2, Math.Min(item.Attempts + 1, 12))));
            var retryAt = (_timeProvider.GetUtcNow() + delay).ToUnixTimeMilliseconds();
            _outbox.Retry(item.EventId, retryAt, retryAt, item.EventId);
            // The round stops at the first failure; its id is returned so it sorts last next time.
            return item.EventId;
        }
        return lastFailed;
    }

    public async Task<AnalyticsDeliveryReport> StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_stop.IsCancellationRequested) await _stop.CancelAsync().ConfigureAwait(false);
        try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        // Commits events captured after the loop's last commit.
        await PersistAsync(cancellationToken).ConfigureAwait(false);
        return Report;
    }

    /// <summary>The scheduled event and the version it targets are committed together.</summary>
    public Task RecordUpdateScheduledAsync(AnalyticsEvent scheduledEvent, string targetVersion, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scheduledEvent);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetVersion);
        // The target version travels with the event so both are committed together.
        Capture(scheduledEvent with { LocalMetadataKey = UpdateTargetKey, LocalMetadataValue = targetVersion });
        return PersistAsync(cancellationToken);
    }

    /// <summary>Reports the update applied once, when the running version is the one scheduled.</summary>
    public Task ConfirmUpdateAsync(string currentVersion, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentVersion);
        var target = _outbox.ReadMetadata(UpdateTargetKey);
        // Ordinal match; with no scheduled target or a different running version nothing is
        // reported.
        if (target is null || !string.Equals(target, currentVersion, StringComparison.Ordinal)) return Task.CompletedTask;
        Capture(new AnalyticsEvent("update.applied", AnalyticsProperties.Empty
            .Set("operation_id", AnalyticsValue.Identifier(Guid.NewGuid()))
            .Set("operation", AnalyticsValue.Text("apply"))
            .Set("current_version", AnalyticsValue.Text(currentVersion))
            .Set("target_version", AnalyticsValue.Text(target)))
        {
            // The once key per target and the consumed metadata key keep update.applied from being
            // reported twice for one target.
            OnceKey = "update.applied:" + target,
            ConsumeLocalMetadataKey = UpdateTargetKey
        });
        return PersistAsync(cancellationToken);
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most one second for the loop before the final commit.
        try { _loop.Wait(TimeSpan.FromSeconds(1)); }
        catch (AggregateException) { }
        // Commits what is still in memory before the outbox is disposed.
        PersistAsync().GetAwaiter().GetResult();
        _outbox.Dispose();
        _stop.Dispose();
    }
}
