/*
 * Three composition states; Unknown is 0 and so the default.
 */
namespace Mivatro.Application;

public enum DictionaryCompositionState
{
    Unknown,
    Composing,
    Confirmed
}
