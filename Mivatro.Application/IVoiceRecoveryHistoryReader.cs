/*
 * Reads recovery history for a voice attempt id within an account scope, asynchronously.
 */
namespace Mivatro.Application;

public interface IVoiceRecoveryHistoryReader
{
    Task<VoiceRecoveryHistoryReadResult> ReadAsync(
        HistoryAccountScope account,
        VoiceAttemptId attemptId,
        CancellationToken cancellationToken);
}
