/*
 * Holds the typed property bag that analytics events carry, the key constants used to fill it, the
 * identity and environment snapshots fixed at capture time, and a clock that timestamps events.
 * Properties are immutable: every Set or Merge returns a new instance and leaves the original
 * untouched. The bag converts to and from plain string dictionaries. The clock reads the wall
 * clock once at construction and derives every later UTC time from monotonic ticks, so a system
 * time change cannot split one flow's timestamps from its elapsed values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using Mivatro.Application;
using Mivatro.Domain;
using System.Runtime.CompilerServices;

namespace Mivatro.Application;

/// <summary>
/// Ties a property name to its value type, so the typed Set overloads only accept a matching value.
/// </summary>
public sealed record AnalyticsKey<T>(string Name);

public sealed class AnalyticsProperties
{
    private readonly ImmutableDictionary<string, AnalyticsValue> _values;

    private AnalyticsProperties(ImmutableDictionary<string, AnalyticsValue> values) => _values = values;

    public static AnalyticsProperties Empty { get; } = new(ImmutableDictionary<string, AnalyticsValue>.Empty);

    public System.Collections.Generic.IReadOnlyDictionary<string, AnalyticsValue> Values => _values;

    public AnalyticsProperties Set(AnalyticsKey<string> key, string value) => Set(key.Name, AnalyticsValue.Text(value));
    public AnalyticsProperties Set(AnalyticsKey<long> key, long value) => Set(key.Name, AnalyticsValue.Integer(value));
    public AnalyticsProperties Set(AnalyticsKey<bool> key, bool value) => Set(key.Name, AnalyticsValue.Boolean(value));
    public AnalyticsProperties Set(AnalyticsKey<double> key, double value) => Set(key.Name, AnalyticsValue.Number(value));
    /// <summary>
    /// SetItem replaces any existing value under the same key rather than adding a duplicate.
    /// </summary>
    public AnalyticsProperties Set(string key, AnalyticsValue value) => new(_values.SetItem(key, value));

    /// <summary>
    /// On shared keys the value from other wins, because SetItems overwrites entries already
    /// present.
    /// </summary>
    public AnalyticsProperties Merge(AnalyticsProperties other)
        => new(_values.SetItems(other._values));

    /// <summary>
    /// Flattens each value to its ToString form, so type information is lost in the result.
    /// </summary>
    public IReadOnlyDictionary<string, string> Legacy()
        => _values.ToImmutableDictionary(p => p.Key, p => p.Value.ToString());

    /// <summary>
    /// A null input yields Empty, and every incoming value becomes Text, so a long written through
    /// Legacy comes back as text.
    /// </summary>
    public static AnalyticsProperties FromLegacy(IReadOnlyDictionary<string, string>? properties)
        => properties is null ? Empty : new(properties.ToImmutableDictionary(p => p.Key, p => AnalyticsValue.Text(p.Value)));

    public static AnalyticsProperties Strings(params (string Key, string Value)[] fields)
        => new(fields.ToImmutableDictionary(p => p.Key, p => AnalyticsValue.Text(p.Value)));
}

public static class AnalyticsKeys
{
    public static readonly AnalyticsKey<long> Duration = new("duration_ms");
    public static readonly AnalyticsKey<long> FlowElapsed = new("flow_elapsed_ms");
    public static readonly AnalyticsKey<long> FormalElapsed = new("formal_elapsed_ms");
    public static readonly AnalyticsKey<long> FlowIndex = new("flow_event_index");
    public static readonly AnalyticsKey<long> RequestedCount = new("requested_count");
    public static readonly AnalyticsKey<long> SucceededCount = new("succeeded_count");
    public static readonly AnalyticsKey<long> FailedCount = new("failed_count");
    public static readonly AnalyticsKey<long> SkippedCount = new("skipped_count");
    public static readonly AnalyticsKey<long> ResultCount = new("result_count");
    public static readonly AnalyticsKey<long> RetentionDays = new("retention_days");
    public static readonly AnalyticsKey<bool> HasText = new("has_text");
    public static readonly AnalyticsKey<string> PurchaseOperationId = new("purchase_operation_id");
}

/// <summary>报表维度事实，不包含 flow 关联或当前窗口状态。</summary>
public sealed record AnalyticsIdentitySnapshot(
    string DistinctId,
    string AnonymousId,
    string IdentityEpoch,
    bool IsIdentified,
    string? IdentifyEventId = null)
{
    /// <summary>
    /// Defaults to true, so only a snapshot explicitly built with IsValid false is marked invalid.
    /// </summary>
    public bool IsValid { get; init; } = true;
}

public sealed record AnalyticsEnvironmentSnapshot(
    string AppVersion,
    string BuildChannel,
    string OsVersion,
    string Locale,
    string AppSessionId)
{
    public string BuildNumber { get; init; } = "unknown";
}

/// <summary>事件捕获时固定的下一层维度快照。</summary>
public sealed record AnalyticsContext(
    AnalyticsIdentitySnapshot Identity,
    AnalyticsEnvironmentSnapshot Environment)
{
    /// <summary>
    /// 供无 sink 的小型工具或测试使用的上下文。
    /// </summary>
    public static AnalyticsContext Detached(string? userId = null)
        => new(
            new AnalyticsIdentitySnapshot(userId ?? "unbound", "unbound", "unbound", userId is not null),
            AnalyticsClock.DefaultEnvironment);
}

/// <summary>UTC 口径在主导工作进程中固定；monotonic 只用于本进程 elapsed。</summary>
public readonly record struct AnalyticsInstant(DateTimeOffset Utc, long Monotonic);

/// <summary>捕获事件时一次固定的事实底座。</summary>
public sealed record AnalyticsCaptureSnapshot(
    AnalyticsContext Context,
    AnalyticsInstant Instant);

/// <summary>
/// 注入式时间源：墙钟只固定一次，后续单调刻度只用于 elapsed，
/// 因此系统改时间不会让同一批 flow 的 UTC 与 elapsed 相互矛盾。
/// </summary>
public sealed class AnalyticsClock(TimeProvider time)
{
    /// <summary>
    /// Both anchors are read once when the instance is built; Now measures from this pair.
    /// </summary>
    private readonly DateTimeOffset _utc = time.GetUtcNow();
    private readonly long _start = time.GetTimestamp();

    public static AnalyticsClock System { get; } = new(TimeProvider.System);
    /// <summary>
    /// Built once per process, so every detached context in the process shares one AppSessionId
    /// GUID.
    /// </summary>
    public static AnalyticsEnvironmentSnapshot DefaultEnvironment { get; } = new(
        "unknown",
        "test",
        global::System.Environment.OSVersion.VersionString,
        CultureInfo.CurrentUICulture.Name,
        Guid.NewGuid().ToString("D"));

    /// <summary>
    /// If the clock was built at 10:00:00 UTC and 1500 ms of monotonic time has passed, this
    /// returns 10:00:01.5 even if the system clock moved in the meantime.
    /// </summary>
    public AnalyticsInstant Now()
    {
        var monotonic = time.GetTimestamp();
        return new(_utc + time.GetElapsedTime(_start, monotonic), monotonic);
    }

    /// <summary>
    /// The cast truncates toward zero, so 2.9 ms becomes 2. A negative span, such as when end
    /// precedes start, is clamped to 0.
    /// </summary>
    public long Elapsed(long start, long end)
        => Math.Max(0, (long)time.GetElapsedTime(start, end).TotalMilliseconds);
}
