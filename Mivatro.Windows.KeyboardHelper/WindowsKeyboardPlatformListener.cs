using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.KeyboardHelper;

/// <summary>
/// The WH_KEYBOARD_LL hook on its own message-loop thread. Each key event is normalized and handed
/// to KeyboardHookProcessor on that thread, whose answer decides whether the key is swallowed; all
/// other calls are posted to the same thread. Off Windows, or when the hook cannot be installed,
/// StartAsync returns a failed result at once.
/// </summary>
internal sealed class WindowsKeyboardPlatformListener
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ApplyTimeout = TimeSpan.FromSeconds(2);
    private readonly nuint _selfInjectionNonce;
    private readonly KeyboardKey[] _initialKeys;
    private readonly string _fenceIdentity;
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly HashSet<KeyboardKey> _down = [];
    private LowLevelKeyboardProc? _callback;
    private KeyboardHookProcessor? _processor;
    private KeyboardLearningActivityBuffer? _learning;
    private KeyboardInputFenceMemory? _fence;
    private TaskCompletionSource<KeyboardPlatformStopResult>? _exited;
    private TaskCompletionSource? _cleanup;
    private volatile bool _running;
    private uint _threadId;
    private long _engineEpoch;

    public WindowsKeyboardPlatformListener(nuint selfInjectionNonce, KeyboardKey[] pressedKeys, string fenceIdentity)
    {
        _selfInjectionNonce = selfInjectionNonce;
        _initialKeys = pressedKeys;
        _fenceIdentity = fenceIdentity;
    }

    /// <summary>Before a successful start this counts as a barrier.</summary>
    public bool HasCleanupBarrier => _processor?.HasCleanupBarrier ?? true;

    public void SetLearningActivity(KeyboardLearningActivityBuffer? buffer) => Volatile.Write(ref _learning, buffer);

    public async Task<KeyboardPlatformStartResult> StartAsync(
        KeyboardPlatformControlSnapshot initialControl,
        IKeyboardPlatformEventSink sink,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return new KeyboardPlatformStartResult(false, EngineFailureCode.HookInstallFailed);

        var processor = new KeyboardHookProcessor(initialControl, new StampingSink(sink));
        processor.SeedPhysicalBaseline(_initialKeys);
        _down.Clear();
        _down.UnionWith(_initialKeys);
        _engineEpoch = initialControl.EngineEpoch;
        var started = new TaskCompletionSource<KeyboardPlatformStartResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            new Thread(() =>
            {
                if (OperatingSystem.IsWindows()) Run(processor, sink, initialControl.HelperInstanceGeneration, started);
            })
            {
                IsBackground = true,
                Name = "Mivatro keyboard hook"
            }.Start();
        }
        catch (OutOfMemoryException)
        {
            return new KeyboardPlatformStartResult(false, EngineFailureCode.HookThreadStartFailed);
        }

        try
        {
            return await started.Task.WaitAsync(StartTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Whoever completes first wins: a thread that installs the hook later sees this and quits.
            var timedOut = new KeyboardPlatformStartResult(false, EngineFailureCode.HookThreadStartTimedOut);
            return started.TrySetResult(timedOut) ? timedOut : await started.Task.ConfigureAwait(false);
        }
    }

    public async Task<bool> ApplyControlAsync(KeyboardPlatformControlSnapshot control, CancellationToken cancellationToken)
    {
        var applied = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(() =>
            {
                _processor!.ApplyControl(control, Now());
                _engineEpoch = control.EngineEpoch;
                applied.TrySetResult(true);
            }))
            return false;
        try
        {
            return await applied.Task.WaitAsync(ApplyTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Releases keys the hook missed (the host passes every key GetAsyncKeyState reports down), so
    /// a lost key-up cannot hold the cleanup barrier forever.
    /// </summary>
    public void ReconcilePhysicalState(KeyboardKey[] pressedKeys) => Post(() =>
    {
        var now = Now();
        foreach (var key in _down.Where(key => !pressedKeys.Contains(key)).ToArray())
        {
            _down.Remove(key);
            _processor!.Process(new NormalizedKeyboardEvent(
                key, KeyboardTransition.Up, false, KeyboardInputSourceClassification.PhysicalOrUnmarked, now));
        }
        CompleteCleanupIfClear();
    });

    /// <summary>
    /// The pipe is gone: recognition stops, and the task completes once every physical key is up,
    /// so keys swallowed on the way down are also swallowed on the way up before the hook goes.
    /// </summary>
    public Task BeginPipeDisconnectCleanup()
    {
        var cleanup = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return Post(() =>
            {
                _processor!.BeginStopping(Now());
                _cleanup = cleanup;
                CompleteCleanupIfClear();
            })
            ? cleanup.Task
            : Task.CompletedTask;
    }

    public async Task<KeyboardPlatformStopResult> StopAsync(
        long expectedEngineEpoch,
        TimeSpan cleanupTimeout,
        CancellationToken cancellationToken)
    {
        if (_exited is not { } exited) return new KeyboardPlatformStopResult(true);
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        try
        {
            return await exited.Task.WaitAsync(cleanupTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new KeyboardPlatformStopResult(false, EngineFailureCode.HookUninstallTimedOut);
        }
    }

    private static TimeSpan Now() => KeyboardMonotonicClock.Now(TimeProvider.System);

    private bool Post(Action work)
    {
        if (!_running) return false;
        _work.Enqueue(work);
        return PostThreadMessage(_threadId, WM_APP, 0, 0);
    }

    private void CompleteCleanupIfClear()
    {
        if (_cleanup is { } cleanup && !_processor!.HasPhysicalKeysDown) cleanup.TrySetResult();
    }

    [SupportedOSPlatform("windows")]
    private void Run(
        KeyboardHookProcessor processor,
        IKeyboardPlatformEventSink sink,
        long helperInstanceGeneration,
        TaskCompletionSource<KeyboardPlatformStartResult> started)
    {
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, 0, 0, 0, PM_NOREMOVE); // creates this thread's message queue
        _processor = processor;
        _callback ??= HookCallback; // kept in a field so the collector cannot take it while hooked
        var hook = SetWindowsHookEx(WH_KEYBOARD_LL, _callback, GetModuleHandle(null), 0);
        if (hook == 0)
        {
            _processor = null;
            started.TrySetResult(new KeyboardPlatformStartResult(false, EngineFailureCode.HookInstallFailed, Marshal.GetLastPInvokeError()));
            return;
        }

        var exited = new TaskCompletionSource<KeyboardPlatformStopResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _exited = exited;
        _running = true;
        if (!started.TrySetResult(new KeyboardPlatformStartResult(true)))
        {
            _running = false;
            UnhookWindowsHookEx(hook);
            _processor = null;
            return;
        }

        try
        {
            // The app reads this fence to tell its own pasted keys from the user's typing.
            _fence = KeyboardInputFenceMemory.Create(_fenceIdentity, helperInstanceGeneration);
            _fence.SetHealthy(true);
        }
        catch (IOException)
        {
            _fence = null;
        }

        try
        {
            while (true)
            {
                var timeout = processor.NextDeadline is { } deadline
                    ? (uint)Math.Clamp(Math.Ceiling((deadline - Now()).TotalMilliseconds), 0, int.MaxValue)
                    : INFINITE;
                MsgWaitForMultipleObjectsEx(0, 0, timeout, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
                // Hook callbacks run inside PeekMessage.
                while (PeekMessage(out var message, 0, 0, 0, PM_REMOVE))
                {
                    if (message.Message == WM_QUIT) return;
                }
                while (_work.TryDequeue(out var work)) work();
                if (processor.NextDeadline is { } due && Now() >= due) processor.AdvanceTo(Now());
            }
        }
        catch (Exception)
        {
            sink.ReportEngineFailure(_engineEpoch, EngineFailureCode.UnexpectedPlatformFailure);
        }
        finally
        {
            _running = false;
            var unhooked = UnhookWindowsHookEx(hook);
            var error = unhooked ? 0 : Marshal.GetLastPInvokeError();
            _fence?.SetHealthy(false);
            _fence?.Dispose();
            _fence = null;
            _cleanup?.TrySetResult();
            exited.TrySetResult(unhooked
                ? new KeyboardPlatformStopResult(true)
                : new KeyboardPlatformStopResult(false, EngineFailureCode.HookUninstallFailed, error));
        }
    }

    [SupportedOSPlatform("windows")]
    private unsafe nint HookCallback(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && _running && _processor is { } processor)
        {
            var data = *(KbdLlHookStruct*)lParam;
            var down = wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            var key = ToKey((int)data.VirtualKey);
            var injected = (data.Flags & LLKHF_INJECTED) != 0;
            var self = injected && data.ExtraInfo == _selfInjectionNonce;
            var source = self ? KeyboardInputSourceClassification.SelfInjected
                : (data.Flags & LLKHF_LOWER_IL_INJECTED) != 0 ? KeyboardInputSourceClassification.InjectedLowerIntegrity
                : injected ? KeyboardInputSourceClassification.InjectedSameOrHigherIntegrity
                : KeyboardInputSourceClassification.PhysicalOrUnmarked;
            var repeat = down && !_down.Add(key);
            if (!down) _down.Remove(key);
            var now = Now();
            _fence?.Observe(self, now.Ticks, data.Time);
            if (!self) Volatile.Read(ref _learning)?.TryWrite((int)data.VirtualKey, down, now.Ticks);
            var consumption = processor.Process(new NormalizedKeyboardEvent(
                key, down ? KeyboardTransition.Down : KeyboardTransition.Up, repeat, source, now));
            CompleteCleanupIfClear();
            if (consumption == KeyConsumption.Consume) return 1;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>Sided modifier codes become modifiers, as in KeyboardHelperHost; all else is a primary key.</summary>
    private static KeyboardKey ToKey(int virtualKey) => virtualKey switch
    {
        0xA0 => KeyboardKey.FromModifier(PhysicalModifier.LeftShift),
        0xA1 => KeyboardKey.FromModifier(PhysicalModifier.RightShift),
        0xA2 => KeyboardKey.FromModifier(PhysicalModifier.LeftCtrl),
        0xA3 => KeyboardKey.FromModifier(PhysicalModifier.RightCtrl),
        0xA4 => KeyboardKey.FromModifier(PhysicalModifier.LeftAlt),
        0xA5 => KeyboardKey.FromModifier(PhysicalModifier.RightAlt),
        _ => KeyboardKey.FromPrimary(new VirtualKeyCode(virtualKey))
    };

    /// <summary>
    /// Gives every semantic event the system monotonic time the host checks overlay-dismiss
    /// deadlines against; this listener observes on that clock already.
    /// </summary>
    private sealed class StampingSink(IKeyboardPlatformEventSink inner) : IKeyboardPlatformEventSink
    {
        public bool TryWriteSemanticEvent(in KeyboardSemanticEvent keyboardEvent) =>
            inner.TryWriteSemanticEvent(keyboardEvent with { ObservedAtSystemMonotonic = keyboardEvent.ObservedAtMonotonic });

        public bool TryWriteCaptureCandidate(in KeyboardCaptureCandidateEvent candidateEvent) =>
            inner.TryWriteCaptureCandidate(candidateEvent);

        public bool TryWriteRuntimeCandidate(in KeyboardRuntimeCandidateEvent candidate) =>
            inner.TryWriteRuntimeCandidate(candidate);

        public void ReportEngineFailure(long engineEpoch, EngineFailureCode failure) =>
            inner.ReportEngineFailure(engineEpoch, failure);
    }

    private const int WH_KEYBOARD_LL = 13;
    private const nint WM_KEYDOWN = 0x0100;
    private const nint WM_SYSKEYDOWN = 0x0104;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_APP = 0x8000;
    private const uint PM_NOREMOVE = 0;
    private const uint PM_REMOVE = 1;
    private const uint QS_ALLINPUT = 0x04FF;
    private const uint MWMO_INPUTAVAILABLE = 0x0004;
    private const uint INFINITE = 0xFFFFFFFF;
    private const uint LLKHF_LOWER_IL_INJECTED = 0x02;
    private const uint LLKHF_INJECTED = 0x10;

    private delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Window;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg message, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjectsEx(uint count, nint handles, uint milliseconds, uint wakeMask, uint flags);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
