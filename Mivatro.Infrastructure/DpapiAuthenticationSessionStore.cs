using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// The sign-in state in one file, protected with DPAPI for the current Windows user and the
/// application id as entropy. A file that cannot be read as a session is reported as an invalid snapshot.
/// </summary>
public sealed class DpapiAuthenticationSessionStore : IAuthenticationSessionStore
{
    private readonly string _path;
    private readonly byte[] _entropy;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DpapiAuthenticationSessionStore(string? sessionFilePath, string applicationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        _path = sessionFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivatro", "session.bin");
        // The same application id is needed to unprotect; with another one Unprotect throws
        // CryptographicException, reported as an invalid session.
        _entropy = Encoding.UTF8.GetBytes(applicationId);
    }

    public async Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken) =>
        (await LoadStateAsync(cancellationToken).ConfigureAwait(false)).Session;

    public async Task<AuthenticationState> LoadStateAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[] protectedBytes;
            try { protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing file or folder reads as a state with no session, not as an error.
                return new AuthenticationState(null!);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Read failures pass false; undecryptable or unparsable content passes true.
                throw new AuthenticationSessionStoreException("The session file could not be read.", false, exception);
            }
            try
            {
                var json = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
                return (JsonSerializer.Deserialize<AuthenticationStateDto>(json)
                    ?? throw new InvalidDataException("The session file is empty.")).ToModel();
            }
            catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException or ArgumentException)
            {
                throw new AuthenticationSessionStoreException("The session file is not a valid session.", true, exception);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(AuthenticationSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        await SaveStateAsync(new AuthenticationState(session), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Written to a temporary file that then replaces the session file.</summary>
    public async Task SaveStateAsync(AuthenticationState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        var json = JsonSerializer.SerializeToUtf8Bytes(AuthenticationStateDto.FromModel(state));
        // Serialization and encryption run before taking the gate, so they do not hold it.
        var protectedBytes = ProtectedData.Protect(json, _entropy, DataProtectionScope.CurrentUser);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // GetFullPath gives a bare file name a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // The fixed temporary name is shared by every writer; the gate keeps two saves from
            // writing it at once.
            var temporary = _path + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken).ConfigureAwait(false);
            // Replacing in one move leaves either the old or the new file, never a partly written
            // one.
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AuthenticationSessionStoreException("The session file could not be written.", false, exception);
        }
        finally { _gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // File.Delete does not throw for a missing file; a missing folder throws
        // DirectoryNotFoundException, an IOException, and is wrapped.
        try { File.Delete(_path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AuthenticationSessionStoreException("The session file could not be deleted.", false, exception);
        }
        finally { _gate.Release(); }
    }
}
