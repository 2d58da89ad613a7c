/*
 * Rewritten 0, RawFallback 1 and EmptyTranscript 2, the same first three names and numbers as
 * HistoryRetryOutcome.
 */
namespace Mivatro.Application;

public enum HistoryTextSource
{
    Rewritten,
    RawFallback,
    EmptyTranscript
}
