/*
 * Three availability states; Unknown is the default 0.
 */
namespace Mivatro.Application;

public enum DictionarySelectionQuality
{
    Unknown,
    Available,
    Unavailable
}
