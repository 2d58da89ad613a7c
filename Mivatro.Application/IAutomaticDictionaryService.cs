/*
 * Submits an original and corrected text pair for an account and returns the automatic dictionary
 * result.
 */
namespace Mivatro.Application;

public interface IAutomaticDictionaryService
{
    Task<DictionaryAutomaticResult> SubmitAsync(
        AuthenticationAccountBinding account,
        string originalText,
        string correctedText,
        CancellationToken cancellationToken);
}
