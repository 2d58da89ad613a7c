/*
 * Sample encodings: unsigned 8-bit, signed 16/24/32-bit PCM, or 32-bit IEEE float.
 */
namespace Mivatro.Windows.Platform;

internal enum AudioSampleEncoding
{
    PcmUnsigned8 = 0,
    PcmSigned16 = 1,
    PcmSigned24 = 2,
    PcmSigned32 = 3,
    IeeeFloat32 = 4,
}
