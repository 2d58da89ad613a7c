/*
 * Records that carry settings state across the application layer: a snapshot of the current
 * options and selections, an update request naming one preference, and a result that is either
 * success or failure with an error code. ReadinessRefreshFailure can only be built through its two
 * factories, so a failed check always carries a failure code while an overall timeout carries
 * none.
 */
using Mivatro.Domain;
using System.Collections.Generic;

namespace Mivatro.Application;

/// <summary>
/// Trailing parameters default to development voice-shortcut listening unavailable but enabled,
/// with no microphone level.
/// </summary>
public sealed record SettingsSnapshot(
    IReadOnlyList<SettingsOption> InterfaceLanguages,
    string InterfaceLanguageId,
    IReadOnlyList<SettingsOption> SpokenLanguages,
    string SpokenLanguageId,
    IReadOnlyList<LanguageVariantGroup> LanguageVariants,
    IReadOnlyList<SettingsOption> Microphones,
    string MicrophoneId,
    bool InteractionSoundsEnabled,
    bool MuteDuringVoiceInput,
    bool LaunchAtLogin,
    bool ShowInTaskbar,
    RecordingIndicatorPosition RecordingIndicatorPosition,
    SettingsCapabilities Capabilities,
    bool IsDevelopmentVoiceShortcutListeningAvailable = false,
    bool IsDevelopmentVoiceShortcutListeningEnabled = true,
    int? MicrophoneLevel = null);

/// <summary>
/// Value, ScopeId and IsEnabled all default to null.
/// </summary>
public sealed record SettingsUpdate(
    SettingsPreference Preference,
    string? Value = null,
    string? ScopeId = null,
    bool? IsEnabled = null);

public sealed record SettingsUpdateResult(
    bool Succeeded,
    string? ErrorCode)
{
    /// <summary>
    /// Success leaves ErrorCode null; Failure always supplies one.
    /// </summary>
    public static SettingsUpdateResult Success() => new(true, null);

    public static SettingsUpdateResult Failure(string errorCode) => new(false, errorCode);
}

public sealed record ReadinessRefreshFailure
{
    /// <summary>
    /// Private, so instances come only from the factory methods below.
    /// </summary>
    private ReadinessRefreshFailure(
        ReadinessRefreshFailureKind kind,
        ReadinessFailureCode? failureCode = null)
    {
        Kind = kind;
        FailureCode = failureCode;
    }

    public ReadinessRefreshFailureKind Kind { get; }

    public ReadinessFailureCode? FailureCode { get; }

    public static ReadinessRefreshFailure OverallTimedOut()
    {
        return new ReadinessRefreshFailure(ReadinessRefreshFailureKind.OverallTimedOut);
    }

    public static ReadinessRefreshFailure CheckFailed(ReadinessFailureCode failureCode)
    {
        return new ReadinessRefreshFailure(
            ReadinessRefreshFailureKind.CheckFailed,
            failureCode);
    }
}
