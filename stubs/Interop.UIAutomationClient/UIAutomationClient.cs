// Stand-in for Interop.UIAutomationClient, the COM interop assembly that Windows generates from the
// UIAutomationClient type library (a COMReference). UI Automation belongs to the Windows host, so
// this holds only the declarations Mivatro's platform (Mivatro.Windows.Platform) and learning observer (Mivatro.Windows.LearningObserver) call,
// with the type library's names and ids; it automates nothing. Creating CUIAutomation8Class
// fails as an unregistered COM class does.
using System.Runtime.InteropServices;

namespace Interop.UIAutomationClient;

public enum TextPatternRangeEndpoint { TextPatternRangeEndpoint_Start = 0, TextPatternRangeEndpoint_End = 1 }

/// <summary>
/// Only the character unit is declared; the type library's TextUnit also has Format, Word, Line,
/// Paragraph, Page and Document.
/// </summary>
public enum TextUnit { TextUnit_Character = 0 }

/// <summary>
/// Only TreeScope_Element is declared; the type library also has Children, Descendants, Parent,
/// Ancestors and Subtree.
/// </summary>
public enum TreeScope { TreeScope_Element = 1 }

public abstract class UIA_ControlTypeIds
{
    public const int UIA_ButtonControlTypeId = 50000;
    public const int UIA_MenuItemControlTypeId = 50011;
    public const int UIA_ScrollBarControlTypeId = 50014;
    public const int UIA_ToolBarControlTypeId = 50021;
    public const int UIA_GroupControlTypeId = 50026;
    public const int UIA_ThumbControlTypeId = 50027;
    public const int UIA_DocumentControlTypeId = 50030;
    public const int UIA_WindowControlTypeId = 50032;
    public const int UIA_PaneControlTypeId = 50033;
}

public abstract class UIA_PatternIds
{
    public const int UIA_ValuePatternId = 10002;
    public const int UIA_TextPatternId = 10014;
    public const int UIA_LegacyIAccessiblePatternId = 10018;
}

public abstract class UIA_PropertyIds
{
    public const int UIA_NamePropertyId = 30005;
    public const int UIA_IsPasswordPropertyId = 30019;
}

public abstract class UIA_EventIds
{
    public const int UIA_Text_TextChangedEventId = 20015;
}

public interface IUIAutomationCacheRequest { }

public interface IUIAutomationEventHandler
{
    void HandleAutomationEvent(IUIAutomationElement sender, int eventId);
}

public interface IUIAutomationElement
{
    int CurrentProcessId { get; }
    int CurrentControlType { get; }
    int CurrentHasKeyboardFocus { get; }
    int CurrentIsKeyboardFocusable { get; }
    int CurrentIsEnabled { get; }
    IntPtr CurrentNativeWindowHandle { get; }
    int[] GetRuntimeId();
    object GetCurrentPattern(int patternId);
    object GetCurrentPropertyValueEx(int propertyId, int ignoreDefaultValue);
}

public interface IUIAutomationElementArray
{
    int Length { get; }
    IUIAutomationElement GetElement(int index);
}

public interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();
    int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
    object GetAttributeValue(int attr);
    IUIAutomationElement GetEnclosingElement();
    string GetText(int maxLength);
    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
    void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
    IUIAutomationElementArray GetChildren();
}

public interface IUIAutomationTextRangeArray
{
    int Length { get; }
    IUIAutomationTextRange GetElement(int index);
}

public interface IUIAutomationTextPattern
{
    IUIAutomationTextRange DocumentRange { get; }
    IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);
    IUIAutomationTextRangeArray GetSelection();
}

public interface IUIAutomationTextPattern2 : IUIAutomationTextPattern
{
    IUIAutomationTextRange GetCaretRange(out int isActive);
}

public interface IUIAutomationValuePattern
{
    string CurrentValue { get; }
    int CurrentIsReadOnly { get; }
}

public interface IUIAutomationLegacyIAccessiblePattern
{
    string CurrentValue { get; }
}

public interface IUIAutomationTreeWalker
{
    IUIAutomationElement GetParentElement(IUIAutomationElement element);
    IUIAutomationElement GetFirstChildElement(IUIAutomationElement element);
    IUIAutomationElement GetLastChildElement(IUIAutomationElement element);
    IUIAutomationElement GetNextSiblingElement(IUIAutomationElement element);
}

public interface IUIAutomation
{
    int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
    IUIAutomationElement ElementFromHandle(IntPtr hwnd);
    IUIAutomationElement GetFocusedElement();
    IUIAutomationTreeWalker ControlViewWalker { get; }
    IUIAutomationTreeWalker RawViewWalker { get; }
    void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest? cacheRequest, IUIAutomationEventHandler handler);
    void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler);
    int CheckNotSupported(object value);
}

public interface IUIAutomation2 : IUIAutomation
{
    uint ConnectionTimeout { get; set; }
    uint TransactionTimeout { get; set; }
}

public interface IUIAutomation3 : IUIAutomation2 { }

public interface IUIAutomation6 : IUIAutomation3 { }

/// <summary>The CUIAutomation8 coclass; without the Windows host it is not registered.</summary>
public class CUIAutomation8Class
{
    public CUIAutomation8Class() =>
        throw new COMException("UI Automation is provided by the Windows host.", unchecked((int)0x80040154));
}
