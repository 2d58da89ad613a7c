/*
 * Result of each step while enumerating clipboard formats: an item, completion, or failure.
 */
namespace Mivatro.Windows.Platform;

internal enum WindowsClipboardFormatEnumerationStep
{
    Item = 0,
    Complete = 1,
    Failed = 2,
}
