using System.Collections.Concurrent;
using System.Globalization;

namespace Mivatro.Windows.KeyboardHelper;

internal readonly record struct KeyboardLearningTransition(int VirtualKey, bool Down, long Timestamp);

/// <summary>
/// Carries key transitions from the hook thread to the learning writer without ever blocking the
/// hook. The queue is bounded; an overflow faults the buffer, since the held-key picture is then lost.
/// </summary>
internal sealed class KeyboardLearningActivityBuffer(Guid id)
{
    private const int Capacity = 256;
    private readonly ConcurrentQueue<KeyboardLearningTransition> _queue = new();
    private readonly List<int> _held = [];
    private int _count;
    private volatile bool _faulted;

    public Guid Id { get; } = id;

    public bool Faulted => _faulted;

    public void Seed(IEnumerable<int> virtualKeys)
    {
        foreach (var key in virtualKeys)
        {
            // Mouse buttons and the unsided Shift/Ctrl/Alt codes never come through the keyboard
            // hook, so they could never be released here.
            if (key is 0x01 or 0x02 or 0x04 or 0x05 or 0x06 or 0x10 or 0x11 or 0x12 || _held.Contains(key)) continue;
            _held.Add(key);
        }
    }

    /// <summary>Hook thread only.</summary>
    public bool TryWrite(int virtualKey, bool down, long timestamp)
    {
        if (_faulted) return false;
        if (Interlocked.Increment(ref _count) > Capacity)
        {
            _faulted = true;
            return false;
        }
        _queue.Enqueue(new KeyboardLearningTransition(virtualKey, down, timestamp));
        return true;
    }

    public bool TryRead(out KeyboardLearningTransition transition)
    {
        if (!_queue.TryDequeue(out transition)) return false;
        Interlocked.Decrement(ref _count);
        return true;
    }

    /// <summary>
    /// The held keys in press order after the transition (virtual-key codes, decimal), or null when
    /// it changed nothing: a repeat, or the release of a key not known to be held.
    /// </summary>
    public string[]? Apply(KeyboardLearningTransition transition)
    {
        if (transition.Down == _held.Contains(transition.VirtualKey)) return null;
        if (transition.Down) _held.Add(transition.VirtualKey);
        else _held.Remove(transition.VirtualKey);
        return _held.Select(key => key.ToString(CultureInfo.InvariantCulture)).ToArray();
    }
}
