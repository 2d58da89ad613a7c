/*
 * Enumerates the display states the history, dictionary and settings pages can be put into; the
 * first member of each, List or Ready, is its default value.
 */
using System.Collections.Generic;
using Mivatro.Desktop.Views;

namespace Mivatro.Desktop;

internal enum HistoryDebugState
{
    List,
    Loading,
    Empty,
    Error,
    Search,
    SearchEmpty,
    LoadMore,
    LowSpace,
    ReadOnly,
    Unavailable,
    Delete,
    RetryRunning,
    Retention,
    RetentionConfirm
}

internal enum DictionaryDebugState
{
    List,
    Loading,
    Empty,
    Error,
    Search,
    SearchEmpty,
    Add,
    AddDuplicate,
    AddError,
    Edit,
    EditError,
    Delete
}

internal enum SettingsDebugState
{
    Ready,
    Loading,
    Disabled,
    Error,
    LanguageVariant
}
