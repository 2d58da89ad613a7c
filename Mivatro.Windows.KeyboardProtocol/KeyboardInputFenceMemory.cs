/*
 * Shares a 48-byte named memory region holding keyboard input counters, a health flag and a
 * generation, using a sequence counter that lets readers detect torn reads. One process calls
 * Create and then Observe and SetHealthy, and others attach with Open using the same identity and
 * call Read. Writers make the sequence odd before a change and even after it, and Read retries
 * while it sees an odd or changed value.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Mivatro.Windows.KeyboardProtocol;

[SupportedOSPlatform("windows")]
public sealed class KeyboardInputFenceMemory : IDisposable
{
    /// <summary>
    /// Layout: sequence int at 0, external count at 8, self count at 16, ticks at 24, native time
    /// at 32, healthy flag at 36, and generation at 40 through 47.
    /// </summary>
    private const int Capacity = 48;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedFile _map;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor _view;
    /// <summary>
    /// The sequence and both counters start from this instance's fields and are never read back
    /// from the map.
    /// </summary>
    private int _sequence;
    private long _external;
    private long _self;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo value);

    private KeyboardInputFenceMemory(System.IO.MemoryMappedFiles.MemoryMappedFile map)
    {
        _map = map;
        _view = map.CreateViewAccessor(0, Capacity, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
    }
    public static KeyboardInputFenceMemory Create(string identity, long generation)
    {
        var result = new KeyboardInputFenceMemory(System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(@"Local\" + identity + "-input-fence", Capacity));
        result._view.Write(40, generation);
        return result;
    }
    public static KeyboardInputFenceMemory Open(string identity)
    {
        return new KeyboardInputFenceMemory(System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(@"Local\" + identity + "-input-fence", System.IO.MemoryMappedFiles.MemoryMappedFileRights.ReadWrite));
    }
    public void SetHealthy(bool value)
    {
        BeginWrite(); _view.Write(36, value ? 1 : 0); EndWrite();
    }
    public void Observe(bool selfInjected, long observedAtTicks, uint nativeTime)
    {
        BeginWrite();
        if (selfInjected) { _view.Write(16, ++_self); _view.Write(24, observedAtTicks); _view.Write(32, nativeTime); }
        else _view.Write(8, ++_external);
        EndWrite();
    }
    public KeyboardInputFenceSnapshot? Read()
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // An odd sequence means a write is in progress, so this attempt is skipped.
            int first = _view.ReadInt32(0); Thread.MemoryBarrier();
            if ((first & 1) != 0) continue;
            var healthy = _view.ReadInt32(36) == 1;
            var generation = _view.ReadInt64(40);
            var external = _view.ReadInt64(8);
            var self = _view.ReadInt64(16);
            var observed = _view.ReadInt64(24);
            var nativeTime = _view.ReadUInt32(32);
            // Size 8 is the byte size of the two uint fields.
            var current = new LastInputInfo { Size = 8 };
            var hasCurrent = GetLastInputInfo(ref current);
            Thread.MemoryBarrier();
            // A changed sequence means a write overlapped the reads, so the values are discarded.
            if (first != _view.ReadInt32(0)) continue;
            return healthy && hasCurrent
                ? new KeyboardInputFenceSnapshot(generation, external, self, observed, nativeTime, current.Time)
                : null;
        }
        // Null after four unsettled attempts.
        return null;
    }
    private void BeginWrite()
    {
        _view.Write(0, ++_sequence); Thread.MemoryBarrier();
    }

    private void EndWrite()
    {
        Thread.MemoryBarrier(); _view.Write(0, ++_sequence);
    }
    public void Dispose()
    {
        _view.Dispose();
        _map.Dispose();
    }
}
