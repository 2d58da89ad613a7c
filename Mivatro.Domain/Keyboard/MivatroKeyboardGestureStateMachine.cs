/*
 * Holds up to three gesture intents in a fixed-size list that allocates nothing, and returns them
 * in a result record along with key consumption, a cleanup flag, an optional next deadline and an
 * optional candidate-ready signal. Every read, including Contains, HasIntent and the enumerator,
 * goes through the indexer. The indexer checks the index against Count, so stored slots beyond
 * Count are never exposed.
 */
namespace Mivatro.Domain.Keyboard;

/// <summary>
/// Набор из не более чем трёх намерений жеста без аллокаций.
/// </summary>
public readonly struct KeyboardGestureIntents : System.Collections.Generic.IReadOnlyList<KeyboardGestureIntent>
{
    private readonly KeyboardGestureIntent _first;
    private readonly KeyboardGestureIntent _second;
    private readonly KeyboardGestureIntent _third;

    /// <summary>
    /// Slots at or beyond count are still stored, but the indexer never returns them.
    /// </summary>
    internal KeyboardGestureIntents(
        int count,
        KeyboardGestureIntent first,
        KeyboardGestureIntent second,
        KeyboardGestureIntent third)
    {
        Count = count;
        _first = first;
        _second = second;
        _third = third;
    }

    /// <summary>
    /// Количество элементов.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Элемент по индексу без аллокаций.
    /// </summary>
    public KeyboardGestureIntent this[int index]
    {
        get
        {
            // With Count 2, index 1 returns _second, while index 2 throws even if _third holds a
            // value.
            return index switch
            {
                0 when Count > 0 => _first,
                1 when Count > 1 => _second,
                2 when Count > 2 => _third,
                _ => throw new ArgumentOutOfRangeException(nameof(index))
            };
        }
    }

    /// <summary>
    /// Проверяет наличие элемента без аллокации enumerator.
    /// </summary>
    public bool Contains(KeyboardGestureIntent intent)
    {
        // Scans through the indexer instead of an enumerator, and returns false at once when Count
        // is 0.
        for (var index = 0; index < Count; index++)
        {
            if (this[index] == intent)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returning the struct enumerator lets foreach on the concrete type run without boxing.
    /// </summary>
    public Enumerator GetEnumerator() => new(this);

    /// <summary>
    /// Calls through the interface box the struct enumerator.
    /// </summary>
    System.Collections.Generic.IEnumerator<KeyboardGestureIntent> System.Collections.Generic.IEnumerable<KeyboardGestureIntent>.GetEnumerator() =>
        GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Обход без аллокаций.
    /// </summary>
    public struct Enumerator : System.Collections.Generic.IEnumerator<KeyboardGestureIntent>
    {
        private readonly KeyboardGestureIntents _intents;
        private int _index;

        internal Enumerator(KeyboardGestureIntents intents)
        {
            _intents = intents;
            // The enumerator starts before the first element, so MoveNext must run before Current.
            _index = -1;
        }

        /// <summary>
        /// Reading before the first MoveNext passes -1, and the indexer throws.
        /// </summary>
        public readonly KeyboardGestureIntent Current => _intents[_index];

        readonly object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            // _index only advances when a next element exists, so past the end repeated MoveNext
            // calls keep returning false.
            var nextIndex = _index + 1;
            if (nextIndex >= _intents.Count)
            {
                return false;
            }

            _index = nextIndex;
            return true;
        }

        public void Reset() => _index = -1;

        public readonly void Dispose() { }
    }
}

/// <summary>
/// Результат обработки входного события.
/// </summary>
public readonly record struct GestureProcessingResult
(
    KeyboardGestureIntents Intents,
    KeyConsumption Consumption,
    bool RequiresPhysicalCleanup,
    TimeSpan? NextDeadline
)
{
    /// <summary>
    /// This property is not a positional parameter and stays null unless an init initializer sets
    /// it.
    /// </summary>
    public KeyboardGestureCandidateReady? CandidateReady { get; init; }

    /// <summary>
    /// Проверяет, содержит ли результат указанное намерение.
    /// </summary>
    public bool HasIntent(KeyboardGestureIntent intent) => Intents.Contains(intent);
}
