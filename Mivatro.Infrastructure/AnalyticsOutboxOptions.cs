/*
 * Init-only records holding outbox settings with defaults, one queued analytics item, and a write
 * that pairs an item with optional once-only event and metadata fields.
 */
using System.Text.Json;namespace Mivatro.Infrastructure;
public sealed record AnalyticsOutboxOptions{
    public string? StorageDirectory{get;init;}
    public int MemoryCount{get;init;}=1024;
    /// <summary>
    /// Default is 4,194,304 bytes, a fifth of the 20,971,520-byte MaximumBytes default.
    /// </summary>
    public long MemoryBytes{get;init;}=4*1024*1024;
    public int MaximumCount{get;init;}=10000;
    public long MaximumBytes{get;init;}=20*1024*1024;
    public TimeSpan Retention{get;init;}=TimeSpan.FromDays(7);
    public int MaximumAttempts{get;init;}=100;
    public TimeSpan CommitInterval{get;init;}=TimeSpan.FromMilliseconds(250);
    public bool AutomaticSending{get;init;}=true;
    public Action<string>? FaultInjection{get;init;}
}
/// <summary>
/// Attempts and NextAttemptMs default to 0 when omitted.
/// </summary>
public sealed record AnalyticsOutboxItem(string EventId,string Json,long OccurredMs,string Epoch,string Dependency,bool IsIdentify,int Attempts=0,long NextAttemptMs=0);
public sealed record AnalyticsOutboxWrite(AnalyticsOutboxItem Item,AnalyticsOutboxItem?OnceEvent=null,string?OnceKey=null,string?MetadataKey=null,string?MetadataValue=null,string?ConsumeMetadataKey=null);
