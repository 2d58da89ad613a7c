using System.IO.Pipes;
using System.Runtime.InteropServices;


using Interop.UIAutomationClient;

using Mivatro.Application;
using Mivatro.Windows.Platform;

namespace Mivatro.Windows.LearningObserver;

internal static class Program
{
    [MTAThread]
    private static int Main(string[] args)
    {
        // Exit code 2 means bad arguments: two arguments, a pipe name with the
        // "Mivatro.Learning." prefix, and a nonce as 32 hex digits with no dashes ("N" format).
        if (args.Length != 2 ||
            !Guid.TryParseExact(args[1], "N", out var nonce) ||
            !args[0].StartsWith("Mivatro.Learning.",
                StringComparison.Ordinal)) return 2;

        // Any failure after argument checks exits with 1, and a normal Exit or Cancel exits with
        // 0, so the app can tell the three outcomes apart.
        try
        {
            Run(args[0], nonce);
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    private static void Run(string name, Guid nonce)
    {
        using var stream = new NamedPipeClientStream(".", name,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        stream.ConnectAsync().GetAwaiter().GetResult();
        var pipe = new DictionaryObserverPipe(stream);
        try
        {
            // Ready carries the nonce and this process id so the app can check it is talking to
            // the helper it launched.
            pipe.SendAsync(new DictionaryObserverMessage("Ready", 1, nonce,
                Environment.ProcessId,
                default, null, null, null, null, true),
                CancellationToken.None).GetAwaiter().GetResult();
            var open = pipe.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Open must echo the same nonce and name a target, or the session is dropped before
            // any UI Automation work.
            if (open.Kind != "Open" || open.Nonce != nonce ||
                open.Target is null) throw new InvalidDataException();
            // The observer is created here, on the MTA main thread, and every later call must stay
            // on this thread.
            using var native = new NativeObserver(open);
            pipe.SendAsync(new DictionaryObserverMessage("Opened", 1, default, 0,
                open.Identity, null, null, null, null, true),
                CancellationToken.None).GetAwaiter().GetResult();
            while (true)
            {
                var message = pipe.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
                if (message.Kind is "Exit" or "Cancel") return;
                // Any other kind, a missing request, or a request for another identity ends the
                // session.
                if (message.Kind != "Read" || message.Request is null ||
                    message.Request.Identity != open.Identity)
                    throw new InvalidDataException();
                var snapshot = native.Read(message.Request);
                // The full text travels once in Text. FullText is cleared in the copied snapshot
                // so the text is not sent twice.
                pipe.SendAsync(new DictionaryObserverMessage("Snapshot", 1,
                    default, 0, open.Identity, null, null, snapshot with
                    {
                        FullText = null,
                    }, null, true) { Text = snapshot.FullText },
                    CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        finally
        {
            // The pipe is released even when a read or a protocol check throws.
            pipe.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    private sealed class NativeObserver : IDisposable
    {
        private readonly IUIAutomation3 _automation =
            (IUIAutomation3)new CUIAutomation8Class();
        private readonly DictionaryObserverMessage _open;
        private readonly int _ownerThread = Environment.CurrentManagedThreadId;
        private IUIAutomationElement? _element;
        internal NativeObserver(DictionaryObserverMessage open)
        {
            VerifyOwnerThread();
            _open = open;
        }

        internal DictionaryLearningSnapshot Read(
            DictionaryLearningReadRequest request)
        {
            VerifyOwnerThread();
            var started = WindowsDictionaryTextReader.Now;
            IUIAutomationElement? candidate = null;
            try
            {
                var target = _open.Target!;
                // A changed process start identity means the process id now belongs to a different
                // process, so the target no longer matches.
                if (WindowsDictionaryTextReader.ProcessStart(target.ProcessId) !=
                    target.ProcessStartIdentity)
                    return Unavailable(DictionaryTargetMatch.Different,
                        request,
                        started);
                // With RequireFocus, only the focused element can count as the target. Otherwise
                // the window handle from Open is used.
                candidate = _open.RequireFocus
                    ? _automation.GetFocusedElement()
                    : _automation.ElementFromHandle(
                        new IntPtr(target.WindowHandle));
                if (candidate is null)
                    return Unavailable(DictionaryTargetMatch.Unavailable,
                        request,
                        started);
                // Both the owning process and the control identity must match before the element
                // is trusted.
                if (candidate.CurrentProcessId != target.ProcessId ||
                    !string.Equals(WindowsDictionaryTextReader.Identity(
                            candidate),
                        target.ControlIdentity, StringComparison.Ordinal))
                    return Unavailable(DictionaryTargetMatch.Different,
                        request,
                        started);
                // The first match is kept for the whole session. Clearing candidate keeps the
                // finally block from releasing the kept element.
                if (_element is null)
                {
                    _element = candidate;
                    candidate = null;
                }
                else if (_automation.CompareElements(_element,
                             candidate) == 0)
                {
                    return Unavailable(DictionaryTargetMatch.Different,
                        request,
                        started);
                }

                var read = WindowsDictionaryTextReader.Read(_element, false,
                    false);
                // Focus is checked again after reading, so text read after focus moved away is not
                // reported as Current.
                if (_open.RequireFocus)
                {
                    IUIAutomationElement? focused = null;
                    try
                    {
                        focused = _automation.GetFocusedElement();
                        if (focused is null) return Unavailable(
                            DictionaryTargetMatch.Unavailable, request, started);
                        if (_automation.CompareElements(_element,
                                focused) == 0)
                            return Unavailable(DictionaryTargetMatch.Different,
                                request, started);
                    }
                    finally
                    {
                        WindowsDictionaryTextReader.Release(focused);
                    }
                }

                return new DictionaryLearningSnapshot(request,
                    DictionaryTargetMatch.Current, read.Text, read.Completeness,
                    read.Composition, started, WindowsDictionaryTextReader.Now,
                    read.Text is null, SelectionQuality: default, Sensitive: read.Sensitive);
            }
            catch (ArgumentException)
            {
                return Unavailable(DictionaryTargetMatch.Unavailable, request,
                    started);
            }
            catch (Exception e) when (e is COMException or
                                          InvalidOperationException or
                                          System.ComponentModel.
                                              Win32Exception)
            {
                // COM, state and Win32 errors keep the match as Current but mark the snapshot as
                // faulted.
                return Unavailable(DictionaryTargetMatch.Current, request,
                    started, faulted: true);
            }
            finally
            {
                WindowsDictionaryTextReader.Release(candidate);
            }
        }

        public void Dispose()
        {
            // The kept element is released before the automation object that produced it.
            VerifyOwnerThread();
            WindowsDictionaryTextReader.Release(_element);
            WindowsDictionaryTextReader.Release(_automation);
        }

        private void VerifyOwnerThread()
        {
            if (Environment.CurrentManagedThreadId != _ownerThread ||
                Thread.CurrentThread.GetApartmentState() !=
                    ApartmentState.MTA)
                throw new InvalidOperationException(
                    "Observer UIA operations must remain on their owning MTA thread.");
        }

        /// <summary>
        /// An unavailable snapshot has no text, no completeness, and unknown composition and known
        /// state. It still records the start and end times.
        /// </summary>
        internal static DictionaryLearningSnapshot Unavailable(
            DictionaryTargetMatch match, DictionaryLearningReadRequest request,
            TimeSpan started,
            bool faulted = false)
        {
            return new DictionaryLearningSnapshot(request, match, null,
                DictionaryTextCompleteness.Unknown,
                DictionaryCompositionState.Unknown, started,
                WindowsDictionaryTextReader.Now, faulted,
                DictionarySelectionQuality.Unavailable,
                DictionaryKnownState.Unknown);
        }
    }
}
