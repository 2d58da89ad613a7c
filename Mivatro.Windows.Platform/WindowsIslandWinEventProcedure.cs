/*
 * Callback with the Win32 WINEVENTPROC signature, as used with SetWinEventHook.
 */
namespace Mivatro.Windows.Platform;

internal delegate void WindowsIslandWinEventProcedure(nint winEventHook, uint eventType, nint windowHandle, int objectId, int childId, uint eventThread, uint eventTime);
