/*
 * Temporarily replaces the clipboard with an operation's delivery text and can later put the
 * earlier contents back, using the clipboard sequence number to detect whether anything else
 * changed the clipboard in between. Prepare snapshots every format, empties the clipboard, then
 * writes and verifies Unicode text. It hands out a lease whose GUID is tied to per-identity state
 * in a concurrent dictionary. Restore writes the snapshot back only while the sequence still
 * equals the one recorded right after that write. CopyCanonical and CopyUserText write text
 * outright; CopyUserText first drops every tracked operation. Each successful open is closed in a
 * finally block, and snapshot bytes are zeroed whenever they are discarded.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed class WindowsTextDeliveryClipboardService : IWindowsTextDeliveryClipboardService
{
    /// <summary>
    /// Byte limit handed to TryMaterializeAllFormats when taking a snapshot: 16 * 1024 * 1024 =
    /// 16,777,216.
    /// </summary>
    internal const int MaximumSnapshotBytes = 16 * 1024 * 1024;

    private readonly IWindowsTextDeliveryClipboardNativeMethods _nativeMethods;
    private readonly TimeProvider _timeProvider;
    private readonly ITextDeliveryDiagnostics _diagnostics;
    /// <summary>
    /// Per-operation state: Prepare and CopyCanonical add entries, and Release, Cleanup,
    /// RemoveOldOperations and CopyUserText remove them.
    /// </summary>
    private readonly ConcurrentDictionary<TextDeliveryIdentity, ClipboardOperationState> _operations = new();

    internal WindowsTextDeliveryClipboardService(
        IWindowsTextDeliveryClipboardNativeMethods nativeMethods,
        TimeProvider timeProvider,
        ITextDeliveryDiagnostics? diagnostics = null)
    {
        _nativeMethods = nativeMethods;
        _timeProvider = timeProvider;
        // A no-op diagnostics sink stands in for null, so Record can always pass _diagnostics on.
        _diagnostics = diagnostics ?? new NullTextDeliveryDiagnostics();
    }

    public void Initialize() => _nativeMethods.Initialize();

    public void Cleanup()
    {
        // Every snapshot is zeroed before the map is cleared, so no clipboard bytes stay reachable
        // after native cleanup.
        foreach (var operation in _operations.Values)
        {
            operation.ClearSnapshot();
        }

        _operations.Clear();
        _nativeMethods.Cleanup();
    }

    public TextDeliveryClipboardPreparationResult Prepare(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        CancellationToken cancellationToken)
        => Prepare(context, target, () => true, cancellationToken);

    public TextDeliveryClipboardPreparationResult Prepare(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        Func<bool> tryBeginMutation,
        CancellationToken cancellationToken)
    {
        // The clipboard is read, emptied and rewritten in a fixed order. The sequence number is
        // read before and after the snapshot, and again once the clipboard is open, so any outside
        // change in between aborts with Unavailable.
        ArgumentNullException.ThrowIfNull(tryBeginMutation);

        // Uses the target deadline, not the overall one. A NUL inside the canonical text is
        // refused before anything is touched.
        if (!CanMutateTarget(context, cancellationToken)
            || context.CanonicalText.IndexOf('\0') >= 0)
        {
            Record(context, "clipboard-prepare", "failed", "precondition");
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        // State for every other identity is dropped and its snapshot zeroed before this operation
        // begins.
        RemoveOldOperations(context.Identity);
        var original = _nativeMethods.GetSequenceNumber();
        // Zero is treated as "no usable sequence" everywhere in this class.
        if (original == 0)
        {
            Record(context, "clipboard-prepare", "failed", "sequence-zero");
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        var snapshotAvailable = _nativeMethods.TryMaterializeAllFormats(
            MaximumSnapshotBytes,
            out var formats);
        // A failed snapshot does not stop preparation. Partial data is zeroed, the state gets an
        // empty snapshot, and the lease is built with snapshotAvailable false.
        if (!snapshotAvailable)
        {
            ClearFormats(formats);
        }

        // Compared with original below; a difference means the clipboard changed while it was
        // being snapshotted.
        var expected = _nativeMethods.GetSequenceNumber();
        // If admission is refused, the formats are zeroed and no state is stored, so nothing later
        // refers to this attempt.
        if (!tryBeginMutation())
        {
            ClearFormats(formats);
            Record(context, "clipboard-prepare", "failed", "mutation-admission");
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        // State is stored before the sequence check, so on a mismatch a lost-ownership entry
        // remains. CopyCanonical's GetOrAdd then finds it and refuses.
        var operation = new ClipboardOperationState(context.Identity, expected, snapshotAvailable ? formats : []);
        _operations[context.Identity] = operation;
        if (expected == 0 || expected != original)
        {
            operation.MarkOwnershipLost();
            operation.ClearSnapshot();
            Record(context, "clipboard-prepare", "failed", "sequence-changed", original, expected, expected);
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        // On an open failure the snapshot is dropped but ownership is not marked lost. The
        // clipboard is unchanged and still at the expected sequence.
        if (!TryOpenWithDeadline(context, useTargetDeadline: true, cancellationToken))
        {
            operation.ClearSnapshot();
            Record(context, "clipboard-prepare", "failed", "open-clipboard", original, expected, expected);
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        var prepared = false;
        try
        {
            // Re-read after opening, because another writer could have changed the clipboard
            // between the earlier read and the open.
            var latest = _nativeMethods.GetSequenceNumber();
            if (!CanMutateTarget(context, cancellationToken) || latest != expected)
            {
                operation.MarkOwnershipLost();
                operation.ClearSnapshot();
                Record(context, "clipboard-prepare", "failed", latest == expected ? "lifecycle" : "sequence-changed", original, latest, expected);
                return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
            }

            // DeliveryText wins when present; otherwise the canonical text is written.
            var deliveryText = context.DeliveryText ?? context.CanonicalText;
            var emptied = _nativeMethods.Empty();
            var unicodeSet = emptied && _nativeMethods.TrySetUnicodeText(deliveryText);
            var unicodeVerified = unicodeSet && _nativeMethods.UnicodeTextEquals(deliveryText);
            // A failed write may leave the clipboard already emptied or partly written. The new
            // sequence becomes the expected one, so a later CopyCanonical can still overwrite it;
            // a zero sequence instead marks ownership lost.
            if (!emptied || !unicodeSet || !unicodeVerified)
            {
                var afterFailure = _nativeMethods.GetSequenceNumber();
                if (afterFailure == 0)
                {
                    operation.MarkOwnershipLost();
                }
                else
                {
                    operation.SetExpectedSequence(afterFailure);
                }

                operation.ClearSnapshot();
                Record(
                    context,
                    "clipboard-prepare",
                    "failed",
                    !emptied ? "empty" : !unicodeSet ? "set-unicode" : "verify-unicode",
                    original,
                    expectedSequence: expected);
                return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
            }

            prepared = true;
        }
        finally
        {
            // Runs on every path out of the try, including the early return above.
            _nativeMethods.Close();
        }

        // Read after closing; this becomes the temporary sequence that Restore requires the
        // clipboard to still carry.
        var temporary = _nativeMethods.GetSequenceNumber();
        if (!prepared || temporary == 0)
        {
            Record(context, "clipboard-prepare", "failed", temporary == 0 ? "sequence-zero" : "mutation-not-prepared", original, temporary, expected, temporary);
            return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Unavailable, null);
        }

        // A fresh GUID per lease, so only this lease matches the state through MatchesLease.
        var lease = new TextDeliveryClipboardLease(
            Guid.NewGuid(),
            context.DeliveryText ?? context.CanonicalText,
            snapshotAvailable);
        // Sets both the temporary and the expected sequence to the post-write value.
        operation.SetTemporaryClipboard(lease.Handle, temporary);
        Record(
            context,
            "clipboard-prepare",
            "prepared",
            snapshotAvailable ? null : "snapshot-unavailable-text-only-lease",
            original,
            temporary,
            temporary,
            temporary);
        return new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Prepared, lease);
    }

    /// <summary>
    /// Uses the overall deadline, and needs a restorable lease whose handle matches the stored
    /// state and a non-zero temporary sequence.
    /// </summary>
    public bool Restore(
        TextDeliveryOperationContext context,
        TextDeliveryClipboardLease clipboard,
        CancellationToken cancellationToken)
    {
        if (!CanMutateOverall(context, cancellationToken)
            || !clipboard.CanRestore
            || !_operations.TryGetValue(context.Identity, out var operation)
            || !operation.MatchesLease(clipboard.Handle)
            || operation.TemporarySequence == 0)
        {
            Record(context, "clipboard-restore", "failed", "precondition");
            return false;
        }

        var current = _nativeMethods.GetSequenceNumber();
        // Any change since Prepare means another writer owns the clipboard. It is left alone,
        // ownership is marked lost and the snapshot zeroed. Example: temporary 41, current 42 →
        // fail.
        if (current != operation.TemporarySequence)
        {
            operation.MarkOwnershipLost();
            operation.ClearSnapshot();
            Record(context, "clipboard-restore", "failed", "sequence-changed", null, current, operation.TemporarySequence, operation.TemporarySequence);
            return false;
        }

        // The state and snapshot are kept on an open failure, so a later call can still try to
        // restore.
        if (!TryOpenWithDeadline(context, useTargetDeadline: false, cancellationToken))
        {
            Record(context, "clipboard-restore", "failed", "open-clipboard", expectedSequence: operation.TemporarySequence, temporarySequence: operation.TemporarySequence);
            return false;
        }

        bool restored;
        try
        {
            if (!CanMutateOverall(context, cancellationToken)
                || _nativeMethods.GetSequenceNumber() != operation.TemporarySequence)
            {
                operation.MarkOwnershipLost();
                operation.ClearSnapshot();
                Record(context, "clipboard-restore", "failed", "lifecycle-or-sequence", expectedSequence: operation.TemporarySequence, temporarySequence: operation.TemporarySequence);
                return false;
            }

            // The clipboard may have been modified even when this returns false; the sequence
            // bookkeeping below runs either way.
            restored = TryRestoreInsideOpenClipboard(operation, context.CanonicalText);
        }
        finally
        {
            _nativeMethods.Close();
        }

        var sequenceAfter = _nativeMethods.GetSequenceNumber();
        if (sequenceAfter == 0)
        {
            operation.MarkOwnershipLost();
            operation.ClearSnapshot();
            Record(context, "clipboard-restore", "failed", "sequence-zero", null, sequenceAfter, operation.TemporarySequence, operation.TemporarySequence);
            return false;
        }

        // Clears the temporary sequence, so a second Restore fails its precondition and
        // TryGetTemporarySequence returns false. The snapshot is zeroed whether or not the restore
        // worked.
        operation.SetRestoredSequence(sequenceAfter);
        operation.ClearSnapshot();
        Record(context, "clipboard-restore", restored ? "restored" : "restore-failed", null, null, sequenceAfter, sequenceAfter);
        return restored;
    }

    /// <summary>
    /// Writes the canonical text outright. If no state exists, GetOrAdd creates one whose expected
    /// sequence is the current one and whose snapshot is empty. Refuses once ownership of the
    /// identity was marked lost.
    /// </summary>
    public bool CopyCanonical(TextDeliveryOperationContext context, CancellationToken cancellationToken)
    {
        if (!CanMutateOverall(context, cancellationToken)
            || context.CanonicalText.IndexOf('\0') >= 0)
        {
            Record(context, "clipboard-copy", "failed", "precondition");
            return false;
        }

        var operation = _operations.GetOrAdd(context.Identity, identity =>
            new ClipboardOperationState(
                identity,
                _nativeMethods.GetSequenceNumber(),
                []));
        // Captured before the checks so the diagnostic reports the value that was tested.
        var expected = operation.ExpectedSequence;
        if (operation.OwnershipLost
            || operation.ExpectedSequence == 0
            || !TryOpenWithDeadline(context, useTargetDeadline: false, cancellationToken))
        {
            Record(context, "clipboard-copy", "failed", operation.OwnershipLost ? "ownership-lost" : expected == 0 ? "sequence-zero" : "open-clipboard", expectedSequence: expected);
            return false;
        }

        var setText = false;
        try
        {
            var current = _nativeMethods.GetSequenceNumber();
            // Re-checked after opening, as in Prepare, to catch a writer that slipped in before
            // the open.
            if (!CanMutateOverall(context, cancellationToken)
                || current != operation.ExpectedSequence)
            {
                operation.MarkOwnershipLost();
                operation.ClearSnapshot();
                Record(context, "clipboard-copy", "failed", current == operation.ExpectedSequence ? "lifecycle" : "sequence-changed", null, current, operation.ExpectedSequence);
                return false;
            }

            var emptied = _nativeMethods.Empty();
            var unicodeSet = emptied && _nativeMethods.TrySetUnicodeText(context.CanonicalText);
            var unicodeVerified = unicodeSet && _nativeMethods.UnicodeTextEquals(context.CanonicalText);
            setText = emptied && unicodeSet && unicodeVerified;
            // On failure the state's expected sequence is left as it was; only a diagnostic is
            // written.
            if (!setText)
            {
                Record(
                    context,
                    "clipboard-copy",
                    "failed",
                    !emptied ? "empty" : !unicodeSet ? "set-unicode" : "verify-unicode",
                    expectedSequence: operation.ExpectedSequence);
            }
        }
        finally
        {
            _nativeMethods.Close();
        }

        var sequenceAfter = _nativeMethods.GetSequenceNumber();
        if (!setText || sequenceAfter == 0)
        {
            // Write failures were already recorded inside the try, so only the zero-sequence case
            // is recorded here.
            if (setText)
            {
                Record(context, "clipboard-copy", "failed", "sequence-zero", null, sequenceAfter, operation.ExpectedSequence);
            }

            return false;
        }

        // As in Restore: the new sequence becomes expected and the temporary one is cleared, so
        // any outstanding lease can no longer restore.
        operation.SetRestoredSequence(sequenceAfter);
        operation.ClearSnapshot();
        Record(context, "clipboard-copy", "copied", null, null, sequenceAfter, sequenceAfter);
        return true;
    }

    /// <summary>
    /// The deadline is in raw timestamp ticks, with timestampFrequency ticks per second. Empty
    /// text, NUL characters, a negative deadline, a non-positive frequency or an already cancelled
    /// token fail at once, before any tracked operation is touched.
    /// </summary>
    public HistoryClipboardMutationResult CopyUserText(
        string text,
        long deadlineTimestamp,
        long timestampFrequency,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0
            || text.IndexOf('\0') >= 0
            || deadlineTimestamp < 0
            || timestampFrequency <= 0
            || cancellationToken.IsCancellationRequested)
        {
            return HistoryClipboardMutationResult.Failed;
        }

        var relinquished = new List<TextDeliveryIdentity>(_operations.Count);
        // Every tracked operation is given up before the copy is attempted, and stays given up
        // even if the copy fails. TryRemove keeps two concurrent callers from both reporting the
        // same identity.
        foreach (var (identity, state) in _operations)
        {
            if (!_operations.TryRemove(identity, out _))
            {
                continue;
            }

            state.MarkOwnershipLost();
            state.ClearSnapshot();
            relinquished.Add(identity);
        }

        if (!TryOpenUntil(deadlineTimestamp, timestampFrequency, cancellationToken))
        {
            return new HistoryClipboardMutationResult(false, relinquished);
        }

        bool copied;
        try
        {
            // Short-circuits at the first failing step. Cancellation is checked again after the
            // open succeeds.
            copied = !cancellationToken.IsCancellationRequested
                && _nativeMethods.Empty()
                && _nativeMethods.TrySetUnicodeText(text)
                && _nativeMethods.UnicodeTextEquals(text);
        }
        finally
        {
            _nativeMethods.Close();
        }

        return new HistoryClipboardMutationResult(copied, relinquished);
    }

    /// <summary>
    /// Yields false with sequence 0 when there is no state, the lease does not match, or the
    /// temporary sequence was already cleared by Restore or CopyCanonical. The out value is
    /// assigned inside the condition.
    /// </summary>
    public bool TryGetTemporarySequence(
        TextDeliveryIdentity identity,
        TextDeliveryClipboardLease clipboard,
        out uint sequence)
    {
        sequence = 0;
        return _operations.TryGetValue(identity, out var operation)
            && operation.MatchesLease(clipboard.Handle)
            && (sequence = operation.TemporarySequence) != 0;
    }

    /// <summary>
    /// Removes and zeros the state without touching the clipboard.
    /// </summary>
    public void Release(TextDeliveryIdentity identity)
    {
        if (_operations.TryRemove(identity, out var operation))
        {
            operation.ClearSnapshot();
        }
    }

    /// <summary>
    /// The caller must already hold the clipboard open. Formats are written back in snapshot order.
    /// On the first failure the clipboard is emptied again and the canonical text written as a
    /// fallback, but false is still returned. An empty snapshot leaves an emptied clipboard and
    /// returns true.
    /// </summary>
    private bool TryRestoreInsideOpenClipboard(
        ClipboardOperationState state,
        string canonicalText)
    {
        if (!_nativeMethods.Empty())
        {
            return false;
        }

        foreach (var format in state.Snapshot)
        {
            if (!_nativeMethods.TrySetFormat(format.Format, format.Data))
            {
                _ = _nativeMethods.Empty();
                _ = _nativeMethods.TrySetUnicodeText(canonicalText);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Retries the open with sleeps of 2, 4, 8, 16, then 20, 20… ms. It gives up once the remaining
    /// time is no longer than the next sleep, rather than sleeping past the deadline. Example: 10
    /// ms left with delay 16 → false.
    /// </summary>
    private bool TryOpenWithDeadline(
        TextDeliveryOperationContext context,
        bool useTargetDeadline,
        CancellationToken cancellationToken)
    {
        var delay = 2;
        while (CanMutate(context, useTargetDeadline, cancellationToken))
        {
            if (_nativeMethods.TryOpen())
            {
                return true;
            }

            var remaining = Remaining(context, useTargetDeadline);
            if (remaining <= TimeSpan.FromMilliseconds(delay))
            {
                return false;
            }

            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 20);
        }

        return false;
    }

    /// <summary>
    /// Same backoff, against a raw timestamp deadline. Remaining milliseconds = ticks × 1000 /
    /// frequency. Example: 50,000 ticks at 10,000,000 per second = 5 ms, so with delay 8 it stops.
    /// </summary>
    private bool TryOpenUntil(
        long deadlineTimestamp,
        long timestampFrequency,
        CancellationToken cancellationToken)
    {
        var delay = 2;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (_nativeMethods.TryOpen())
            {
                return true;
            }

            var remainingTicks = deadlineTimestamp - _timeProvider.GetTimestamp();
            var remainingMilliseconds = remainingTicks <= 0
                ? 0
                : remainingTicks * 1000d / timestampFrequency;
            if (remainingMilliseconds <= delay)
            {
                return false;
            }

            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 20);
        }

        return false;
    }

    private bool CanMutateTarget(TextDeliveryOperationContext context, CancellationToken cancellationToken)
        => CanMutate(context, useTargetDeadline: true, cancellationToken);

    private bool CanMutateOverall(TextDeliveryOperationContext context, CancellationToken cancellationToken)
        => CanMutate(context, useTargetDeadline: false, cancellationToken);

    private bool CanMutate(
        TextDeliveryOperationContext context,
        bool useTargetDeadline,
        CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested
            && Remaining(context, useTargetDeadline) > TimeSpan.Zero;

    /// <summary>
    /// Divides the tick difference by the context's frequency to get seconds, and clamps a passed
    /// deadline to zero. Example: 3,000,000 ticks at 10,000,000 per second → 0.3 s.
    /// </summary>
    private TimeSpan Remaining(TextDeliveryOperationContext context, bool useTargetDeadline)
    {
        var deadline = useTargetDeadline
            ? context.TargetDeadlineTimestamp
            : context.DeadlineTimestamp;
        var ticks = deadline - _timeProvider.GetTimestamp();
        return ticks <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(ticks / (double)context.TimestampFrequency);
    }

    /// <summary>
    /// Many callers pass the optional sequences by position, in the order before, after, expected,
    /// temporary.
    /// </summary>
    private void Record(
        TextDeliveryOperationContext context,
        string stage,
        string result,
        string? reason = null,
        uint? sequenceBefore = null,
        uint? sequenceAfter = null,
        uint? expectedSequence = null,
        uint? temporarySequence = null)
    {
        WindowsTextDeliveryDiagnosticRecorder.Record(
            _diagnostics,
            _timeProvider,
            context,
            stage,
            result,
            reason,
            sequenceBefore,
            sequenceAfter,
            expectedSequence,
            temporarySequence);
    }

    /// <summary>
    /// Zeroes snapshot bytes that will not be kept in any state.
    /// </summary>
    private static void ClearFormats(IEnumerable<WindowsClipboardFormatData> formats)
    {
        foreach (var format in formats)
        {
            CryptographicOperations.ZeroMemory(format.Data);
        }
    }

    /// <summary>
    /// A ConcurrentDictionary may be enumerated while entries are removed. Only a successful
    /// TryRemove zeros a snapshot, so two callers never clear the same entry here.
    /// </summary>
    private void RemoveOldOperations(TextDeliveryIdentity current)
    {
        foreach (var (identity, state) in _operations)
        {
            if (identity == current)
            {
                continue;
            }

            if (_operations.TryRemove(identity, out _))
            {
                state.ClearSnapshot();
            }
        }
    }

    /// <summary>
    /// Per-identity clipboard bookkeeping. Sequence numbers and the lost flag are read and written
    /// through Volatile; the lost flag is set only, never reset.
    /// </summary>
    private sealed class ClipboardOperationState
    {
        private int _ownershipLost;
        private uint _expectedSequence;
        private uint _temporarySequence;
        private Guid _leaseHandle;

        internal ClipboardOperationState(
            TextDeliveryIdentity identity,
            uint expectedSequence,
            IReadOnlyList<WindowsClipboardFormatData> snapshot)
        {
            Identity = identity;
            _expectedSequence = expectedSequence;
            Snapshot = snapshot;
        }

        internal TextDeliveryIdentity Identity { get; }

        internal uint ExpectedSequence => Volatile.Read(in _expectedSequence);

        internal bool OwnershipLost => Volatile.Read(in _ownershipLost) != 0;

        internal IReadOnlyList<WindowsClipboardFormatData> Snapshot { get; private set; }

        internal uint TemporarySequence => Volatile.Read(in _temporarySequence);

        /// <summary>
        /// Zeros the arrays in place, then swaps in an empty list, so repeated calls have nothing
        /// left to clear.
        /// </summary>
        internal void ClearSnapshot()
        {
            foreach (var format in Snapshot)
            {
                CryptographicOperations.ZeroMemory(format.Data);
            }

            Snapshot = [];
        }

        internal void MarkOwnershipLost() => Volatile.Write(ref _ownershipLost, 1);

        /// <summary>
        /// Guid.Empty never matches, so a state that never received a lease cannot be matched by a
        /// default handle.
        /// </summary>
        internal bool MatchesLease(Guid handle) => handle != Guid.Empty && _leaseHandle == handle;

        /// <summary>
        /// Clearing the temporary sequence ends restore eligibility; the new sequence becomes the
        /// baseline for later copies.
        /// </summary>
        internal void SetRestoredSequence(uint sequence)
        {
            Volatile.Write(ref _temporarySequence, 0);
            Volatile.Write(ref _expectedSequence, sequence);
        }

        internal void SetExpectedSequence(uint sequence)
            => Volatile.Write(ref _expectedSequence, sequence);

        /// <summary>
        /// Expected is set equal to temporary, so a CopyCanonical after Prepare compares against
        /// the temporary clipboard's sequence.
        /// </summary>
        internal void SetTemporaryClipboard(Guid leaseHandle, uint sequence)
        {
            _leaseHandle = leaseHandle;
            Volatile.Write(ref _temporarySequence, sequence);
            Volatile.Write(ref _expectedSequence, sequence);
        }
    }
}
