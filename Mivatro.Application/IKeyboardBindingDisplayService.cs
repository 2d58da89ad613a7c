/*
 * Projects a shortcut binding into a display model, synchronously and without cancellation.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public interface IKeyboardBindingDisplayService
{
    KeyboardBindingDisplay Project(ShortcutBinding binding);
}
