/*
 * Three-valued flag whose default 0 is Unknown, not No.
 */
namespace Mivatro.Application;

public enum DictionaryKnownState
{
    Unknown,
    Yes,
    No
}
