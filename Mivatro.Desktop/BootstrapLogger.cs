/*
 * Each call appends one BOM-free UTF-8 line to bootstrap.log in the resolved diagnostic directory.
 * The line holds a UTC round-trip timestamp, the event name and the exception's type name. Any
 * failure during the write falls back to Trace output, but a blank event name throws first.
 */
namespace Mivatro.Desktop;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// Minimal start-up diagnostics independent of dependency injection, logging
/// registration, and application command wiring.
/// </summary>
internal static class BootstrapLogger
{
    private static readonly object Gate = new();

    internal static void TryWrite(
        string eventName,
        Exception? exception = null,
        string? logDirectoryPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        // Only the exception's type is recorded, not its message or stack trace.
        string exceptionType = exception?.GetType().FullName ?? "none";
        string line =
            $"{DateTimeOffset.UtcNow:O} " +
            $"event={eventName} " +
            $"exception_type={exceptionType}";

        try
        {
            string directory = LocalDiagnosticPaths.Resolve(logDirectoryPath);
            Directory.CreateDirectory(directory);
            // The lock serialises the size check and the append within this process.
            lock (Gate)
            {
                string path = Path.Combine(directory, "bootstrap.log");
                // The limit is 1,048,576 bytes (1 MiB). Because it is checked before each append,
                // the file can go past it by one line, and its contents are then discarded rather
                // than rotated.
                if (File.Exists(path) && new FileInfo(path).Length >= 1_048_576)
                {
                    File.WriteAllText(path, string.Empty);
                }

                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch
        {
            Trace.WriteLine(line);
        }
    }
}
