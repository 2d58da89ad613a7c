/*
 * Declares two positional records: one holding three long counters, one holding an optional key
 * code plus modifier codes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Domain;

namespace Mivatro.Windows.KeyboardProtocol;

public sealed record KeyboardHelperPong(
    long RequestId,
    long HelperInstanceGeneration,
    long EngineEpoch);

/// <summary>
/// Record equality compares Modifiers by array reference, not by element contents.
/// </summary>
public sealed record KeyboardHelperBindingPayload(
    int? PrimaryVirtualKey,
    int[] Modifiers);
