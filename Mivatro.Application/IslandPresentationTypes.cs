/*
 * Sealed positional records, one per island presentation mode; each passes its own fixed
 * IslandPresentationMode to the IslandPresentationContent base, so a content value's mode always
 * follows from its record type.
 */
using System.Collections.Generic;

namespace Mivatro.Application;

public sealed record IslandShortcutReminderContent(string ShortcutDisplay, bool HoldToTalk = false)
    : IslandPresentationContent(IslandPresentationMode.ShortcutReminder)
{
}

/// <summary>
/// Record equality compares Entries with the list object's own Equals, which for List or arrays is
/// reference equality, so equal but separate lists make instances unequal.
/// </summary>
public sealed record IslandDictionaryAutoAddedContent(
    string PrimaryTerm,
    IReadOnlyList<string> Entries,
    DictionaryUndoResult? UndoResult = null)
    : IslandPresentationContent(IslandPresentationMode.DictionaryAutoAdded)
{
}

/// <summary>
/// Carries no data beyond its mode.
/// </summary>
public sealed record IslandDictionaryUndoSucceededContent()
    : IslandPresentationContent(IslandPresentationMode.DictionaryUndoSucceeded)
{
}

public sealed record IslandUpdateAvailableContent(string Version)
    : IslandPresentationContent(IslandPresentationMode.UpdateAvailable)
{
}

public sealed record IslandUpdateReadyContent(string Version)
    : IslandPresentationContent(IslandPresentationMode.UpdateReady)
{
}

public sealed record IslandTerminalContent(IslandTerminalState State)
    : IslandPresentationContent(IslandPresentationMode.Terminal)
{
}

/// <summary>
/// Detail and ExpandedText are nullable; IsBriefResult is the only optional parameter, defaulting
/// to false.
/// </summary>
public sealed record IslandVoiceRecoveryContent(
    VoiceRecoveryTitle Title,
    VoiceRecoveryDetail? Detail,
    bool IsProcessing,
    string? ExpandedText,
    bool AutoHideEligible,
    bool IsBriefResult = false)
    : IslandPresentationContent(IslandPresentationMode.VoiceRecovery)
{
}
