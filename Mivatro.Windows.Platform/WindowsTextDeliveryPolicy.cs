/*
 * Decides which text delivery profile, if any, applies to a target process and control type. The
 * constructor checks the schema version, the revision, every specific profile and the optional
 * generic fallback, and only then copies the profile list. TryMatch first looks for a profile
 * whose process name equals the image file name and whose version range and control types admit
 * the target. If none applies, it falls back to the generic profile.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace Mivatro.Windows.Platform;

internal sealed class WindowsTextDeliveryPolicy
{
    internal const int CurrentSchemaVersion = 1;
    private readonly IReadOnlyList<WindowsTextDeliveryPolicyProfile> _profiles;
    private readonly WindowsTextDeliveryPolicyProfile? _genericProfile;

    internal WindowsTextDeliveryPolicy(
        int schemaVersion,
        string revision,
        IReadOnlyList<WindowsTextDeliveryPolicyProfile> profiles,
        WindowsTextDeliveryPolicyProfile? genericProfile = null)
    {
        if (schemaVersion != CurrentSchemaVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        if (string.IsNullOrWhiteSpace(revision))
        {
            throw new ArgumentException("A policy revision is required.", nameof(revision));
        }

        ArgumentNullException.ThrowIfNull(profiles);
        // Every check runs before any field is set. The generic profile is checked together with
        // the specific ones, so its id and process name must not repeat theirs.
        ValidateProfiles(profiles, genericProfile);
        if (genericProfile is not null)
        {
            ValidateGenericProfile(genericProfile);
        }

        SchemaVersion = schemaVersion;
        Revision = revision;
        // ToArray copies the list, so later changes to the caller's list do not alter matching.
        _profiles = profiles.ToArray();
        _genericProfile = genericProfile;
    }

    internal int SchemaVersion { get; }

    internal string Revision { get; }

    /// <summary>
    /// When no fallback was configured, each read builds a fresh default generic profile rather
    /// than returning a cached one.
    /// </summary>
    internal WindowsTextDeliveryPolicyProfile GenericCapabilityProfile =>
        _genericProfile ?? CreateGenericProfile();

    internal bool TryMatch(
        string? processImagePath,
        Version? processVersion,
        int controlType,
        out WindowsTextDeliveryPolicyProfile? profile)
    {
        profile = null;
        // A specific match needs both an image path and a version; without either, only the
        // generic fallback is considered.
        if (!string.IsNullOrWhiteSpace(processImagePath) && processVersion is not null)
        {
            // Only the file name without its extension is compared, ignoring case:
            // C:\Apps\Editor.EXE matches a profile named editor.
            string processName = Path.GetFileNameWithoutExtension(processImagePath);
            WindowsTextDeliveryPolicyProfile[] matches = _profiles
                .Where(candidate =>
                    string.Equals(candidate.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Validation keeps process names unique ignoring case, so this finds zero or one
            // profile. The version range is half-open: a profile for 1.0 to 2.0 accepts 1.0 and
            // 1.5 but not 2.0.
            if (matches.Length == 1)
            {
                WindowsTextDeliveryPolicyProfile specificProfile = matches[0];
                if (processVersion >= specificProfile.MinimumVersionInclusive
                    && processVersion < specificProfile.MaximumVersionExclusive
                    && specificProfile.AllowedControlTypes.Contains(controlType))
                {
                    profile = specificProfile;
                    return true;
                }
            }
        }

        // Reached when no specific profile applies. A generic capability profile is returned for
        // any control type, including 0.
        if (_genericProfile is not null
            && (_genericProfile.IsGenericCapability
                || (controlType > 0 && _genericProfile.AllowedControlTypes.Contains(controlType))))
        {
            profile = _genericProfile;
            return true;
        }

        return false;
    }

    private static void ValidateProfiles(
        IReadOnlyList<WindowsTextDeliveryPolicyProfile> profiles,
        WindowsTextDeliveryPolicyProfile? genericProfile = null)
    {
        HashSet<string> profileIds = new(StringComparer.Ordinal);
        HashSet<string> processNames = new(StringComparer.OrdinalIgnoreCase);
        IEnumerable<WindowsTextDeliveryPolicyProfile> allProfiles = genericProfile is null
            ? profiles
            : profiles.Append(genericProfile);
        foreach (WindowsTextDeliveryPolicyProfile profile in allProfiles)
        {
            // Rejects blank ids, names or evidence ids, an empty or inverted version range, no
            // control types, a non-positive character limit, and * or ? in the process name. It
            // also rejects duplicates: profile ids compare ordinally and process names ignoring
            // case.
            if (string.IsNullOrWhiteSpace(profile.ProfileId)
                || string.IsNullOrWhiteSpace(profile.ProcessName)
                || string.IsNullOrWhiteSpace(profile.ValidationEvidenceId)
                || string.IsNullOrWhiteSpace(profile.SecurityReviewEvidenceId)
                || profile.MinimumVersionInclusive < new Version(0, 0)
                || profile.MaximumVersionExclusive <= profile.MinimumVersionInclusive
                || profile.AllowedControlTypes.Count == 0
                || profile.MaximumValidationCharacters <= 0
                || profile.ProcessName.Contains('*')
                || profile.ProcessName.Contains('?')
                || !profileIds.Add(profile.ProfileId)
                || !processNames.Add(profile.ProcessName))
            {
                throw new ArgumentException(
                    "The local text delivery policy is invalid.",
                    nameof(profiles));
            }
        }
    }

    private static void ValidateGenericProfile(WindowsTextDeliveryPolicyProfile profile)
    {
        // The fallback must not allow boundary adaptation, must be flagged generic, and must allow
        // at least control type 50004 and the document control type.
        if (profile.BoundaryAdaptationAllowed
            || !profile.IsGenericCapability
            || profile.AllowedControlTypes.Count < 2
            || !profile.AllowedControlTypes.Contains(50004)
            || !profile.AllowedControlTypes.Contains(Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_DocumentControlTypeId))
        {
            throw new ArgumentException(
                "The generic text delivery policy must be a non-mutating editable capability fallback.",
                nameof(profile));
        }
    }

    /// <summary>
    /// Builds a fallback that covers versions 0.0 up to, but not including, int.MaxValue.0 and
    /// allows control type 50004 plus documents. It caps validation at 1024 characters and passes
    /// ValidateGenericProfile.
    /// </summary>
    internal static WindowsTextDeliveryPolicyProfile CreateGenericProfile()
    {
        HashSet<int> controlTypes = new();
        controlTypes.Add(50004);
        controlTypes.Add(Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_DocumentControlTypeId);
        return new WindowsTextDeliveryPolicyProfile(
            ProfileId: "generic-capability-editable-r3",
            ProcessName: "generic-capability",
            MinimumVersionInclusive: new Version(0, 0),
            MaximumVersionExclusive: new Version(int.MaxValue, 0),
            AllowedControlTypes: controlTypes,
            MaximumValidationCharacters: 1024,
            ValidationEvidenceId: "stage8-generic-editable-r3",
            SecurityReviewEvidenceId: "stage8-generic-security-r3")
        {
            IsGenericCapability = true
        };
    }

    /// <summary>
    /// Built once when the type initializes, through the same validating constructor as any other
    /// policy.
    /// </summary>
    internal static WindowsTextDeliveryPolicy Default { get; } = new(
        CurrentSchemaVersion,
        "windows-stage8-aggressive-capability-2026.08-r3",
        Array.Empty<WindowsTextDeliveryPolicyProfile>(),
        CreateGenericProfile());
}
