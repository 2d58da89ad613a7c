/*
 * Immutable records for turning keyboard learning on or off, reporting observed key activity, and
 * reporting activity faults.
 */
using System;

namespace Mivatro.Windows.KeyboardProtocol;

public sealed record KeyboardLearningSubscription(Guid Id, bool Enabled);

/// <summary>
/// Record equality compares OrderedKeys by array reference, not by contents.
/// </summary>
public sealed record KeyboardLearningActivity(
    Guid SubscriptionId,
    long HelperGeneration,
    long Sequence,
    long ObservedAtTicks,
    string[] OrderedKeys);

public sealed record KeyboardLearningActivityFault(Guid SubscriptionId, long HelperGeneration);
