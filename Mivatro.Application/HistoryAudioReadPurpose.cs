/*
 * Three read purposes; Playback equals Retry and UserExport equals WavExport.
 */
namespace Mivatro.Application;

public enum HistoryAudioReadPurpose
{
    Retry,
    WavExport,
    RetryProtection,
    Playback = Retry,
    UserExport = WavExport
}
