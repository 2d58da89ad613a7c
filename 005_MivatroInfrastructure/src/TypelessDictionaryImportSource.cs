using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Reads the personal dictionary of the Typeless app for import. Neither the Typeless local store
/// nor its service address is described anywhere in this project, so no store is recognised and
/// every read reports that no Typeless data was found (TypelessDictionaryImportFailure.DataNotFound).
/// </summary>
public sealed class TypelessDictionaryImportSource(HttpClient httpClient) : ITypelessDictionarySource
{
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

    public Task<IReadOnlyList<string>> GetTermsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<IReadOnlyList<string>>(new TypelessDictionaryImportException());
    }
}
