/*
 * Idle animations the login screen can play, with None as default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Serilog;

namespace Mivatro.Desktop.Views;

internal enum LoginIdleAction
{
    None,
    Blink,
    Wave
}
