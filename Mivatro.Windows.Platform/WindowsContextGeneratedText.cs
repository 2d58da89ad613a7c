using System.Runtime.InteropServices;
using UIA = Interop.UIAutomationClient;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Tells text the field shows from text the user typed. The field's value (ValuePattern) is the
/// typed text; a field whose value is empty shows only generated text such as a placeholder, and a
/// child whose name is not part of the value is generated (a hint, a suggestion, a label).
/// </summary>
internal sealed class WindowsContextGeneratedText : IDisposable
{
    private readonly string? _value;
    private readonly Func<bool> _expired;

    private WindowsContextGeneratedText(string? value, Func<bool> expired)
    {
        _value = value;
        _expired = expired;
    }

    internal bool EmptyField => _value is { Length: 0 };

    internal static WindowsContextGeneratedText Open(UIA.IUIAutomationElement element, nint window, Func<bool> expired)
    {
        object? pattern = null;
        try
        {
            if (expired() || window == 0) return new(null, expired);
            pattern = element.GetCurrentPattern(UIA.UIA_PatternIds.UIA_ValuePatternId);
            return new((pattern as UIA.IUIAutomationValuePattern)?.CurrentValue, expired);
        }
        catch (COMException)
        {
            return new(null, expired);
        }
        finally
        {
            if (pattern is not null && Marshal.IsComObject(pattern)) Marshal.FinalReleaseComObject(pattern);
        }
    }

    internal bool IsGenerated(UIA.IUIAutomationElement node)
    {
        if (_value is null || _expired()) return false;
        object? name = null;
        try
        {
            name = node.GetCurrentPropertyValueEx(UIA.UIA_PropertyIds.UIA_NamePropertyId, 1);
            return name is string { Length: > 0 } text && !_value.Contains(text, StringComparison.Ordinal);
        }
        catch (COMException)
        {
            return false;
        }
    }

    public void Dispose()
    {
    }
}
