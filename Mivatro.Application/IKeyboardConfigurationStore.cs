/*
 * Storage for keyboard configuration. It loads the current state, commits a whole binding set or
 * resets to defaults, and both writes carry an expected document revision. Callers can also wait
 * for pending writes to complete.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public interface IKeyboardConfigurationStore
{
    Task<KeyboardConfigurationState> LoadAsync(
        CancellationToken cancellationToken);

    Task<KeyboardConfigurationCommitResult> CommitAsync(
        ShortcutBindingSet bindingSet,
        long expectedDocumentRevision,
        CancellationToken cancellationToken);

    Task<KeyboardConfigurationCommitResult> ResetToDefaultsAsync(
        long expectedDocumentRevision,
        CancellationToken cancellationToken);

    Task CompletePendingWritesAsync(CancellationToken cancellationToken);
}
