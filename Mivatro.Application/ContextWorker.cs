/*
 * Defines the app context slot record and the fixed limits for the context worker: time budgets in
 * milliseconds, text unit counts, the IPC message size cap, results per request, and restart
 * backoff.
 */
namespace Mivatro.Application;

public sealed record ContextAppSlot(
    ContextSlotStatus Status,
    ContextReason? Reason = null,
    string ProcessName = null)
{
    public static ContextAppSlot Unavailable(ContextReason reason) => new(
        ContextSlotStatus.Unavailable,
        reason);
}

public static class ContextBudgets
{
    public const int WorkerStartupMilliseconds = 1000;
    public const int NativeBeforeUnits = 1024;
    public const int NativeAfterUnits = 512;
    public const int CooperativeCleanupMilliseconds = 150;
    public const int ExitConfirmationMilliseconds = 500;
    public const int MaxIpcMessageBytes = 655_360;
    public const int MaxResultsPerRequest = 16;
    public const int IdleExitMilliseconds = 300_000;

    /// <summary>
    /// The delay doubles per consecutive failure from 5 seconds and is capped at 60; for example, 3
    /// failures give 20 seconds, 5 or more give 60, and zero or negative give none.
    /// </summary>
    public static TimeSpan RestartBackoff(int consecutiveFailures) =>
        TimeSpan.FromSeconds(consecutiveFailures switch
        {
            <= 0 => 0,
            1 => 5,
            2 => 10,
            3 => 20,
            4 => 40,
            _ => 60
        });
}
