/*
 * Holds one text delivery policy for a named process: an optional version range, allowed control
 * type codes, a validation character cap and evidence identifiers.
 */
using System;
using System.Collections.Generic;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed record WindowsTextDeliveryPolicyProfile(
    string ProfileId,
    string ProcessName,
    Version? MinimumVersionInclusive,
    Version? MaximumVersionExclusive,
    IReadOnlySet<int> AllowedControlTypes,
    int MaximumValidationCharacters,
    string ValidationEvidenceId,
    string SecurityReviewEvidenceId)
{
    /// <summary>
    /// These init-only members sit outside the positional parameters, so they keep their defaults
    /// (false, the enum's zero value) unless an object initializer sets them.
    /// </summary>
    internal bool BoundaryAdaptationAllowed { get; init; }
    internal TextDeliveryFieldKind FieldKind { get; init; }
    internal bool IsGenericCapability { get; init; }
}
