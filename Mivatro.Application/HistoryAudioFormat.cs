/*
 * A single format at value 0; both other names are aliases for it.
 */
namespace Mivatro.Application;

public enum HistoryAudioFormat
{
    PcmS16Le16000MonoV1,
    PcmS16Le16000Mono = PcmS16Le16000MonoV1,
    Pcm16MonoWav = PcmS16Le16000MonoV1
}
