using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Platform;

public sealed class AudioLevelTests
{
    /// <summary>
    /// Each sample is half scale: 192 is 64 above the 8-bit midpoint of 128, 0xC000 is -16384,
    /// 0xC00000 is -2^22, 0x40000000 is 2^30, and 0x3F000000 is float 0.5.
    /// </summary>
    [Theory]
    [InlineData((int)AudioSampleEncoding.PcmUnsigned8, new byte[] { 192 })]
    [InlineData((int)AudioSampleEncoding.PcmSigned16, new byte[] { 0x00, 0xC0 })]
    [InlineData((int)AudioSampleEncoding.PcmSigned24, new byte[] { 0x00, 0x00, 0xC0 })]
    [InlineData((int)AudioSampleEncoding.PcmSigned32, new byte[] { 0x00, 0x00, 0x00, 0x40 })]
    [InlineData((int)AudioSampleEncoding.IeeeFloat32, new byte[] { 0x00, 0x00, 0x00, 0x3F })]
    public void EveryEncodingReadsAHalfScaleSampleAsTheSameLevel(int encoding, byte[] sample)
    {
        var accumulator = new AudioFrameAccumulator();

        Assert.Equal(AudioFrameObservation.Valid, accumulator.Observe(sample, sample.Length, new AudioSampleFormat((AudioSampleEncoding)encoding, 1, sample.Length)));
        // Half scale maps to coarse level 7; later in this file near full scale gives 14 and 0.707
        // gives 10.
        Assert.Equal(7, accumulator.GetCoarseLevel());
    }

    [Fact]
    public void OnlyWholeFiniteFramesCountTowardTheLevel()
    {
        var stereo16 = new AudioSampleFormat(AudioSampleEncoding.PcmSigned16, 2, 4);
        var accumulator = new AudioFrameAccumulator();
        // Asking for a level before any valid frame throws.
        Assert.Throws<InvalidOperationException>(() => accumulator.GetCoarseLevel());
        // A BlockAlign of 3 cannot hold two 16-bit channels, so the format is refused outright.
        Assert.Equal(AudioFrameObservation.InvalidStructure, accumulator.Observe(new byte[4], 4, stereo16 with { BlockAlign = 3 }));
        // A byte count of zero is reported as Empty, not as a frame.
        Assert.Equal(AudioFrameObservation.Empty, accumulator.Observe(new byte[4], 0, stereo16));

        // 0x7FFF in both channels is a near full-scale stereo frame.
        Assert.Equal(AudioFrameObservation.Valid, accumulator.Observe(new byte[] { 0xFF, 0x7F, 0xFF, 0x7F }, 4, stereo16));
        // 6 bytes is one and a half 4-byte frames, so the whole buffer is refused.
        Assert.Equal(AudioFrameObservation.Malformed, accumulator.Observe(new byte[6], 6, stereo16));
        var nan = BitConverter.GetBytes(float.NaN);
        Assert.Equal(AudioFrameObservation.Malformed, accumulator.Observe(nan, 4, new AudioSampleFormat(AudioSampleEncoding.IeeeFloat32, 1, 4)));
        // Only the full-scale frame was counted, because the malformed and NaN buffers did not
        // touch the level.
        Assert.Equal(14, accumulator.GetCoarseLevel());

        // A silent frame joins the running RMS: half the energy gives 0.707 of full scale.
        Assert.Equal(AudioFrameObservation.Valid, accumulator.Observe(new byte[4], 4, stereo16));
        Assert.Equal(10, accumulator.GetCoarseLevel());
    }

    [Fact]
    public void TheMeterRisesFastForSpeechDecaysSlowlyAndIgnoresAClick()
    {
        var mono16 = new AudioSampleFormat(AudioSampleEncoding.PcmSigned16, 1, 2);
        var tone = new byte[960];
        // 480 samples alternating +8192 and -8192, a quarter of 16-bit full scale.
        for (var i = 0; i < tone.Length; i += 2) BitConverter.TryWriteBytes(tone.AsSpan(i), (short)(i % 4 == 0 ? 8192 : -8192));
        var meter = new MicrophoneLevelSignalAnalyzer();

        // The meter jumps to about 0.57 on the first buffer and 0.77 on the second, then falls
        // only to about 0.62 after a silent buffer.
        var first = meter.Analyze(tone, tone.Length, mono16);
        var second = meter.Analyze(tone, tone.Length, mono16);
        var afterSilence = meter.Analyze(new byte[960], 960, mono16);
        Assert.InRange(first, 0.55, 0.6);
        Assert.InRange(second, 0.75, 0.78);
        Assert.InRange(afterSilence, 0.6, 0.65);

        // One full-scale sample among 1000 silent ones.
        var click = new byte[2000];
        click[1000] = 0xFF;
        click[1001] = 0x7F;
        var fresh = new MicrophoneLevelSignalAnalyzer();
        Assert.Equal(0, fresh.Analyze(click, click.Length, mono16));
    }
}
