/*
 * Holds at most one toast. Show replaces it and Dismiss clears it, and each change raises
 * ToastChanged.
 */
namespace Mivatro.Desktop;

using System;

internal sealed record AppToast(string Message, AppToastKind Kind);

internal sealed class AppToastService : IAppToastService
{
    public event EventHandler? ToastChanged;

    public AppToast? Current
    {
        get;
        private set;
    }

    public void Dismiss()
    {
        // Dismissing with nothing shown does nothing and raises no event.
        if (Current is null)
        {
            return;
        }

        Current = null;
        ToastChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Show(string message, AppToastKind kind)
    {
        // A null, empty or whitespace message throws before any state changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // There is no equality check, so showing the same message twice raises ToastChanged both
        // times.
        Current = new AppToast(message, kind);
        ToastChanged?.Invoke(this, EventArgs.Empty);
    }
}
