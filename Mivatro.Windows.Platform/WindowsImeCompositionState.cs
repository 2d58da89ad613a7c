/*
 * IME composition as a tri-state: inactive, active or unknown.
 */
namespace Mivatro.Windows.Platform;

internal enum WindowsImeCompositionState
{
    Inactive = 0,
    Active = 1,
    Unknown = 2,
}
