/*
 * Commands for voice attempts. A manual start request returns a start result, while finish, cancel
 * and undo each target an attempt id and return a boolean. All of them use ValueTask with optional
 * tokens.
 */
namespace Mivatro.Application;

public interface IVoiceAttemptCommands
{
    ValueTask<VoiceManualStartResult> RequestManualStartAsync(
        VoiceManualStartRequest request,
        CancellationToken cancellationToken = default);

    ValueTask<bool> RequestFinishAsync(
        VoiceAttemptId attemptId,
        CancellationToken cancellationToken = default);

    ValueTask<bool> RequestCancelAsync(
        VoiceAttemptId attemptId,
        CancellationToken cancellationToken = default);

    ValueTask<bool> RequestUndoAsync(
        VoiceAttemptId attemptId,
        CancellationToken cancellationToken = default);
}
