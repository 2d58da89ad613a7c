using System.ComponentModel;
using System.Diagnostics;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Opens http and https addresses in the user's default browser through the shell.
/// </summary>
public sealed class SystemBrowserLauncher : ISystemBrowserLauncher
{
    private readonly IProcessLauncher _processLauncher;

    public SystemBrowserLauncher()
        : this(new ProcessLauncher())
    {
    }

    internal SystemBrowserLauncher(IProcessLauncher processLauncher) => _processLauncher = processLauncher;

    public bool Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("http" or "https")) return false;
        try
        {
            return _processLauncher.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
