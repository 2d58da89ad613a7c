/*
 * Keyboard configuration commands that change the voice shortcut trigger mode or reset to
 * defaults. Each command names the document revision the caller expects and returns a commit
 * result asynchronously.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public interface IKeyboardConfigurationActions
{
    Task<KeyboardConfigurationCommitResult>
        UpdateVoiceShortcutTriggerModeAsync(
            VoiceShortcutTriggerMode triggerMode,
            long expectedDocumentRevision,
            CancellationToken cancellationToken);

    Task<KeyboardConfigurationCommitResult>
        ResetKeyboardToDefaultsAsync(
            long expectedDocumentRevision,
            CancellationToken cancellationToken);
}
