/*
 * Immutable records describe settings choices: id-and-name options, per-language variant groups
 * with the selected variant id, and flags for which settings may be changed.
 */
using System.Collections.Generic;

namespace Mivatro.Application;

public sealed record SettingsOption(string Id, string DisplayName);

public sealed record LanguageVariantGroup(
    string LanguageId,
    string LanguageName,
    IReadOnlyList<SettingsOption> Variants,
    string SelectedVariantId);

/// <summary>
/// The first four flags must always be passed; the last three default to true when omitted.
/// </summary>
public sealed record SettingsCapabilities(
    bool CanChangeShortcut,
    bool CanChangeMicrophone,
    bool CanChangeLaunchAtLogin,
    bool CanChangeTaskbarVisibility,
    bool CanChangeOwnPreferences = true,
    bool CanChangeInteractionSounds = true,
    bool CanChangeMuteDuringVoiceInput = true);
