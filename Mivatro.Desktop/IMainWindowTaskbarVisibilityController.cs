/*
 * Controls whether the main window appears in the taskbar; Attach binds a window, Apply sets the
 * state.
 */
using System.Windows;
using System.Windows.Interop;
using Application = System.Windows.Application;

namespace Mivatro.Desktop;

internal interface IMainWindowTaskbarVisibilityController
{
    bool ShowInTaskbar { get; }

    void Apply(bool showInTaskbar);

    void Attach(MainWindow mainWindow);
}
