/*
 * Starts a process from start info and reports success as a boolean.
 */
using System.Diagnostics;

namespace Mivatro.Windows.Platform;

internal interface IProcessLauncher
{
    bool Start(ProcessStartInfo startInfo);
}
