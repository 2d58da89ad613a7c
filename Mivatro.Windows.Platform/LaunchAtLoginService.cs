/*
 * Turns launch at login on or off for the current user by writing the quoted path of the running
 * executable as a string value under the per-user Run registry key. Status reads as enabled only
 * when the stored value equals that command, ignoring case. Registry access and the path source
 * sit behind interfaces, and the public constructor supplies the real singletons. SetEnabledAsync
 * writes or deletes the value, then rereads the status to confirm the change. Registry and path
 * failures become Unavailable or Failed results instead of exceptions; only cancellation, checked
 * before any work, throws.
 */
using System.Security;
using Microsoft.Win32;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed class WindowsRunRegistry : IWindowsRunRegistry
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static WindowsRunRegistry Instance { get; } = new();

    private WindowsRunRegistry()
    {
    }

    public string? GetValue(string valueName)
    {
        // The key is opened read-only; a missing key gives null, and a non-string value also gives
        // null through the `as` cast.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(valueName) as string;
    }

    public void SetValue(string valueName, string value)
    {
        // CreateSubKey creates the Run key if it does not exist yet, so enabling works on a
        // profile that has no Run key.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public void DeleteValue(string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing key or a missing value is not an error, so disabling twice has the same effect
        // as disabling once.
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }
}

internal sealed class CurrentProcessExecutablePathProvider : IApplicationExecutablePathProvider
{
    public static CurrentProcessExecutablePathProvider Instance { get; } = new();

    private CurrentProcessExecutablePathProvider()
    {
    }

    /// <summary>
    /// Environment.ProcessPath can be null, and GetCommand treats null as unavailable.
    /// </summary>
    public string? GetExecutablePath() => Environment.ProcessPath;
}

public sealed class WindowsLaunchAtLoginService : ILaunchAtLoginService
{
    /// <summary>
    /// Name of the value under the Run key that holds this application's command.
    /// </summary>
    private const string ValueName = "Mivatro";

    private readonly IWindowsRunRegistry _registry;
    private readonly IApplicationExecutablePathProvider _executablePathProvider;

    public WindowsLaunchAtLoginService()
        : this(WindowsRunRegistry.Instance, CurrentProcessExecutablePathProvider.Instance)
    {
    }

    internal WindowsLaunchAtLoginService(
        IWindowsRunRegistry registry,
        IApplicationExecutablePathProvider executablePathProvider)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _executablePathProvider = executablePathProvider ?? throw new ArgumentNullException(nameof(executablePathProvider));
    }

    public Task<LaunchAtLoginStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ReadStatus());
    }

    public Task<LaunchAtLoginUpdateResult> SetEnabledAsync(
        bool isEnabled,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var command = GetCommand();
        if (command is null)
        {
            // Without a usable command there is nothing to write or compare, so the registry is
            // never touched.
            return Task.FromResult(LaunchAtLoginUpdateResult.Unavailable());
        }

        try
        {
            if (isEnabled)
            {
                _registry.SetValue(ValueName, command);
            }
            else
            {
                // Disabling removes the value whatever it contains, even a command for another
                // executable path.
                _registry.DeleteValue(ValueName);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access and security failures mean the user cannot change the setting, which maps to
            // Unavailable rather than Failed.
            return Task.FromResult(LaunchAtLoginUpdateResult.Unavailable());
        }
        catch (SecurityException)
        {
            return Task.FromResult(LaunchAtLoginUpdateResult.Unavailable());
        }
        catch
        {
            // Any other failure reports Failed along with the status as it now reads.
            return Task.FromResult(LaunchAtLoginUpdateResult.Failed(ReadStatus()));
        }

        // Rereading confirms the write took effect. Enabling succeeds only if the stored value now
        // matches the command; if another path remains stored, the result is Failed.
        var status = ReadStatus();
        return Task.FromResult(
            status.CanChange && status.IsEnabled == isEnabled
                ? LaunchAtLoginUpdateResult.Applied(status)
                : LaunchAtLoginUpdateResult.Failed(status));
    }

    private LaunchAtLoginStatus ReadStatus()
    {
        var command = GetCommand();
        if (command is null)
        {
            return LaunchAtLoginStatus.Unavailable();
        }

        try
        {
            // A value that points at a different executable, or is missing, counts as disabled.
            // Paths differing only in letter case count as the same command.
            var isEnabled = string.Equals(
                _registry.GetValue(ValueName),
                command,
                StringComparison.OrdinalIgnoreCase);
            return LaunchAtLoginStatus.Available(isEnabled);
        }
        catch (UnauthorizedAccessException)
        {
            return LaunchAtLoginStatus.Unavailable();
        }
        catch (SecurityException)
        {
            return LaunchAtLoginStatus.Unavailable();
        }
        catch
        {
            // Any other failure while reading is also reported as Unavailable, so status reads
            // never throw after the command check.
            return LaunchAtLoginStatus.Unavailable();
        }
    }

    private string? GetCommand()
    {
        var executablePath = _executablePathProvider.GetExecutablePath();
        // The path must be non-blank and fully qualified; a relative path yields null. The
        // surrounding quotes keep a path with spaces as one command when Windows runs it.
        return string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathFullyQualified(executablePath)
            ? null
            : '"' + executablePath + '"';
    }
}
