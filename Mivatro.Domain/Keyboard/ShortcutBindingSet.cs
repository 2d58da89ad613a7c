/*
 * Holds the active shortcut binding together with its keyboard revision, trigger mode and
 * warnings. The constructor rejects null bindings, negative revisions and undefined trigger modes,
 * then runs the validator again and throws if it reports a rejection. Warnings from that
 * validation come first and caller-supplied warnings follow. Duplicates are then dropped by record
 * value equality, keeping each first occurrence.
 */
using System.Collections.ObjectModel;

namespace Mivatro.Domain.Keyboard;

public sealed class ShortcutBindingSet
{
    /// <summary>
    /// Right Ctrl alone with no primary key, at revision 0, in press-toggle mode.
    /// </summary>
    public static ShortcutBindingSet Default { get; } = new(
        new ShortcutBinding([PhysicalModifier.RightCtrl]),
        keyboardRevision: 0);

    private readonly ReadOnlyCollection<ShortcutWarning> _warnings;

    public ShortcutBindingSet(
        ShortcutBinding binding,
        long keyboardRevision,
        IEnumerable<ShortcutWarning>? warnings = null,
        VoiceShortcutTriggerMode triggerMode = VoiceShortcutTriggerMode.PressToggle)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentOutOfRangeException.ThrowIfNegative(keyboardRevision);
        if (!Enum.IsDefined(triggerMode))
        {
            throw new ArgumentOutOfRangeException(nameof(triggerMode));
        }

        var validation = ShortcutBindingValidator.Validate(binding);
        if (!validation.IsValid)
        {
            throw new ArgumentException("A shortcut binding set must contain a valid binding.");
        }

        Binding = binding;
        KeyboardRevision = keyboardRevision;
        TriggerMode = triggerMode;

        var mergedWarnings = new List<ShortcutWarning>();
        mergedWarnings.AddRange(validation
            .Warnings
            .Select(static code => new ShortcutWarning(code)));
        if (warnings is not null)
        {
            mergedWarnings.AddRange(warnings);
        }

        _warnings = Array.AsReadOnly(mergedWarnings.Distinct().ToArray());
    }

    public ShortcutBinding Binding { get; }
    public long KeyboardRevision { get; }
    public VoiceShortcutTriggerMode TriggerMode { get; }
    public IReadOnlyList<ShortcutWarning> Warnings => _warnings;
}
