/*
 * Remembers one update version string in a small JSON file. A save writes a uniquely named
 * temporary file beside the target and then moves it over the target, so a reader finds either the
 * old file or the new one, never a partial write. Loads and saves take the same lock. I/O,
 * permission and parse failures are swallowed: a load then returns null and a save does nothing.
 */
using System.IO;
using System.Text.Json;

namespace Mivatro.Desktop;

internal sealed class JsonUpdatePromptStateStore : IUpdatePromptStateStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively, so the record
    /// is stored under a "version" key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly object _sync = new();

    internal JsonUpdatePromptStateStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A prompt state path is required.", nameof(path));
        }

        _path = path;
    }

    public string? LoadPromptedVersion()
    {
        lock (_sync)
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            try
            {
                var state = JsonSerializer.Deserialize<PromptedUpdateState>(File.ReadAllText(_path), JsonOptions);
                // A file holding JSON null, a missing key or a blank version all count as no
                // version prompted yet.
                return string.IsNullOrWhiteSpace(state?.Version) ? null : state.Version;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public void SavePromptedVersion(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        try
        {
            lock (_sync)
            {
                // A path with no directory part throws InvalidOperationException here, and the
                // catch clauses below do not handle it.
                Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("The prompt state path has no directory."));
                var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
                try
                {
                    File.WriteAllText(
                        temporaryPath,
                        JsonSerializer.Serialize(new PromptedUpdateState(version), JsonOptions));
                    File.Move(temporaryPath, _path, overwrite: true);
                }
                finally
                {
                    // This runs only when the write or the move failed, because a successful move
                    // leaves no temporary file behind.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
            }
        }
        catch (IOException)
        {
            // Prompt persistence is opportunistic; failure must not interrupt the update flow.
        }
        catch (UnauthorizedAccessException)
        {
            // Prompt persistence is opportunistic; failure must not interrupt the update flow.
        }
    }

    private sealed record PromptedUpdateState(string Version);
}
