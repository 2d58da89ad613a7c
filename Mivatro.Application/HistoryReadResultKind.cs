/*
 * Read results; Found equals Success, the default 0.
 */
namespace Mivatro.Application;

public enum HistoryReadResultKind
{
    Success,
    NotFound,
    RefreshRequired,
    InvalidQuery,
    ReadOnly,
    Unavailable,
    AccountChanged,
    Found = Success
}
