/*
 * Enumerates display states for three onboarding steps: the shortcut trial, the microphone test
 * and the privacy permission check. Each enum's first member is its default value.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Serilog;

namespace Mivatro.Desktop;

internal enum OnboardingShortcutDisplay
{
    Ready,
    Pressed,
    Processing,
    Invalid,
    QuotaExceeded,
    Success
}

internal enum OnboardingMicrophoneDisplay
{
    Ready,
    Testing,
    Success,
    Disabled,
    Failed
}

internal enum OnboardingPrivacyDisplay
{
    Checking,
    NeedsPermission,
    Allowed,
    Denied,
    Unavailable
}
