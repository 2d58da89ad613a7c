/*
 * Loads the saved microphone selection and saves a new one, returning a write result.
 */
namespace Mivatro.Application;

public interface IMicrophonePreferenceStore
{
    Task<MicrophoneSelection> LoadAsync(CancellationToken cancellationToken);

    Task<MicrophonePreferenceWriteResult> SaveAsync(
        MicrophoneSelection selection,
        CancellationToken cancellationToken);
}
