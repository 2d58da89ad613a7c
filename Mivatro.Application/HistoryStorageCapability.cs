/*
 * Storage capability; Normal and Enabled both equal Available, the default 0.
 */
namespace Mivatro.Application;

public enum HistoryStorageCapability
{
    Available,
    ReadOnly,
    Unavailable,
    Normal = Available,
    Enabled = Available
}
