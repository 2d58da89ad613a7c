using System.Runtime.InteropServices;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Maps the HRESULT of a failed audio call to a WindowsAudioFailure.
/// </summary>
internal static class WindowsAudioFailureClassifier
{
    internal static WindowsAudioFailure Classify(Exception exception) => exception switch
    {
        UnauthorizedAccessException => WindowsAudioFailure.AccessDenied,
        UnsupportedAudioFormatException or InvalidAudioFormatStructureException => WindowsAudioFailure.UnsupportedFormat,
        COMException { HResult: unchecked((int)0x80070005) } => WindowsAudioFailure.AccessDenied,
        COMException { HResult: unchecked((int)0x8889000A) } => WindowsAudioFailure.DeviceBusy,
        COMException { HResult: unchecked((int)0x88890004) } => WindowsAudioFailure.DeviceInvalidated,
        COMException { HResult: unchecked((int)0x88890010) } => WindowsAudioFailure.AudioServiceUnavailable,
        COMException { HResult: unchecked((int)0x88890008) } => WindowsAudioFailure.UnsupportedFormat,
        COMException => WindowsAudioFailure.EndpointInitializationFailed,
        _ => WindowsAudioFailure.UnexpectedPlatformFailure,
    };
}
