/*
 * Starts processes through a replaceable start function, which defaults to Process.Start.
 */
using System.Diagnostics;

namespace Mivatro.Windows.Platform;

internal sealed class ProcessLauncher : IProcessLauncher
{
    private readonly Func<ProcessStartInfo, Process?> _start;

    public ProcessLauncher()
        : this(startInfo => Process.Start(startInfo))
    {
    }

    internal ProcessLauncher(Func<ProcessStartInfo, Process?> start)
    {
        _start = start ?? throw new ArgumentNullException(nameof(start));
    }

    public bool Start(ProcessStartInfo startInfo)
    {
        // The returned process, which may be null, is disposed at once. The result is true
        // whenever the start call returns, so failures show up only as exceptions.
        using var process = _start(startInfo);
        return true;
    }
}
