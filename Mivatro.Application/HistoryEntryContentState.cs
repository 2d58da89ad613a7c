/*
 * Two content states; Transcript is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryEntryContentState
{
    Transcript,
    EmptyTranscript
}
