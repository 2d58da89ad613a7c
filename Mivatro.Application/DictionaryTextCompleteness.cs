/*
 * Three completeness states; Unknown is 0 and so the default.
 */
namespace Mivatro.Application;

public enum DictionaryTextCompleteness
{
    Unknown,
    Complete,
    Incomplete
}
