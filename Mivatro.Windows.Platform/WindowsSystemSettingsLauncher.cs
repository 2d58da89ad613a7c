/*
 * Opens a Windows Settings page by passing an ms-settings URI to the shell through the process
 * launcher. The outcome becomes a result value instead of an exception. Cancellation is checked
 * once before launching, and the launch itself runs synchronously.
 */
using System.ComponentModel;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

public sealed class WindowsSystemSettingsLauncher : ISystemSettingsLauncher
{
    /// <summary>
    /// Native error codes from Win32Exception that are mapped to specific results; both
    /// no-association codes mean Unsupported.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorNoAssociation = 1155;
    private const int ShellExecuteNoAssociation = 31;

    private readonly IProcessLauncher _processLauncher;

    public WindowsSystemSettingsLauncher()
        : this(new ProcessLauncher())
    {
    }

    internal WindowsSystemSettingsLauncher(IProcessLauncher processLauncher)
    {
        _processLauncher = processLauncher
            ?? throw new ArgumentNullException(nameof(processLauncher));
    }

    public Task<OpenSystemSettingsResult> OpenAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(OpenCore(destination));
    }

    private OpenSystemSettingsResult OpenCore(SettingsDestination destination)
    {
        // An unknown destination throws here, outside the try block, so the caller sees the
        // exception instead of a result.
        var uri = destination switch
        {
            SettingsDestination.Microphone => "ms-settings:privacy-microphone",
            SettingsDestination.Sound => "ms-settings:sound",
            _ => throw new ArgumentOutOfRangeException(nameof(destination), destination, null),
        };

        try
        {
            // UseShellExecute must be true for a URI to be opened by the shell's protocol handler
            // rather than run as an executable file.
            return _processLauncher.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true,
            })
                ? OpenSystemSettingsResult.Opened()
                : OpenSystemSettingsResult.LaunchFailed(SettingsLaunchFailureCode.Unexpected);
        }
        catch (Win32Exception ex) when (
            ex.NativeErrorCode is ShellExecuteNoAssociation or ErrorNoAssociation)
        {
            return OpenSystemSettingsResult.Unsupported();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorAccessDenied)
        {
            return OpenSystemSettingsResult.LaunchFailed(SettingsLaunchFailureCode.AccessDenied);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure maps to Unexpected, but cancellation exceptions are excluded from
            // the filter and propagate to the caller.
            return OpenSystemSettingsResult.LaunchFailed(SettingsLaunchFailureCode.Unexpected);
        }
    }
}
