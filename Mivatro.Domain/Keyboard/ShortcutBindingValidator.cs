/*
 * Decides whether a set of keys forms an acceptable shortcut binding. ValidateCandidate turns raw
 * keys into a ShortcutBinding, rejecting invalid keys or more than one distinct primary key, then
 * hands the binding to Validate. Validate applies shape, supported-key and reserved-combination
 * rules in a fixed order and returns the first rejection. A binding that passes gets a valid
 * result carrying advisory warnings from CollectWarnings. Everything is static and keeps no state
 * between calls.
 */
namespace Mivatro.Domain.Keyboard;

public static class ShortcutBindingValidator
{
    /// <summary>
    /// The checks run in order and the first failing one decides the code. A binding with a primary
    /// key needs at least one modifier of any kind. A modifiers-only binding needs a Ctrl or Alt,
    /// so Shift alone is BareModifierNotAllowed while Shift plus an allowed primary passes.
    /// </summary>
    public static BindingValidationResult Validate(ShortcutBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // An empty binding is rejected before any other rule is looked at.
        if (binding.KeyCount == 0)
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.InvalidBindingShape);
        }
        if (binding.PhysicalModifiers.Any(modifier => !Enum.IsDefined(modifier)))
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.UnsupportedKey);
        }
        if (binding.PrimaryVirtualKey is { } primary && !IsAllowedPrimary(primary))
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.UnsupportedKey);
        }
        if (binding.PrimaryVirtualKey is not null && binding.PhysicalModifiers.Count == 0)
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.BarePrimaryKeyNotAllowed);
        }
        if (binding.PrimaryVirtualKey is null
            && !binding.PhysicalModifiers.Any(modifier => modifier
                is PhysicalModifier.LeftCtrl or PhysicalModifier.RightCtrl
                or PhysicalModifier.LeftAlt or PhysicalModifier.RightAlt))
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.BareModifierNotAllowed);
        }
        // Reserved combinations are checked only after the shape rules pass, and warnings are
        // gathered only for bindings that pass every rule.
        if (TryGetReservedRule(binding, out var ruleId))
        {
            return BindingValidationResult.Rejected(BindingRejectionCode.ReservedShortcut, ruleId);
        }

        var warnings = CollectWarnings(binding).ToArray();
        return BindingValidationResult.Valid(warnings);
    }

    public static ShortcutBindingCandidateResult ValidateCandidate(IEnumerable<KeyboardKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Duplicates are removed first, so the same key reported twice cannot count as two
        // primaries; this relies on KeyboardKey equality.
        var distinctKeys = keys.Distinct().ToArray();
        if (distinctKeys.Any(key => !key.IsValid))
        {
            return new ShortcutBindingCandidateResult(
                null,
                BindingValidationResult.Rejected(BindingRejectionCode.InvalidBindingShape));
        }
        var primaries = distinctKeys
            .Where(key => key.IsPrimary)
            .Select(key => key.PrimaryVirtualKey!.Value)
            .ToArray();
        // Two or more distinct primaries reject with no binding; zero or one primary goes on to
        // build a binding.
        if (primaries.Length > 1)
        {
            return new ShortcutBindingCandidateResult(
                null,
                BindingValidationResult.Rejected(BindingRejectionCode.MultiplePrimaryKeys));
        }

        var modifiers = distinctKeys
            .Where(key => key.IsModifier)
            .Select(key => key.Modifier!.Value);
        var binding = new ShortcutBinding(
            modifiers,
            primaries.Length == 0 ? null : primaries[0]);
        // Unlike the early rejections above, this result carries the built binding even when
        // Validate rejects it.
        return new ShortcutBindingCandidateResult(binding, Validate(binding));
    }

    /// <summary>
    /// A code is allowed if it falls inside any of the inclusive ranges or single values listed, or
    /// is an OEM key. For example, 50 lies in 48–57 and is allowed, while 124 misses every range
    /// and fails IsOemKey, so it is rejected.
    /// </summary>
    public static bool IsAllowedPrimary(VirtualKeyCode key)
    {
        var value = key.Value;
        return (value is >= 48 and <= 57
                || value is >= 65 and <= 90
                || value is >= 112 and <= 123
                || value is >= 96 and <= 111)
            || (value is >= 8 and <= 9
                || value is 13
                || value is 32)
            || (value is >= 33 and <= 40)
            || (value is 45 or 46)
            || IsOemKey(key);
    }

    /// <summary>
    /// The ranges are inclusive: 186 and 192 both return true, 193 and 218 return false.
    /// CollectWarnings flags a primary in these ranges as LayoutDependentOemIdentity.
    /// </summary>
    public static bool IsOemKey(VirtualKeyCode key)
    {
        var value = key.Value;
        return value is >= 186 and <= 192
            || value is >= 219 and <= 222
            || value is 226;
    }

    /// <summary>
    /// Either Alt counts, and the rules are tried in the order Tab, F4, Delete. Ctrl+Delete without
    /// an Alt is not reserved. On false, ruleId is just the enum default and callers must ignore
    /// it.
    /// </summary>
    private static bool TryGetReservedRule(
        ShortcutBinding binding,
        out ReservedShortcutRuleId ruleId)
    {
        var hasAlt = HasAnyAlt(binding);
        var hasCtrl = HasAnyCtrl(binding);
        if (hasAlt && binding.PrimaryVirtualKey == VirtualKeys.Tab)
        {
            ruleId = ReservedShortcutRuleId.AltTab;
        }
        else if (hasAlt && binding.PrimaryVirtualKey == VirtualKeys.F4)
        {
            ruleId = ReservedShortcutRuleId.AltF4;
        }
        else if (hasCtrl && hasAlt && binding.PrimaryVirtualKey == VirtualKeys.Delete)
        {
            ruleId = ReservedShortcutRuleId.CtrlAltDelete;
        }
        else
        {
            ruleId = default;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each check is independent, so several warnings can apply, listed in check order. For
    /// example, RightAlt alone gives PotentialSystemMenuConflict (Alt with no primary and one
    /// modifier) and then PotentialAltGrOrInputMethodConflict. LeftCtrl+LeftShift alone gives
    /// PotentialInputMethodConflict.
    /// </summary>
    private static IReadOnlyList<ShortcutWarningCode> CollectWarnings(ShortcutBinding binding)
    {
        var warnings = new List<ShortcutWarningCode>(4);
        var hasAlt = HasAnyAlt(binding);
        var hasCtrl = HasAnyCtrl(binding);
        var hasShift = HasAnyShift(binding);
        var primary = binding.PrimaryVirtualKey;

        if (hasAlt && (primary == VirtualKeys.Space
            || (primary is null && binding.PhysicalModifiers.Count == 1)))
        {
            warnings.Add(ShortcutWarningCode.PotentialSystemMenuConflict);
        }
        if (binding.PhysicalModifiers.Contains(PhysicalModifier.RightAlt))
        {
            warnings.Add(ShortcutWarningCode.PotentialAltGrOrInputMethodConflict);
        }
        if ((primary == VirtualKeys.Space && (hasCtrl || hasShift))
            || (primary is null && hasShift && (hasCtrl || hasAlt)))
        {
            warnings.Add(ShortcutWarningCode.PotentialInputMethodConflict);
        }
        if (hasCtrl && primary == VirtualKeys.OemPeriod)
        {
            warnings.Add(ShortcutWarningCode.PotentialApplicationShortcutConflict);
        }
        if (primary is { } key && IsOemKey(key))
        {
            warnings.Add(ShortcutWarningCode.LayoutDependentOemIdentity);
        }
        return warnings;
    }

    /// <summary>
    /// Left and right variants are interchangeable for these checks.
    /// </summary>
    private static bool HasAnyCtrl(ShortcutBinding binding)
        => binding.PhysicalModifiers.Contains(PhysicalModifier.LeftCtrl)
            || binding.PhysicalModifiers.Contains(PhysicalModifier.RightCtrl);

    private static bool HasAnyAlt(ShortcutBinding binding)
        => binding.PhysicalModifiers.Contains(PhysicalModifier.LeftAlt)
            || binding.PhysicalModifiers.Contains(PhysicalModifier.RightAlt);

    private static bool HasAnyShift(ShortcutBinding binding)
        => binding.PhysicalModifiers.Contains(PhysicalModifier.LeftShift)
            || binding.PhysicalModifiers.Contains(PhysicalModifier.RightShift);
}
