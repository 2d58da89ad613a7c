/*
 * Settings for a local diagnostic writer: a required DirectoryPath plus defaulted limits on queue
 * size by count and by bytes, per-file and total disk size, retention age and flush timing.
 */
namespace Mivatro.Infrastructure;

public sealed record LocalDiagnosticOptions
{
    public required string DirectoryPath { get; init; }

    public int QueueCount { get; init; } = 4096;
    /// <summary>
    /// Byte defaults are multiples of 1024 * 1024: 8 for the queue, 10 per file and 100 in total.
    /// </summary>
    public long QueueBytes { get; init; } = 8L * 1024 * 1024;
    public int ReservedCount { get; init; } = 256;
    public long FileBytes { get; init; } = 10L * 1024 * 1024;
    public long TotalBytes { get; init; } = 100L * 1024 * 1024;
    public TimeSpan Retention { get; init; } = TimeSpan.FromDays(14);
    public TimeSpan FlushInterval { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan FlushBudget { get; init; } = TimeSpan.FromSeconds(2);
    public string AppVersion { get; init; } = "unknown";
    public Action<string>? FaultInjection { get; init; }
}
