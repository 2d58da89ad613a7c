/*
 * Turns raw capture buffers into a smoothed 0–1 microphone level. Analyze decodes each sample
 * through ReadSample and gathers RMS, peak and the share of samples above a small threshold. It
 * drops short clicks and signals below an adaptive noise gate, and maps the rest onto a compressed
 * decibel scale. The struct carries two values from one call to the next: the smoothed level and a
 * slowly tracked noise floor. Because of this it must be kept in one place and called once per
 * buffer, in order, and copies of it drift apart.
 */
using System.Buffers.Binary;

namespace Mivatro.Windows.Platform;

internal struct MicrophoneLevelSignalAnalyzer
{
    private const double AbsoluteSilenceFloorDecibels = -60.0;
    private const double AbsoluteSignalFloorDecibels = -32.0;
    private const double FullScaleDecibels = -6.0;
    private const double NoiseGateMarginDecibels = 9.0;
    private const double AttackCoefficient = 0.68;
    private const double ReleaseCoefficient = 0.18;
    private const double QuietSpeechCompressionExponent = 0.62;
    private const double ImpulseCrestFactorThreshold = 4.0;
    private const double ImpulseActiveSampleRatioThreshold = 0.08;
    private const double NoiseFloorRiseCoefficient = 0.015;
    private const double NoiseFloorFallCoefficient = 0.06;

    /// <summary>
    /// Last returned level; every exit path in Analyze moves it through Smooth, so even rejected
    /// buffers decay it gradually instead of snapping to zero.
    /// </summary>
    private double _smoothedLevel;
    /// <summary>
    /// Zero in a default struct, which Analyze treats as uninitialised; after the first
    /// UpdateNoiseFloor clamp it can never be zero again.
    /// </summary>
    private double _noiseFloorDecibels;

    public double Analyze(ReadOnlySpan<byte> buffer, int bytesRecorded, AudioSampleFormat format)
    {
        // Malformed sizes and invalid formats count as silence rather than throwing, so a bad
        // buffer only releases the meter.
        if (!format.IsStructurallyValid || bytesRecorded < format.BlockAlign || bytesRecorded > buffer.Length || bytesRecorded % format.BlockAlign != 0)
        {
            _smoothedLevel = Smooth(0.0);
            return _smoothedLevel;
        }

        if (_noiseFloorDecibels == 0.0)
        {
            _noiseFloorDecibels = -58.0;
        }

        // Counts individual samples across all interleaved channels, not frames.
        var sampleCount = bytesRecorded / format.BytesPerSample;
        var sumSquares = 0.0;
        var peak = 0.0;
        var activeSamples = 0;

        for (var offset = 0; offset < bytesRecorded; offset += format.BytesPerSample)
        {
            var sample = ReadSample(buffer[offset..], format.Encoding);
            // Catches both unknown encodings, for which ReadSample yields NaN, and non-finite
            // float samples.
            if (!double.IsFinite(sample))
            {
                _smoothedLevel = Smooth(0.0);
                return _smoothedLevel;
            }

            var absoluteSample = Math.Abs(sample);
            sumSquares += sample * sample;
            peak = Math.Max(peak, absoluteSample);
            if (absoluteSample > 0.03)
            {
                activeSamples++;
            }
        }

        var rms = Math.Sqrt(sumSquares / sampleCount);
        if (rms <= 0.0)
        {
            _smoothedLevel = Smooth(0.0);
            return _smoothedLevel;
        }

        var activeRatio = (double)activeSamples / sampleCount;
        // Crest-factor gate for clicks: with peak 0.5 and RMS 0.1 the ratio is 5, so the buffer is
        // rejected if at most 8% of samples exceed 0.03.
        if (peak / Math.Max(rms, double.Epsilon) >= ImpulseCrestFactorThreshold
            && activeRatio <= ImpulseActiveSampleRatioThreshold)
        {
            _smoothedLevel = Smooth(0.0);
            return _smoothedLevel;
        }

        var rmsDecibels = 20.0 * Math.Log10(rms);
        var peakDecibels = peak > 0.0 ? 20.0 * Math.Log10(peak) : rmsDecibels;
        // Blends mostly RMS with some peak, for example RMS 0.1 (-20 dB) and peak 0.5 (about -6
        // dB) give about -17.5 dB.
        var representativeDecibels = rmsDecibels * 0.82 + peakDecibels * ReleaseCoefficient;
        UpdateNoiseFloor(rmsDecibels);
        // Starting from the -58 dB noise floor, the floor is max(-49, -32) = -32 dB. Because the
        // noise floor is clamped at -36 dB, the gate stays between -32 and -27 dB.
        var signalFloor = Math.Max(_noiseFloorDecibels + NoiseGateMarginDecibels, AbsoluteSignalFloorDecibels);
        if (representativeDecibels < signalFloor)
        {
            _smoothedLevel = Smooth(0.0);
            return _smoothedLevel;
        }

        var normalizedLevel = NormalizedLevel(representativeDecibels, signalFloor);
        _smoothedLevel = Smooth(normalizedLevel);
        return _smoothedLevel;
    }

