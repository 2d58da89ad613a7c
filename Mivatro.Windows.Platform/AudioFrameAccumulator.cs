/*
 * Keeps a running root-mean-square level over captured audio buffers. Observe checks the format
 * and the recorded length, then decodes each little-endian sample to a value of about -1 to 1. The
 * squares are added to the shared totals only when every sample in the chunk decodes to a finite
 * value. GetCoarseLevel turns those totals into a level from 0 to 14, and it needs at least one
 * Valid observation first.
 */
using System;
using System.Buffers.Binary;

namespace Mivatro.Windows.Platform;

internal readonly record struct AudioSampleFormat(
    AudioSampleEncoding Encoding,
    int Channels,
    int BlockAlign)
{
    /// <summary>
    /// Unknown encodings give 0, which makes IsStructurallyValid false.
    /// </summary>
    public int BytesPerSample => Encoding switch
    {
        AudioSampleEncoding.PcmUnsigned8 => 1,
        AudioSampleEncoding.PcmSigned16 => 2,
        AudioSampleEncoding.PcmSigned24 => 3,
        AudioSampleEncoding.PcmSigned32 or AudioSampleEncoding.IeeeFloat32 => 4,
        _ => 0
    };

    /// <summary>
    /// BlockAlign must equal one whole frame across all channels; for example, 2 channels of 16-bit
    /// audio give 4.
    /// </summary>
    public bool IsStructurallyValid => Channels > 0 &&
                                       BytesPerSample > 0 &&
                                       BlockAlign == Channels * BytesPerSample;
}

internal sealed class AudioFrameAccumulator
{
    private double _sumOfSquares;
    private long _sampleCount;

    public AudioFrameObservation Observe(
        ReadOnlySpan<byte> buffer,
        int bytesRecorded,
        AudioSampleFormat format)
    {
        if (!format.IsStructurallyValid ||
            bytesRecorded < 0 ||
            bytesRecorded > buffer.Length)
        {
            return AudioFrameObservation.InvalidStructure;
        }

        if (bytesRecorded == 0)
        {
            return AudioFrameObservation.Empty;
        }

        // Partial frames are rejected; for example, 6 bytes with a BlockAlign of 4 return
        // Malformed.
        if (bytesRecorded < format.BlockAlign || bytesRecorded % format.BlockAlign != 0)
        {
            return AudioFrameObservation.Malformed;
        }

        var data = buffer[..bytesRecorded];
        double chunkSumOfSquares = 0;
        long chunkSamples = 0;
        // The loop steps by sample, not by frame, so every channel adds its own sample to the
        // count.
        for (var offset = 0; offset < data.Length; offset += format.BytesPerSample)
        {
            var normalized = ReadSample(data[offset..], format.Encoding);
            // A NaN or infinite value, which float data can contain, rejects the whole chunk.
            if (!double.IsFinite(normalized))
            {
                return AudioFrameObservation.Malformed;
            }

            chunkSumOfSquares += normalized * normalized;
            chunkSamples++;
        }

        // Totals are updated only after the whole chunk decodes, so a Malformed return leaves the
        // earlier state unchanged.
        _sumOfSquares += chunkSumOfSquares;
        _sampleCount += chunkSamples;
        return AudioFrameObservation.Valid;
    }

    public int GetCoarseLevel()
    {
        if (_sampleCount == 0)
        {
            throw new InvalidOperationException(
                "A valid frame is required before a level can be calculated.");
        }

        // For example, an RMS of 0.5 gives 7 and full scale 1.0 gives 14; float samples above 1
        // can go past 14, which the clamp caps.
        var rootMeanSquare = Math.Sqrt(_sumOfSquares / _sampleCount);
        return Math.Clamp((int)Math.Round(
            rootMeanSquare * 14,
            MidpointRounding.AwayFromZero), 0, 14);
    }

    private static double ReadSample(ReadOnlySpan<byte> sample, AudioSampleEncoding encoding)
    {
        // Each divisor maps the integer range onto -1 up to just below 1; 8-bit data is unsigned,
        // so 128 is silence.
        return encoding switch
        {
            AudioSampleEncoding.PcmUnsigned8 => (sample[0] - 128) / 128d,
            AudioSampleEncoding.PcmSigned16 =>
                BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768d,
            AudioSampleEncoding.PcmSigned24 =>
                ReadInt24LittleEndian(sample) / 8388608d,
            AudioSampleEncoding.PcmSigned32 =>
                BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648d,
            AudioSampleEncoding.IeeeFloat32 =>
                BinaryPrimitives.ReadSingleLittleEndian(sample),
            _ => double.NaN
        };
    }

    private static int ReadInt24LittleEndian(ReadOnlySpan<byte> sample)
    {
        var value = sample[0] | (sample[1] << 8) | (sample[2] << 16);
        // Bit 23 is copied into the top byte as sign extension; for example, bytes FF FF FF give
        // 0x00FFFFFF, which becomes -1.
        return (value & 0x00800000) == 0 ? value : value | unchecked((int)0xFF000000);
    }
}
