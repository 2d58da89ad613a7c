/*
 * Closed set of outcomes for classifying one observed audio frame.
 */
namespace Mivatro.Windows.Platform;

internal enum AudioFrameObservation
{
    Empty = 0,
    Valid = 1,
    Malformed = 2,
    InvalidStructure = 3,
}
