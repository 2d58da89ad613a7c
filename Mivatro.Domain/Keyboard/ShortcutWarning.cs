/*
 * Wraps a warning code in a record so warnings compare by value.
 */
namespace Mivatro.Domain.Keyboard;

public sealed record ShortcutWarning(ShortcutWarningCode Code);
