using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Plain stand-in for the Typeless dictionary import: neither the Typeless local store nor its
/// service is described anywhere in this project, so nothing is read and every call fails with
/// TypelessDictionaryImportFailure.DataNotFound (the exception's default failure).
/// </summary>
public sealed class TypelessDictionaryImportSource(HttpClient httpClient) : ITypelessDictionarySource
{
    public Task<IReadOnlyList<string>> GetTermsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<IReadOnlyList<string>>(new TypelessDictionaryImportException());
    }
}
