using CommunityToolkit.Mvvm.ComponentModel;

namespace Mivatro.Desktop;

/// <summary>
/// One bar of the onboarding microphone level meter.
/// </summary>
internal sealed partial class OnboardingMicrophoneLevelBar : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;
}
