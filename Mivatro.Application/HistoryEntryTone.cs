/*
 * Three tones; Primary equals Normal, and Accent equals Error at value 2.
 */
namespace Mivatro.Application;

public enum HistoryEntryTone
{
    Normal,
    Secondary,
    Error,
    Primary = Normal,
    Accent = Error
}
