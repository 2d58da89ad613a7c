/*
 * Contract for showing, hiding and ending the main window; the two request flags let close
 * handling tell an exit from a restart.
 */
using System;
using System.Windows;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal interface IDesktopWindowController
{
    event EventHandler? ExitRequested;

    bool IsExplicitExitRequested { get; }

    bool IsRestartRequested { get; }

    void HideMainWindow();

    void OpenSettings();

    void RequestExit();

    void RequestRestart();

    void ShowMainWindow();
}
