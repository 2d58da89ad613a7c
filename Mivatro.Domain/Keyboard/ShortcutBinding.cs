/*
 * Models a shortcut as a canonical set of physical modifiers plus an optional primary virtual key,
 * along with the records that report validation outcomes. The constructor removes duplicate
 * modifiers and sorts them, so bindings built from the same keys in any order are equal and hash
 * alike. Contains and ToKeySet describe the binding in terms of KeyboardKey values, the key type
 * that NormalizedKeyboardEvent carries. BindingValidationResult marks a rejection with a code and
 * an optional reserved-rule id, and ShortcutBindingCandidateResult pairs a possibly null binding
 * with that result.
 */
using System.Collections.ObjectModel;

namespace Mivatro.Domain.Keyboard;

public sealed class ShortcutBinding : IEquatable<ShortcutBinding>
{
    private readonly ReadOnlyCollection<PhysicalModifier> _physicalModifiers;

    public ShortcutBinding(
        IEnumerable<PhysicalModifier> physicalModifiers,
        VirtualKeyCode? primaryVirtualKey = null)
    {
        // A null sequence gives an empty modifier list, and [RightCtrl, RightCtrl] collapses to
        // one entry, so input order and repeats never affect equality.
        var sortedModifiers = physicalModifiers?
            .Distinct()
            .Order()
            .ToArray() ?? [];
        var readOnlyModifiers = Array.AsReadOnly(sortedModifiers);
        _physicalModifiers = readOnlyModifiers;
        PrimaryVirtualKey = primaryVirtualKey;
    }

    public IReadOnlyList<PhysicalModifier> PhysicalModifiers => _physicalModifiers;
    public VirtualKeyCode? PrimaryVirtualKey { get; }
    /// <summary>
    /// Counts each modifier plus one for a primary key; for example, two modifiers and a primary
    /// key give 3.
    /// </summary>
    public int KeyCount => _physicalModifiers.Count + (PrimaryVirtualKey is null ? 0 : 1);

    public bool Contains(KeyboardKey key)
    {
        // A modifier key is checked only against the modifier list, never against the primary key.
        if (key.Modifier is { } modifier)
        {
            return _physicalModifiers.Contains(modifier);
        }

        return key.PrimaryVirtualKey is { } primaryVirtualKey
            && PrimaryVirtualKey == primaryVirtualKey;
    }

    public IReadOnlySet<KeyboardKey> ToKeySet()
    {
        var keys = new HashSet<KeyboardKey>(_physicalModifiers.Select(KeyboardKey.FromModifier));
        if (PrimaryVirtualKey is { } primaryVirtualKey)
        {
            keys.Add(KeyboardKey.FromPrimary(primaryVirtualKey));
        }

        return keys;
    }

    /// <summary>
    /// Comparing element by element is sound because both modifier lists are already distinct and
    /// sorted.
    /// </summary>
    public bool Equals(ShortcutBinding? other) =>
        other is not null
        && PrimaryVirtualKey == other.PrimaryVirtualKey
        && _physicalModifiers.SequenceEqual(other._physicalModifiers);

    public override bool Equals(object? obj) => Equals(obj as ShortcutBinding);

    /// <summary>
    /// Hashes the modifiers in their sorted order and then the primary key, matching exactly what
    /// Equals compares.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var modifier in _physicalModifiers)
        {
            hash.Add(modifier);
        }

        hash.Add(PrimaryVirtualKey);
        return hash.ToHashCode();
    }
}

public sealed record BindingValidationResult(
    BindingRejectionCode? RejectionCode,
    ReservedShortcutRuleId? ConflictRuleId,
    IReadOnlyList<ShortcutWarningCode> Warnings)
{
    /// <summary>
    /// Warnings never affect validity; only a rejection code does.
    /// </summary>
    public bool IsValid => RejectionCode is null;

    public static BindingValidationResult Valid(params ShortcutWarningCode[] warnings) =>
        new(null, null, Array.AsReadOnly(warnings));

    public static BindingValidationResult Rejected(
        BindingRejectionCode rejectionCode,
        ReservedShortcutRuleId? conflictRuleId = null) =>
        new(rejectionCode, conflictRuleId, []);
}

public sealed record ShortcutBindingCandidateResult(
    ShortcutBinding? Binding,
    BindingValidationResult Validation)
{
    /// <summary>
    /// Needs both a built binding and a validation with no rejection.
    /// </summary>
    public bool IsValid => Binding is not null && Validation.IsValid;
}
