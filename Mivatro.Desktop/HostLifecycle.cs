/*
 * Defines two-phase host shutdown: participants expose a name plus quiesce and cleanup hooks, and
 * steps report a status.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Mivatro.Desktop;

public enum HostShutdownPhase
{
    Quiesce,
    Cleanup
}

public enum HostShutdownStepStatus
{
    Completed,
    Failed,
    Cancelled,
    DeadlineExceeded,
    /// <summary>
    /// Aliases with equal values, so Canceled equals Cancelled and TimedOut equals
    /// DeadlineExceeded.
    /// </summary>
    Canceled = Cancelled,
    TimedOut = DeadlineExceeded
}

internal enum HostStopResult
{
    Stopped,
    TimedOut,
    Failed
}

public interface IHostShutdownParticipant
{
    string Name { get; }

    Task QuiesceAsync(HostShutdownContext context);

    Task CleanupAsync(HostShutdownContext context);
}
