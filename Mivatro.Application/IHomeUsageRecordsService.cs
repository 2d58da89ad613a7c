/*
 * Fetches usage records for a range given as from and to strings, with cancellation.
 */
namespace Mivatro.Application;

public interface IHomeUsageRecordsService
{
    Task<HomeUsageRecordsResponse> GetAsync(string from, string to, CancellationToken cancellationToken);
}
