/*
 * Defines toast kinds and the contract for showing and dismissing the current toast.
 */
using System;

namespace Mivatro.Desktop;

internal enum AppToastKind
{
    Success,
    Error
}

internal interface IAppToastService
{
    event EventHandler? ToastChanged;

    AppToast? Current { get; }

    void Dismiss();

    void Show(string message, AppToastKind kind);
}
