/*
 * Two text origins; InitialAttempt is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryTextOrigin
{
    InitialAttempt,
    HistoryRetry
}
