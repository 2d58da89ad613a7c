/*
 * Observable on/off flag for one segment of a microphone level meter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mivatro.Desktop;

internal sealed partial class MicrophonePickerLevelBar :
    ObservableObject
{
    [ObservableProperty]
    private bool _isActive;
}
