/*
 * Pairs per-user suppression generations with do-not-save suppressions. A suppression is created
 * for a user, listed while pending, and resolved with a command status. Retention-policy
 * application names the suppression generation the caller expects, alongside an account scope and
 * a status.
 */
namespace Mivatro.Application;

public interface IHistoryIngressControl
{
    long GetSuppressionGeneration(string userId);

    IReadOnlyList<HistoryIngressSuppression> GetPendingDoNotSaveSuppressions();

    HistoryIngressSuppression SuppressForDoNotSave(string userId);

    void ResolveDoNotSave(
        HistoryIngressSuppression suppression,
        HistoryCommandStatus resultStatus);

    void ApplyWritableRetentionPolicy(
        HistoryAccountScope account,
        long expectedSuppressionGeneration,
        HistoryCommandStatus resultStatus);
}
