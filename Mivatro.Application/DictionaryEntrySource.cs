/*
 * Two entry sources; Auto is 0, so an unset value reads as Auto.
 */
namespace Mivatro.Application;

public enum DictionaryEntrySource
{
    Auto,
    Manual
}
