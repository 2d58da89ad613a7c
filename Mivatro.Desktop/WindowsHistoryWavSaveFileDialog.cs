/*
 * Asks the user where to save a WAV file and returns the chosen full path, or null when the dialog
 * is cancelled or no name is given. A call from a non-UI thread is marshalled to the application
 * dispatcher, and the dialog is owned by the main window when one exists.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Mivatro.Desktop;

internal sealed class WindowsHistoryWavSaveFileDialog : IHistoryWavSaveFileDialog
{
    public async ValueTask<string?> SelectDestinationAsync(
        string suggestedFileName,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        // A token that is already cancelled throws before any dialog opens.
        cancellationToken.ThrowIfCancellationRequested();

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application running, the dialog is shown on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return await dispatcher.InvokeAsync(
                () => ShowDialog(suggestedFileName),
                System.Windows.Threading.DispatcherPriority.Normal,
                cancellationToken).Task.ConfigureAwait(false);
        }

        return ShowDialog(suggestedFileName);
    }

    private static string? ShowDialog(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            CheckPathExists = true,
            DefaultExt = ".wav",
            FileName = suggestedFileName,
            Filter = "WAV audio (*.wav)|*.wav",
            FilterIndex = 1,
            OverwritePrompt = true,
            RestoreDirectory = true,
            ValidateNames = true,
        };

        var owner = System.Windows.Application.Current?.MainWindow;
        var selected = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);

        // The path is normalized to an absolute form before it is returned.
        return selected == true && !string.IsNullOrWhiteSpace(dialog.FileName)
            ? Path.GetFullPath(dialog.FileName)
            : null;
    }
}
