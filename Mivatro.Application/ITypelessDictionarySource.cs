/*
 * Supplies a read-only list of dictionary term strings asynchronously.
 */
namespace Mivatro.Application;

public interface ITypelessDictionarySource
{
    Task<IReadOnlyList<string>> GetTermsAsync(
        CancellationToken cancellationToken);
}
