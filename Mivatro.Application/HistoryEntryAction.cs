/*
 * Three entry actions; Copy is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryEntryAction
{
    Copy,
    Retry,
    More
}
