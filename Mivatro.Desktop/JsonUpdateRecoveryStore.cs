using System.IO;
using System.Text.Json;

namespace Mivatro.Desktop;

/// <summary>
/// Remembers in a small JSON file which downloaded version waits to be applied, so a restart can
/// finish or forget it. A missing or unreadable file reads as no version.
/// </summary>
internal sealed class JsonUpdateRecoveryStore : IUpdateRecoveryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    internal JsonUpdateRecoveryStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public async Task<string?> LoadReadyVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(_path);
            var state = await JsonSerializer.DeserializeAsync<ReadyUpdateState>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(state?.Version) ? null : state.Version;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public async Task SaveReadyVersionAsync(string version, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("The recovery path has no directory."));
        // Written beside the target and moved into place, so a reader never sees half a file.
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(new ReadyUpdateState(version), JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Delete(_path);
        return Task.CompletedTask;
    }

    private sealed record ReadyUpdateState(string Version);
}
