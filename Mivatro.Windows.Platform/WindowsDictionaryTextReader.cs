using System.Diagnostics;
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Reads a text field through UI Automation for dictionary learning and paste checks. Times are on
/// the keyboard protocol's monotonic clock, the clock the keyboard helper stamps its input with.
/// </summary>
internal static class WindowsDictionaryTextReader
{
    internal const int MaximumCharacters = 30_000;

    internal static TimeSpan Now => KeyboardMonotonicClock.Now(TimeProvider.System);

    /// <summary>
    /// Start time of the process in UTC ticks, which tells a restarted process from one that reused
    /// the id. Throws ArgumentException when no such process runs.
    /// </summary>
    internal static long ProcessStart(int processId)
    {
        using var process = Process.GetProcessById(processId);
        return process.StartTime.ToUniversalTime().Ticks;
    }

    /// <summary>
    /// The element's UI Automation runtime id, e.g. "42.1234.4.17"; empty when it has none.
    /// </summary>
    internal static string Identity(IUIAutomationElement element) =>
        string.Join('.', element.GetRuntimeId() ?? []);

    /// <summary>
    /// Reads the whole text through the TextPattern, and the selection when asked. Without a
    /// TextPattern the ValuePattern's value is read, unless only the document range may be used.
    /// </summary>
    internal static DictionaryFieldRead Read(IUIAutomationElement element, bool withSelection, bool documentRangeOnly)
    {
        var started = Now;
        object? pattern = null;
        IUIAutomationTextRange? document = null;
        IUIAutomationTextRangeArray? selections = null;
        IUIAutomationTextRange? selection = null;
        IUIAutomationTextRange? prefix = null;
        try
        {
            var sensitive = element.GetCurrentPropertyValueEx(UIA_PropertyIds.UIA_IsPasswordPropertyId, 1) switch
            {
                true => DictionaryKnownState.Yes,
                false => DictionaryKnownState.No,
                _ => DictionaryKnownState.Unknown,
            };
            pattern = element.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId);
            if (pattern is IUIAutomationTextPattern text)
            {
                document = text.DocumentRange;
                var full = document.GetText(MaximumCharacters + 1);
                var complete = full.Length <= MaximumCharacters;
                int? start = null, length = null;
                if (withSelection && complete)
                {
                    selections = text.GetSelection();
                    if (selections is { Length: 1 })
                    {
                        selection = selections.GetElement(0);
                        prefix = document.Clone();
                        prefix.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, selection,
                            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
                        start = prefix.GetText(-1).Length;
                        length = selection.GetText(-1).Length;
                    }
                }
                return new DictionaryFieldRead(complete ? full : full[..MaximumCharacters],
                    complete ? DictionaryTextCompleteness.Complete : DictionaryTextCompleteness.Incomplete,
                    DictionaryCompositionState.Unknown, sensitive, start, length, "uia-text-pattern", started, Now);
            }
            Release(pattern);
            pattern = documentRangeOnly ? null : element.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId);
            var value = (pattern as IUIAutomationValuePattern)?.CurrentValue;
            return new DictionaryFieldRead(value, value is null ? DictionaryTextCompleteness.Unknown : DictionaryTextCompleteness.Complete,
                DictionaryCompositionState.Unknown, sensitive, null, null, "uia-value-pattern", started, Now);
        }
        finally
        {
            Release(prefix);
            Release(selection);
            Release(selections);
            Release(document);
            Release(pattern);
        }
    }

    /// <summary>
    /// Drops every runtime reference to a COM object; null and managed objects are ignored.
    /// </summary>
    internal static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