    private void UpdateNoiseFloor(double rmsDecibels)
    {
        // Buffers at least 9 dB above the noise floor are treated as signal and do not pull the
        // floor up.
        if (rmsDecibels >= _noiseFloorDecibels + NoiseGateMarginDecibels)
        {
            return;
        }

        // The floor rises slowly and falls four times faster, so brief background noise barely
        // lifts it and it recovers quickly when it quiets.
        var coefficient = rmsDecibels > _noiseFloorDecibels ? NoiseFloorRiseCoefficient : NoiseFloorFallCoefficient;
        _noiseFloorDecibels += (rmsDecibels - _noiseFloorDecibels) * coefficient;
        _noiseFloorDecibels = Math.Clamp(_noiseFloorDecibels, AbsoluteSilenceFloorDecibels, -36.0);
    }

    private static double NormalizedLevel(double decibels, double signalFloorDecibels)
    {
        if (decibels <= signalFloorDecibels)
        {
            return 0.0;
        }

        var range = FullScaleDecibels - signalFloorDecibels;
        if (range <= 0.0)
        {
            return 0.0;
        }

        // With a -32 dB floor the range is 26 dB, so -17.5 dB gives 0.56 linear, and the exponent
        // lifts that to about 0.70.
        var linearLevel = Math.Clamp((decibels - signalFloorDecibels) / range, 0.0, 1.0);
        return Math.Pow(linearLevel, QuietSpeechCompressionExponent);
    }

    private double Smooth(double target)
    {
        // Fast attack and slow release: moving from 0 toward 0.70 reaches about 0.48 in one call,
        // while falling covers only 18% of the gap each call.
        var coefficient = target >= _smoothedLevel ? AttackCoefficient : ReleaseCoefficient;
        return _smoothedLevel + ((target - _smoothedLevel) * coefficient);
    }

    private static double ReadSample(ReadOnlySpan<byte> sample, AudioSampleEncoding encoding) => encoding switch
    {
        AudioSampleEncoding.PcmUnsigned8 => (sample[0] - 128.0) / 128.0,
        AudioSampleEncoding.PcmSigned16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32_768.0,
        AudioSampleEncoding.PcmSigned24 => ReadInt24LittleEndian(sample) / 8_388_608.0,
        AudioSampleEncoding.PcmSigned32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2_147_483_648.0,
        AudioSampleEncoding.IeeeFloat32 => BinaryPrimitives.ReadSingleLittleEndian(sample),
        _ => double.NaN
    };

    private static int ReadInt24LittleEndian(ReadOnlySpan<byte> sample)
    {
        var value = sample[0] | (sample[1] << 8) | (sample[2] << 16);
        // Sign-extends bit 23, so bytes FF FF FF become 0x00FFFFFF and then -1.
        return (value & 0x0080_0000) == 0 ? value : value | unchecked((int)0xFF00_0000);
    }
}
