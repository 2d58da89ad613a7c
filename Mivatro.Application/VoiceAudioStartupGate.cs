/*
 * Prepares little-endian PCM16 byte streams. The accumulator cuts appends of any size into fixed
 * even-length frames and keeps the remainder for the next append or for Drain. The gate holds back
 * the start of the audio until enough consecutive analysis windows contain real signal rather than
 * zeros or near-zero noise. It then releases the held audio in one Opened result and afterwards
 * returns every input as a passthrough copy. The gate is one-way, so once open it never closes,
 * and neither class uses any locking.
 */
using System.Buffers.Binary;

namespace Mivatro.Application;

public sealed class VoiceAudioFrameAccumulator
{
    private readonly int _frameBytes;
    private readonly List<byte> _buffer = [];

    public VoiceAudioFrameAccumulator(int frameBytes = VoiceAttemptOptions.StreamingAudioFrameBytes)
    {
        // The frame size must be even so that a frame never splits a two-byte sample.
        if (frameBytes <= 0 || (frameBytes & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameBytes));
        }

        _frameBytes = frameBytes;
    }

    public int BufferedBytes => _buffer.Count;

    /// <summary>
    /// For example, appending 10,000 bytes with 6,400-byte frames returns one frame and leaves
    /// 3,600 bytes buffered for the next call.
    /// </summary>
    public IReadOnlyList<byte[]> Append(ReadOnlyMemory<byte> pcm16)
    {
        if (pcm16.Length == 0)
        {
            return Array.Empty<byte[]>();
        }
        // Odd input is rejected before it is buffered, which keeps the buffer length even.
        if ((pcm16.Length & 1) != 0)
        {
            throw new ArgumentException("PCM16 input must have an even byte count.", nameof(pcm16));
        }

        _buffer.AddRange(pcm16.ToArray());
        return TakeFullFrames();
    }

    /// <summary>
    /// Returns the leftover partial frame, which may be shorter than the frame size and then
    /// empties the buffer, or null when nothing is buffered.
    /// </summary>
    public byte[]? Drain()
    {
        if (_buffer.Count == 0)
        {
            return null;
        }
        var frame = _buffer.ToArray();
        _buffer.Clear();
        return frame;
    }

    private IReadOnlyList<byte[]> TakeFullFrames()
    {
        if (_buffer.Count < _frameBytes)
        {
            return Array.Empty<byte[]>();
        }

        var frames = new List<byte[]>(_buffer.Count / _frameBytes);
        while (_buffer.Count >= _frameBytes)
        {
            // Frames are always cut from the front, so the order of the audio is preserved.
            frames.Add(_buffer.GetRange(0, _frameBytes).ToArray());
            _buffer.RemoveRange(0, _frameBytes);
        }
        return frames;
    }
}

public enum VoiceAudioStartupGateResultKind
{
    Gated,
    Opened,
    Passthrough,
}

public sealed record VoiceAudioStartupGateOptions
{
    public VoiceAudioStartupGateOptions(
        TimeSpan? windowDuration = null,
        double rmsThreshold = 30,
        TimeSpan? requiredDuration = null)
    {
        WindowDuration = windowDuration ?? TimeSpan.FromMilliseconds(20);
        RequiredDuration = requiredDuration ?? TimeSpan.FromMilliseconds(60);
        // The window must be positive, and the required run must span at least one window.
        if (WindowDuration <= TimeSpan.Zero || RequiredDuration < WindowDuration)
        {
            throw new ArgumentOutOfRangeException(nameof(windowDuration));
        }
        if (rmsThreshold < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rmsThreshold));
        }
        RmsThreshold = rmsThreshold;
    }

    public static VoiceAudioStartupGateOptions Default { get; } = new();

    public TimeSpan WindowDuration { get; }

    // PCM16 full-scale RMS.
    public double RmsThreshold { get; }

    public TimeSpan RequiredDuration { get; }

    internal int WindowByteCount => ByteCount(WindowDuration);

    internal int RequiredByteCount => ByteCount(RequiredDuration);

    /// <summary>
    /// With the defaults, 20 ms gives 0.02 × 32,000 = 640 bytes and 60 ms gives 1,920 bytes. An odd
    /// truncated result is rounded down to even, and anything smaller becomes 2 so a window covers
    /// at least one sample. The checked cast throws OverflowException for durations whose byte
    /// count does not fit in an int.
    /// </summary>
    private static int ByteCount(TimeSpan duration)
    {
        var bytes = checked((int)(duration.TotalSeconds * VoiceAttemptOptions.CanonicalAudioBytesPerSecond));
        bytes -= bytes % 2;
        return Math.Max(2, bytes);
    }
}

public readonly record struct VoiceAudioStartupGateResult(
    VoiceAudioStartupGateResultKind Kind,
    byte[] Pcm16,
    double NormalizedVoiceLevel)
{
    /// <summary>
    /// True only when the result carries PCM16.
    /// </summary>
    public bool HasAudio => Pcm16.Length != 0;
}

