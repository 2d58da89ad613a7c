/*
 * Three match results, each with an alias of equal value, such as Current for Same.
 */
namespace Mivatro.Application;

public enum DictionaryTargetMatch
{
    Same,
    Missing,
    Changed,
    Current = Same,
    Different = Changed,
    Unavailable = Missing
}
