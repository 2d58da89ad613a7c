using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Win32 clipboard calls. The clipboard is opened with a message-only window as owner, because
/// SetClipboardData fails after EmptyClipboard when the clipboard was opened without one.
/// </summary>
internal sealed class WindowsTextDeliveryClipboardNativeMethods : IWindowsTextDeliveryClipboardNativeMethods
{
    private const uint UnicodeTextFormat = 13;
    private const uint MoveableMemory = 0x0002;
    private nint _owner;

    public void Initialize()
    {
        if (_owner == 0) _owner = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, -3, 0, 0, 0);
    }

    public void Cleanup()
    {
        if (_owner != 0) DestroyWindow(_owner);
        _owner = 0;
    }

    public uint GetSequenceNumber() => GetClipboardSequenceNumber();

    public bool TryMaterializeAllFormats(int maximumBytes, out IReadOnlyList<WindowsClipboardFormatData> formats)
    {
        var result = new List<WindowsClipboardFormatData>();
        formats = result;
        if (!TryOpen()) return false;
        try
        {
            var total = 0L;
            uint format = 0;
            while (true)
            {
                var step = Next(ref format);
                if (step == WindowsClipboardFormatEnumerationStep.Complete) return true;
                if (step == WindowsClipboardFormatEnumerationStep.Failed) return false;
                // Formats held as GDI handles rather than global memory cannot be copied as bytes.
                if (format is 2 or 3 or 9 or 14 or 0x80 or 0x82 or 0x83 or 0x8E) return false;
                var data = ReadGlobal(GetClipboardData(format), maximumBytes - total);
                if (data is null) return false;
                total += data.Length;
                result.Add(new WindowsClipboardFormatData(checked((ushort)format), data));
            }
        }
        finally
        {
            Close();
        }
    }

    public bool TryOpen() => OpenClipboard(_owner);

    public void Close() => CloseClipboard();

    public bool Empty() => EmptyClipboard();

    public bool TrySetFormat(ushort format, byte[] data) => TrySet(format, data);

    public bool TrySetUnicodeText(string text)
    {
        var bytes = new byte[(text.Length + 1) * 2];
        System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
        return TrySet(UnicodeTextFormat, bytes);
    }

    public bool UnicodeTextEquals(string text)
    {
        var handle = GetClipboardData(UnicodeTextFormat);
        var pointer = handle == 0 ? 0 : GlobalLock(handle);
        if (pointer == 0) return false;
        try
        {
            var value = Marshal.PtrToStringUni(pointer, (int)Math.Min(int.MaxValue, (long)GlobalSize(handle) / 2));
            var end = value.IndexOf('\0');
            return string.Equals(end >= 0 ? value[..end] : value, text, StringComparison.Ordinal);
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    private static WindowsClipboardFormatEnumerationStep Next(ref uint format)
    {
        format = EnumClipboardFormats(format);
        if (format != 0) return WindowsClipboardFormatEnumerationStep.Item;
        return Marshal.GetLastWin32Error() == 0
            ? WindowsClipboardFormatEnumerationStep.Complete
            : WindowsClipboardFormatEnumerationStep.Failed;
    }

    private static byte[]? ReadGlobal(nint handle, long budget)
    {
        if (handle == 0) return null;
        var size = (long)GlobalSize(handle);
        if (size > budget) return null;
        var pointer = GlobalLock(handle);
        if (pointer == 0) return null;
        try
        {
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, data.Length);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    private static bool TrySet(uint format, byte[] data)
    {
        var handle = GlobalAlloc(MoveableMemory, (nuint)Math.Max(1, data.Length));
        if (handle == 0) return false;
        var pointer = GlobalLock(handle);
        if (pointer == 0)
        {
            GlobalFree(handle);
            return false;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        GlobalUnlock(handle);
        // On success the clipboard owns the memory; only a refused handle is freed here.
        if (SetClipboardData(format, handle) != 0) return true;
        GlobalFree(handle);
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint memory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
}

/// <summary>
/// Win32 input checks and SendInput. Injected keys carry the keyboard helper's self-injection
/// nonce, so the helper does not take the paste chord for the user's typing.
/// </summary>
internal sealed class WindowsTextDeliveryInputNativeMethods(Func<nuint> selfInjectionNonce) : IWindowsTextDeliveryInputNativeMethods
{
    private const uint KeyboardInputType = 1;
    private const uint KeyUpFlag = 0x0002;
    private static readonly int[] Modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C];

    public bool IsDefaultInputDesktopAvailable() => WindowsInputDesktopProbe.Instance.IsDefaultInputDesktopAvailable();

    public bool TryAreModifiersReleased(out bool released)
    {
        released = Modifiers.All(key => (GetAsyncKeyState(key) & 0x8000) == 0);
        return true;
    }

    public WindowsImeCompositionState GetImeCompositionState(nint windowHandle)
    {
        var context = ImmGetContext(windowHandle);
        // Without an input context (no IME, or a window of another thread) nothing is composing.
        if (context == 0) return WindowsImeCompositionState.Inactive;
        try
        {
            var length = ImmGetCompositionString(context, 0x0008, 0, 0);
            return length < 0 ? WindowsImeCompositionState.Unknown
                : length > 0 ? WindowsImeCompositionState.Active : WindowsImeCompositionState.Inactive;
        }
        finally
        {
            ImmReleaseContext(windowHandle, context);
        }
    }

    public uint GetClipboardSequenceNumber() => NativeClipboardSequenceNumber();

    public uint SendKeyboardInput(IReadOnlyList<WindowsKeyboardInput> inputs)
    {
        var nonce = selfInjectionNonce();
        var native = inputs.Select(input => new Input
        {
            Type = KeyboardInputType,
            Data = new InputUnion { Keyboard = new KeyboardInputData { VirtualKey = input.VirtualKey, Flags = input.KeyUp ? KeyUpFlag : 0, ExtraInfo = nonce } },
        }).ToArray();
        return SendInput((uint)native.Length, native, Marshal.SizeOf<Input>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInputData Mouse; [FieldOffset(0)] public KeyboardInputData Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData { public int X, Y; public uint MouseData, Flags, Time; public nuint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInputData { public ushort VirtualKey, ScanCode; public uint Flags, Time; public nuint ExtraInfo; }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")] private static extern uint NativeClipboardSequenceNumber();
    [DllImport("imm32.dll")] private static extern nint ImmGetContext(nint window);
    [DllImport("imm32.dll")] private static extern bool ImmReleaseContext(nint window, nint context);
    [DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW")] private static extern int ImmGetCompositionString(nint context, uint index, nint buffer, uint length);
}

/// <summary>
/// Describes the foreground window: its process, creation time, session and integrity level. A
/// target running at a higher integrity level than this process would drop the paste chord
/// (UIPI), so it is offered as copy-only.
/// </summary>
internal sealed class WindowsTextDeliveryTargetNativeMethods : IWindowsTextDeliveryTargetNativeMethods
{
    private const uint QueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public WindowsTextDeliveryTargetProbeResult CaptureForegroundTarget()
    {
        var window = GetForegroundWindow();
        if (window == 0) return WindowsTextDeliveryTargetProbeResult.Unavailable;
        var thread = GetWindowThreadProcessId(window, out var processId);
        if (thread == 0 || processId == 0) return WindowsTextDeliveryTargetProbeResult.Unavailable;
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        var focus = GetGUIThreadInfo(thread, ref info) ? info.Focus : 0;
        ProcessIdToSessionId(processId, out var session);
        string path = string.Empty;
        long created = 0;
        var integrity = 0;
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process != 0)
        {
            try
            {
                var buffer = new char[1024];
                var size = buffer.Length;
                if (QueryFullProcessImageName(process, 0, buffer, ref size)) path = new string(buffer, 0, size);
                if (GetProcessTimes(process, out var creation, out _, out _, out _)) created = creation;
                integrity = IntegrityLevel(process);
            }
            finally
            {
                CloseHandle(process);
            }
        }
        var target = new WindowsTextDeliveryNativeTarget(window, processId, created, session, integrity) { FocusWindowHandle = focus };
        var own = IntegrityLevel(GetCurrentProcess());
        var kind = integrity != 0 && own != 0 && integrity > own
            ? WindowsTextDeliveryTargetProbeKind.CopyOnly
            : WindowsTextDeliveryTargetProbeKind.Candidate;
        return new WindowsTextDeliveryTargetProbeResult(kind, target, path, FileVersion(path));
    }

    public bool WindowBelongsToProcess(nint windowHandle, uint processId) =>
        GetWindowThreadProcessId(windowHandle, out var owner) != 0 && owner == processId;

    private static Version? FileVersion(string path)
    {
        try
        {
            if (path.Length == 0) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The mandatory label's last sub-authority, e.g. 0x2000 medium or 0x3000 high; 0 when unknown.
    /// </summary>
    private static int IntegrityLevel(nint process)
    {
        if (!OpenProcessToken(process, TokenQuery, out var token)) return 0;
        try
        {
            GetTokenInformation(token, 25, 0, 0, out var length);
            if (length <= 0) return 0;
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, 25, buffer, length, out _)) return 0;
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                return count == 0 ? 0 : Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public int CaretLeft, CaretTop, CaretRight, CaretBottom;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
    [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, char[] buffer, ref int size);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int informationClass, nint buffer, int length, out int returnLength);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthorityCount(nint sid);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthority(nint sid, uint index);
}