public sealed class VoiceAudioStartupGate
{
    private readonly VoiceAudioStartupGateOptions _options;
    private readonly List<byte> _analysis = [];
    private readonly List<byte> _gated = [];
    /// <summary>
    /// Counts the bytes in the current run of qualifying windows, and any non-qualifying window
    /// resets it to zero.
    /// </summary>
    private int _consecutiveNonPlaceholderBytes;
    private bool _open;

    public VoiceAudioStartupGate(VoiceAudioStartupGateOptions? options = null)
    {
        _options = options ?? VoiceAudioStartupGateOptions.Default;
    }

    public bool IsOpen => _open;

    public VoiceAudioStartupGateResult Process(ReadOnlyMemory<byte> pcm16)
    {
        // Empty input leaves all gate state untouched and reports a level of zero.
        if (pcm16.Length == 0)
        {
            return new(VoiceAudioStartupGateResultKind.Gated, Array.Empty<byte>(), 0);
        }
        if ((pcm16.Length & 1) != 0)
        {
            throw new ArgumentException("PCM16 input must have an even byte count.", nameof(pcm16));
        }
        if (_open)
        {
            // Once the gate is open, input is copied without analysis and the level comes from the
            // whole chunk.
            var copy = pcm16.ToArray();
            return new(
                VoiceAudioStartupGateResultKind.Passthrough,
                copy,
                NormalizedRms(copy));
        }

        _analysis.AddRange(pcm16.ToArray());
        var latestLevel = 0.0;
        // Only whole windows are analysed, and a shorter tail waits in the analysis buffer for the
        // next call.
        while (_analysis.Count >= _options.WindowByteCount)
        {
            var window = _analysis.GetRange(0, _options.WindowByteCount).ToArray();
            _analysis.RemoveRange(0, _options.WindowByteCount);
            var metrics = Analyze(window);
            latestLevel = metrics.NormalizedRms;

            // Qualifying windows are held in order, while a non-qualifying window discards
            // everything held so far. With the defaults, three consecutive 640-byte qualifying
            // windows reach 1,920 bytes and open the gate, but two qualifying windows followed by
            // a silent one start the count over.
            if (IsNonPlaceholder(metrics, _options.RmsThreshold))
            {
                _consecutiveNonPlaceholderBytes += window.Length;
                _gated.AddRange(window);
            }
            else
            {
                _consecutiveNonPlaceholderBytes = 0;
                _gated.Clear();
            }

            // On opening, every byte still unanalysed, including further whole windows, is
            // appended after the held run. The released audio therefore starts at the beginning of
            // the qualifying run and loses nothing after it.
            if (_consecutiveNonPlaceholderBytes >= _options.RequiredByteCount)
            {
                _open = true;
                _gated.AddRange(_analysis);
                _analysis.Clear();
                var released = _gated.ToArray();
                _gated.Clear();
                return new(VoiceAudioStartupGateResultKind.Opened, released, latestLevel);
            }
        }

        // The level reported is that of the last window analysed in this call, or zero if no whole
        // window was available.
        return new(VoiceAudioStartupGateResultKind.Gated, Array.Empty<byte>(), latestLevel);
    }

    /// <summary>
    /// A window needs at least one non-zero sample, and then any one of three tests qualifies it.
    /// For example, in a 320-sample window a single ±1 sample fails: its peak is 1, its ratio is
    /// about 0.3% and its RMS is about 0.056. Four ±1 samples pass, because they reach the 1%
    /// ratio.
    /// </summary>
    private static bool IsNonPlaceholder(AudioMetrics metrics, double threshold) =>
        metrics.Peak > 0
        && metrics.NonZeroRatio > 0
        && (metrics.Rms > threshold || metrics.Peak >= 2 || metrics.NonZeroRatio >= 0.01);

    /// <summary>
    /// RMS is returned in raw sample units from 0 to 32,768, the peak as an absolute sample value,
    /// and a zero-length span yields all zeros.
    /// </summary>
    private static AudioMetrics Analyze(ReadOnlySpan<byte> pcm16)
    {
        double energy = 0;
        var peak = 0;
        var nonZero = 0;
        var count = pcm16.Length / 2;
        for (var i = 0; i < pcm16.Length; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm16.Slice(i, 2));
            // The sample is widened to int first, because Math.Abs on a short of -32,768 would
            // throw OverflowException.
            var magnitude = Math.Abs((int)sample);
            peak = Math.Max(peak, magnitude);
            if (sample != 0)
            {
                nonZero++;
            }
            var normalized = sample / 32768d;
            energy += normalized * normalized;
        }
        return new(
            Math.Sqrt(count == 0 ? 0 : energy / count) * 32768.0,
            peak,
            count == 0 ? 0 : (double)nonZero / count);
    }

    private static double NormalizedRms(ReadOnlySpan<byte> pcm16) =>
        Analyze(pcm16).Rms / 32768.0;

    private readonly record struct AudioMetrics(double Rms, int Peak, double NonZeroRatio)
    {
        /// <summary>
        /// The normalized level is clamped to the range 0 to 1 for reporting through the result.
        /// </summary>
        internal double NormalizedRms => Math.Clamp(Rms / 32768.0, 0, 1);
    }
}
